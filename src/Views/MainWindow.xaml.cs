/*
 * Main window that shows one of four content views in place. SetContentView makes exactly one
 * visible and collapses the other three, and SetMenuBarColor repaints the menu bar with a new
 * solid brush.
 */
using System.Windows;
using System.Windows.Media;

namespace ConfigApp.Views
{
    /// <summary>
    /// One value per content view that SetContentView toggles; a new view needs both a value here
    /// and a line there.
    /// </summary>
    public enum CententViewType
    {
        DefaultView,
        AddOtherDeviceView,
        ConnectingView,
        StatusAndConfigEEDIIView
    }

    /// <summary>
    ///   Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        public void SetMenuBarColor(Color color)
        {
            MenuBar.Background = new SolidColorBrush(color);
        }

        /// <summary>
        /// Shows the content view asked for and hides the rest.
        /// </summary>
        public void SetContentView(CententViewType type)
        {
            // Collapsed rather than Hidden, so the views not shown take no layout space.
            DefaultView.Visibility = GetVisibility(type == CententViewType.DefaultView);
            AddOtherDeviceView.Visibility = GetVisibility(type == CententViewType.AddOtherDeviceView);
            ConnectingView.Visibility = GetVisibility(type == CententViewType.ConnectingView);
            StatusAndConfigEEDIIView.Visibility = GetVisibility(type == CententViewType.StatusAndConfigEEDIIView);
        }

        private static Visibility GetVisibility(bool isVisible)
        {
            return isVisible ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
