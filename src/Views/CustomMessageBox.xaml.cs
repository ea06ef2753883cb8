/*
 * Shows a modal message box over the main window and returns which button the user pressed. The
 * static Show method builds a dialog, sets its button layout and optional checkbox or terms panel,
 * then blocks on ShowDialog. While any box is open the main window is dimmed to half opacity. A
 * shared static counter tracks open boxes, so the main window gets full opacity back only when the
 * last one closes. The Yes handler can also turn off the device-change prompt in the stored
 * config.
 */
using ConfigApp.Model;
using ConfigApp.Utils;
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;

namespace ConfigApp.Views
{
    /// <summary>
    ///   Interaction logic for CustomMessageBox.xaml
    /// </summary>
    public partial class CustomMessageBox : Window
    {
        static CustomMessageBox dialog = null;
        MessageBoxResult m_result;

        MessageBoxButton m_buttons = MessageBoxButton.YesNo;
        /// <summary>
        /// Setting this right away updates which button grid is visible, so the dialog must be
        /// built first (InitializeComponent) before it is assigned.
        /// </summary>
        internal MessageBoxButton Buttons
        {
            get { return m_buttons; }
            set
            {
                m_buttons = value;
                SetButtonsVisibility();
            }
        }

        internal MessageBoxResult Result
        {
            get { return m_result; }
            set { m_result = value; }
        }

        REMEBER_ME_TYPE m_rememberType;

        internal REMEBER_ME_TYPE RememberMeType
        {
            get { return m_rememberType; }
            set
            {
                m_rememberType = value;
                SetRememberMeAndButton();
            }
        }

        /// <summary>
        /// Shows only the grid that matches m_buttons. Any value other than OK or YesNo leaves both
        /// grids as the XAML set them.
        /// </summary>
        internal void SetButtonsVisibility()
        {
            switch (m_buttons)
            {
                case MessageBoxButton.OK:
                    {
                        YesNoGrid.Visibility = Visibility.Collapsed;
                        OKGrid.Visibility = Visibility.Visible;
                    }
                    break;
                case MessageBoxButton.YesNo:
                    {
                        OKGrid.Visibility = Visibility.Collapsed;
                        YesNoGrid.Visibility = Visibility.Visible;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Uses Hidden rather than Collapsed, so the unused checkbox or terms panel still takes up
        /// its layout space. NONE and any value not listed hide both.
        /// </summary>
        internal void SetRememberMeAndButton()
        {
            switch (m_rememberType)
            {
                case REMEBER_ME_TYPE.ALTERATION_DEVICE_REMEMBER_ME:
                    {
                        RemeberMe.Visibility = System.Windows.Visibility.Visible;
                        Term.Visibility = System.Windows.Visibility.Hidden;
                    }
                    break;
                case REMEBER_ME_TYPE.TERMS:
                    {
                        Term.Visibility = System.Windows.Visibility.Visible;
                        RemeberMe.Visibility = System.Windows.Visibility.Hidden;
                    }
                    break;
                default:
                    {
                        RemeberMe.Visibility = System.Windows.Visibility.Hidden;
                        Term.Visibility = System.Windows.Visibility.Hidden;
                    }
                    break;
            }
        }

        public CustomMessageBox()
        {
            InitializeComponent();
            ShowInTaskbar = false;
        }

        /// <summary>
        /// The choice is stored in the database only when the checkbox is ticked. DeviceListView
        /// prompts only while "ShowAlterationDeviceDialog" reads "true", so a ticked box stops
        /// later prompts.
        /// </summary>
        private void YesButton_Clicked(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Yes;
            if (RemeberMe.IsChecked == true)
            {
                DBManager.Instance.UpdateConfig("ShowAlterationDeviceDialog", "false");
            }
            // Each button lowers the shared count itself; Show lowers it only when no button set a
            // result.
            openDialogCount--;
            this.Close();
        }

        private void NoButton_Clicked(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.No;
            openDialogCount--;
            this.Close();
        }

        private void OKButton_Clicked(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.OK;
            openDialogCount--;
            this.Close();
        }

        /// <summary>
        /// Counts the boxes open at the same time, nested ones included. Show uses it to decide
        /// when to restore the main window's opacity.
        /// </summary>
        public static int openDialogCount = 0;

        public static MessageBoxResult Show(string title, string message, MessageBoxButton button, REMEBER_ME_TYPE type)
        {
            // Example: an outer box raises this to 1 and an inner one opened while it is modal
            // raises it to 2. When the inner one closes the count drops to 1 and the window stays
            // dimmed; when the outer one closes it drops to 0 and opacity goes back to 1.
            openDialogCount++;

            // Stays None if anything in the try block throws; the exception is only logged.
            MessageBoxResult result = MessageBoxResult.None;
            try
            {
                LogUtil.Debug("[CustomMessageBox] title: [{0}], message: [{1}]", title, message);

                LogUtil.Debug("[CustomMessageBox] Set background opacity to 0.5 before open dialog");

                (ViewUtil.GetMainWindow() as MainWindow).Opacity = 0.5;

                // A local dialog, so a box opened while this one is modal can't replace the one
                // whose result is read below.
                CustomMessageBox dialog = new CustomMessageBox();
                dialog.Buttons = button;
                dialog.RememberMeType = type;
                dialog.TitleText.Text = title;
                dialog.MessageText.Text = message;
                // Owning the dialog to the main window keeps it above that window, and ShowDialog
                // blocks here until it closes.
                dialog.Owner = ViewUtil.GetMainWindow();
                dialog.ShowDialog();
                // Closing by the title bar or Alt+F4 sets no result, and no button took the count down.
                if (dialog.Result == MessageBoxResult.None)
                    openDialogCount--;

                LogUtil.Debug("[CustomMessageBox] Set background opacity back to 1.0 after close dialog");

                if (openDialogCount < 1)
                    (ViewUtil.GetMainWindow() as MainWindow).Opacity = 1;

                if (dialog != null)
                    result = dialog.Result;
                else
                {
                    LogUtil.Debug("CustomMessageBox::Show dialog == null, message = {0}.", message);
                    LogUtil.Debug("CustomMessageBox::Show dialog == null, not read Message box result.");
                }
            }
            catch (Exception ex)
            {
                LogUtil.Exception(ex);
            }

            return result;
        }

        /// <summary>
        /// Starts a process for the link's absolute URI and marks the event handled so it goes no
        /// further.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }

    /// <summary>
    /// NONE is the first member and so the default value for a fresh m_rememberType.
    /// </summary>
    public enum REMEBER_ME_TYPE
    {
        NONE,
        ALTERATION_DEVICE_REMEMBER_ME,
        TERMS
    }
}
