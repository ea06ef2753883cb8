/*
 * Side panel listing detected, recent and connected devices, and the entry point for choosing
 * which device to connect to. The view model holds the expand and connected flags and the detected
 * list; the code-behind swaps the main window's content view and menu bar colour. Connection
 * events from ConnectDeviceManager fill or clear the connected-device panel on the dispatcher.
 * Before any device switch, ContinueAlterationDevice may ask the user to confirm leaving the
 * current device, and it clears the connected flag whenever the switch goes ahead.
 */
using ConfigApp.Model;
using ConfigApp.Utils;
using ConfigApp.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ConfigApp.Views
{
    /// <summary>
    ///   Interaction logic for DeviceListView.xaml
    /// </summary>
    public partial class DeviceListView : UserControl
    {
        private DeviceListViewModel vm = new DeviceListViewModel();

        public DeviceListView()
        {
            InitializeComponent();
            this.DataContext = vm;

            // The view subscribes once, in its constructor, to the manager's singleton events.
            ConnectDeviceManager.Instance.ConnectSuccess += ConnectSuccess;
            ConnectDeviceManager.Instance.ConnectAbort += DeviceListViewModel_ConnectAbort;
        }

        /// <summary>
        /// Changes are queued through the dispatcher so that the named text blocks are touched on
        /// the UI thread. The name, IP and SN fields are filled only for EEDIIDeviceInfo; for other
        /// types they keep their old text, but the connected flag is still set.
        /// </summary>
        private void ConnectSuccess(object sender, EventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                var currentDevice = ConnectDeviceManager.Instance.CurrentConnectDevice;
                if (null != currentDevice && currentDevice is EEDIIDeviceInfo)
                {
                    ConnectedDeviceName.Text = ((EEDIIDeviceInfo)currentDevice).DeviceName;
                    ConnectedDeviceIP.Text = ((EEDIIDeviceInfo)currentDevice).IP;
                    ConnectedDeviceSN.Text = "SN: " + ((EEDIIDeviceInfo)currentDevice).SN;
                }
                vm.HasConnectedDevice = true;
                vm.IsConnectedListExpanded = true;
            }));
        }

        private void DeviceListViewModel_ConnectAbort(object sender, ConnectAbortEventArgs e)
        {
            LogUtil.Debug("[EEDII] Got DeviceListViewModel_ConnectAbort, type: {0}, Id: {1}", e.Type, e.Id);
            Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                // The abort counts only when its Id matches the IP shown for the connected device;
                // aborts for other devices are ignored. On a match the main window goes back to
                // the default view and a lost-connection box names the device, or gives its IP if
                // the name is blank.
                if (vm.HasConnectedDevice && e.Id.Equals(ConnectedDeviceIP.Text))
                {
                    vm.HasConnectedDevice = false;

                    (ViewUtil.GetMainWindow() as MainWindow).SetContentView(CententViewType.DefaultView);
                    string title = StringUtil.GetString("LOST_CONNECTION_TITLE");
                    string message = string.Format(StringUtil.GetString("LOST_CONNECTION_TEXT"), string.IsNullOrWhiteSpace(ConnectedDeviceName.Text) ? ConnectedDeviceIP.Text : ConnectedDeviceName.Text);
                    CustomMessageBox.Show(title, message, MessageBoxButton.OK, REMEBER_ME_TYPE.NONE);
                }
            }));
        }

        private void OtherDeviceGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // With a null device no prompt can appear, so this call always returns true and clears
            // the connected flag before the add-device view opens.
            if (ContinueAlterationDevice(null))
            {
                SetOtherDeviceGridSelectedStyle(true);

                // Clearing both lists means only the add-other-device entry looks selected.
                detectedDeviceListBox.UnselectAll();
                recentDevicesListBox.UnselectAll();
                (ViewUtil.GetMainWindow() as MainWindow).SetContentView(CententViewType.AddOtherDeviceView);
                (ViewUtil.GetMainWindow() as MainWindow).SetMenuBarColor(Color.FromRgb(0x00, 0x00, 0x00));            
            }
        }

        public void SetOtherDeviceGridSelectedStyle(bool isSelected)
        {
            // The icon source is cleared before the new image is assigned.
            AddOtherDeviceIcon.Source = null;
            if (isSelected)
            {
                AddOtherDeviceIcon.Source = new BitmapImage(new Uri(@"pack://application:,,,/Resources/Icons/devices-add-selected@2x.png"));
                OtherDeviceText.Foreground = new SolidColorBrush(Color.FromRgb(0xcf, 0x61, 0x16));
            }
            else
            {
                AddOtherDeviceIcon.Source = new BitmapImage(new Uri(@"pack://application:,,,/Resources/Icons/devices-add-normal@2x.png"));
                OtherDeviceText.Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0x00, 0x00));
            }
        }

        /// <summary>
        /// The RoutedEventArgs and MouseButtonEventArgs overloads of each handler below toggle the
        /// same view model flag.
        /// </summary>
        private void DetectedExpand_Change(object sender, RoutedEventArgs e)
        {
            vm.IsDetectedListExpanded = !vm.IsDetectedListExpanded;
        }

        private void RecentExpand_Change(object sender, RoutedEventArgs e)
        {
            vm.IsRecentListExpanded = !vm.IsRecentListExpanded;
        }

        private void RecentExpand_Change(object sender, MouseButtonEventArgs e)
        {
            vm.IsRecentListExpanded = !vm.IsRecentListExpanded;
        }

        private void DetectedExpand_Change(object sender, MouseButtonEventArgs e)
        {
            vm.IsDetectedListExpanded = !vm.IsDetectedListExpanded;
        }

        private void ConnectedExpand_Change(object sender, MouseButtonEventArgs e)
        {
            vm.IsConnectedListExpanded = !vm.IsConnectedListExpanded;
        }

        private void ConnectedExpand_Change(object sender, RoutedEventArgs e)
        {
            vm.IsConnectedListExpanded = !vm.IsConnectedListExpanded;
        }

        private void DetectedDeviceListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (detectedDeviceListBox.SelectedItem != null)
            {
                DeviceInfo device = detectedDeviceListBox.SelectedItem as DeviceInfo;
                // Here the device is switched and connected: the menu bar is recoloured, the
                // connecting view is shown, and ConnectDevice starts with the selected IP.
                if(ContinueAlterationDevice(device))
                {
                    SetOtherDeviceGridSelectedStyle(false);

                    (ViewUtil.GetMainWindow() as MainWindow).SetMenuBarColor(Color.FromRgb(0xcf, 0x61, 0x26));
                    (ViewUtil.GetMainWindow() as MainWindow).SetContentView(CententViewType.ConnectingView);
                    (ViewUtil.GetMainWindow() as MainWindow).ConnectingView.ConnectDevice(device.IpAddress);
                }
                // Clearing the selection lets the same row be picked again later. The
                // SelectionChanged this raises has a null SelectedItem, which the check above
                // ignores.
                detectedDeviceListBox.UnselectAll();
            }
        }

        private void RecentDeviceListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (recentDevicesListBox.SelectedItem != null)
            {
                DeviceInfo device = recentDevicesListBox.SelectedItem as DeviceInfo;
                if (ContinueAlterationDevice(device))
                {
                    SetOtherDeviceGridSelectedStyle(false);

                    (ViewUtil.GetMainWindow() as MainWindow).SetMenuBarColor(Color.FromRgb(0xcf, 0x61, 0x26));
                    (ViewUtil.GetMainWindow() as MainWindow).SetContentView(CententViewType.ConnectingView);
                    (ViewUtil.GetMainWindow() as MainWindow).ConnectingView.ConnectDevice(device.IpAddress);
                }
                // As with the detected list, the selection is cleared so the same recent device
                // can be chosen again.
                recentDevicesListBox.UnselectAll();
            }
        }

        private void ConnectedMainGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var mainWindow = ViewUtil.GetMainWindow() as MainWindow;
            // Switches views only when the status view is not already visible.
            if (mainWindow.StatusAndConfigEEDIIView.Visibility != Visibility.Visible)
            {
                (ViewUtil.GetMainWindow() as MainWindow).SetMenuBarColor(Color.FromRgb(0xcf, 0x61, 0x26));
                (ViewUtil.GetMainWindow() as MainWindow).SetContentView(CententViewType.StatusAndConfigEEDIIView);
            }
        }

        /// <summary>
        /// Asks for confirmation only when a device is connected, a device is given, and its IP
        /// differs from the one shown. The config key must read "true", ignoring case; a missing
        /// key falls back to an empty string, so there is no prompt. Only an explicit No stops the
        /// switch. Yes, or closing the box without a button (None), goes ahead. Choosing the
        /// already-connected device skips the prompt but still clears the connected flag.
        /// </summary>
        private bool ContinueAlterationDevice(DeviceInfo device)
        {
            bool continueFlag = true;
            if(vm.HasConnectedDevice && device != null && !ConnectedDeviceIP.Text.Equals(device.IpAddress))
            {
                if (DBManager.Instance.GetConfigValueByKey("ShowAlterationDeviceDialog", string.Empty).Equals("true", StringComparison.CurrentCultureIgnoreCase))
                {
                    //Show dialog
                    string title = StringUtil.GetString("ALTERATION_DEVICE_TITLE");
                    string message = string.Format(StringUtil.GetString("ALTERATION_DEVICE_TEXT"), ConnectedDeviceName.Text);
                    if (CustomMessageBox.Show(title, message, MessageBoxButton.YesNo, REMEBER_ME_TYPE.ALTERATION_DEVICE_REMEMBER_ME) == MessageBoxResult.No)
                    {
                        continueFlag = false;
                    }
                }
            }
            if (continueFlag)
            {
                vm.HasConnectedDevice = false;
            }

            return continueFlag;
        }

        /// <summary>
        /// Only the detected list is emptied; the recent list stays as it is.
        /// </summary>
        private void refreshAvaliableList(object sender, RoutedEventArgs e)
        {
            vm.DetectedDeviceInfoList.Clear();
        }
    }
}
