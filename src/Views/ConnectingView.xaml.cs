/*
 * Shows connection progress. ConnectDevice stores the address, shows the connecting text and
 * starts the view model's connection. ConnectDeviceManager's events then either switch the main
 * window to the EEDII status page with a new menu bar color, or replace the text with a failure
 * message naming the address.
 */
using ConfigApp.Model;
using ConfigApp.Utils;
using ConfigApp.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ConfigApp.Views
{
    /// <summary>
    ///   Interaction logic for ConnectingView.xaml
    /// </summary>
    public partial class ConnectingView : UserControl
    {
        private ConnectingViewModel vm = new ConnectingViewModel();
        private string m_ip = string.Empty;

        public ConnectingView()
        {
            InitializeComponent();
            this.DataContext = vm;

            // Subscribed once in the constructor, so each later connect attempt reports through
            // these same handlers.
            ConnectDeviceManager.Instance.ConnectSuccess += ConnectSuccess;
            ConnectDeviceManager.Instance.ConnectFail += ConnectFail;
        }

        public void ConnectDevice(string ip)
        {
            // Kept so that a later failure message can name the address of this attempt.
            m_ip = ip;
            // CONNECTING_TEXT is a format resource whose {0} receives the address.
            vm.Message = string.Format(StringUtil.GetString("CONNECTING_TEXT"), ip);
            vm.ConnectDevice(ip);
        }

        private void ConnectSuccess(object sender, EventArgs e)
        {
            // The manager's events can arrive off the UI thread, so the UI changes are queued to
            // the dispatcher.
            Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                (ViewUtil.GetMainWindow() as MainWindow).SetMenuBarColor(Color.FromRgb(0xcf, 0x61, 0x26));
                (ViewUtil.GetMainWindow() as MainWindow).SetContentView(CententViewType.StatusAndConfigEEDIIView);
            }));
        }

        private void ConnectFail(object sender, EventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                vm.Message = string.Format(StringUtil.GetString("CONNECT_FAIL_TEXT"), m_ip);
            }));
        }
    }
}
