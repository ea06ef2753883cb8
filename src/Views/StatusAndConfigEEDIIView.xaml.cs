/*
 * Code-behind for the EEDII status and configuration view. It creates its view model as
 * DataContext and reloads device status whenever the view or its config section becomes visible.
 * It turns press, release and leave on six named images into camera "start" and "stop" commands,
 * swapping each image between yellow and black icons. NewDeviceConnected is set each time the view
 * is shown. It makes the first codec selection change afterwards send nothing, and the first
 * tracking click skip the status refresh. Both handlers clear it.
 */
using ConfigApp.Model;
using ConfigApp.Utils;
using ConfigApp.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;

namespace ConfigApp.Views
{
    public partial class StatusAndConfigEEDIIView : UserControl
    {
        /// <summary>
        /// Created together with the view, and every handler acts on this one instance.
        /// </summary>
        private StatusAndConfigEEDIIViewModel vm = new StatusAndConfigEEDIIViewModel();
        /// <summary>
        /// Starts true, so the first selection change after construction is also ignored, even
        /// before any visibility change.
        /// </summary>
        private bool NewDeviceConnected = true;

        public StatusAndConfigEEDIIView()
        {
            this.InitializeComponent();
            this.DataContext = vm;
            this.IsVisibleChanged += StatusAndConfigEEDIIView_IsVisibleChanged;
            ConfigContent.IsVisibleChanged += ConfigContent_IsVisibleChanged;
        }

        /// <summary>
        /// Acts only on a hidden-to-visible transition. It requests a device refresh before the
        /// view model reads the current status.
        /// </summary>
        private void ConfigContent_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!((bool)e.OldValue) && ((bool)e.NewValue))
            {
                LogUtil.Debug("[Show Config page] Refresh device info in every time change to config page");
                ConnectDeviceManager.Instance.RefreshDevice();
                this.vm.setCurrentDeviceStatus();
            }
        }

        /// <summary>
        /// On each showing, this re-arms the flag, reloads status and returns to the first tab.
        /// Unlike the config section handler, it does not call RefreshDevice.
        /// </summary>
        private void StatusAndConfigEEDIIView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!((bool)e.OldValue) && ((bool)e.NewValue))
            {
                NewDeviceConnected = true;
                this.vm.setCurrentDeviceStatus();
                ControlTab.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Maps the image's name to a direction and a yellow icon, then sends "start". An image
        /// with any other name is left with no source and sends nothing.
        /// </summary>
        private void ControlButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Image control = (Image)sender;
            control.Source = null;

            switch (control.Name)
            {
                case "UpButton":
                    control.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Icons/icon_control_arrow_up_yellow@2x.png"));
                    this.vm.CameraControl("up", "start");
                    break;
                case "DownButton":
                    control.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Icons/icon_control_arrow_down_yellow@2x.png"));
                    this.vm.CameraControl("down", "start");
                    break;
                case "LeftButton":
                    control.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Icons/icon_control_arrow_left_yellow@2x.png"));
                    this.vm.CameraControl("left", "start");
                    break;
                case "RightButton":
                    control.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Icons/icon_control_arrow_right_yellow@2x.png"));
                    this.vm.CameraControl("right", "start");
                    break;
                case "ZoomInButton":
                    control.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Icons/icon_add_circle_yellow@2x.png"));
                    this.vm.CameraControl("in", "start");
                    break;
                case "ZoomOutButton":
                    control.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Icons/icon_remove_circle_yellow@2x.png"));
                    this.vm.CameraControl("out", "start");
                    break;
            }
        }

        /// <summary>
        /// Mirrors the press handler with black icons and "stop", so each start is paired with a
        /// stop when the release reaches the same image.
        /// </summary>
        private void ControlButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Image control = (Image)sender;
            control.Source = null;

            switch (control.Name)
            {
                case "UpButton":
                    control.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Icons/icon_control_arrow_up_black@2x.png"));
                    this.vm.CameraControl("up", "stop");
                    break;
                case "DownButton":
                    control.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Icons/icon_control_arrow_down_black@2x.png"));
                    this.vm.CameraControl("down", "stop");
                    break;
                case "LeftButton":
                    control.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Icons/icon_control_arrow_left_black@2x.png"));
                    this.vm.CameraControl("left", "stop");
                    break;
                case "RightButton":
                    control.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Icons/icon_control_arrow_right_black@2x.png"));
                    this.vm.CameraControl("right", "stop");
                    break;
                case "ZoomInButton":
                    control.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Icons/icon_add_circle_black@2x.png"));
                    this.vm.CameraControl("in", "stop");
                    break;
                case "ZoomOutButton":
                    control.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Icons/icon_remove_circle_black@2x.png"));
                    this.vm.CameraControl("out", "stop");
                    break;
            }
        }

        /// <summary>
        /// When the button is not held, only the black icon is restored. When it is held, the
        /// release handler has already set the same icon, and it never reads its null event
        /// argument.
        /// </summary>
        private void ControlButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Leaving while the button is still held ends the hold: the release comes elsewhere
            // and never reaches this image, so the stop is sent here.
            if (e.LeftButton == MouseButtonState.Pressed)
                ControlButton_MouseLeftButtonUp(sender, null);

            Image control = (Image)sender;
            control.Source = null;

            if (control.Name == "UpButton")
            {
                control.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Icons/icon_control_arrow_up_black@2x.png"));
            }
            else if (control.Name == "DownButton")
            {
                control.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Icons/icon_control_arrow_down_black@2x.png"));
            }
            else if (control.Name == "LeftButton")
            {
                control.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Icons/icon_control_arrow_left_black@2x.png"));
            }
            else if (control.Name == "RightButton")
            {
                control.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Icons/icon_control_arrow_right_black@2x.png"));
            }
            else if (control.Name == "ZoomInButton")
            {
                control.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Icons/icon_add_circle_black@2x.png"));
            }
            else if (control.Name == "ZoomOutButton")
            {
                control.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Icons/icon_remove_circle_black@2x.png"));
            }
        }

        /// <summary>
        /// Indices 0, 1 and 2 map to the three mode strings. Index 3 or higher does nothing and
        /// leaves the flag as it is. A SelectedIndex of -1 also passes index &lt; 3 and would take
        /// the last branch. After a mode change, a device refresh and a status reload follow.
        /// </summary>
        private void CodecMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                int index = (sender as ComboBox).SelectedIndex;
                if (index < 3)
                {
                    if (NewDeviceConnected == false)
                    {
                        var mode = String.Empty;
                        if (index == 0)
                        {
                            mode = "Automatic";
                        }
                        else if (index == 1)
                        {
                            mode = "Group Series";
                        }
                        else
                        {
                            mode = "Connect Your Own Device";
                        }
                        this.vm.ChangeCodecMode(mode);
                        ConnectDeviceManager.Instance.RefreshDevice();
                        this.vm.setCurrentDeviceStatus();
                    }
                    NewDeviceConnected = false;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Exception(ex);
            }
        }

        /// <summary>
        /// The tracking change is sent on every click. The flag only decides whether a refresh and
        /// status reload follow.
        /// </summary>
        private void IsTracking_Clicked(object sender, RoutedEventArgs e)
        {
            this.vm.ChangeIsTrackingOnOff((bool)(sender as System.Windows.Controls.Primitives.ToggleButton).IsChecked);
            if (NewDeviceConnected == false)
            {
                ConnectDeviceManager.Instance.RefreshDevice();
                this.vm.setCurrentDeviceStatus();
            }
            NewDeviceConnected = false;
        }

        /// <summary>
        /// Does not use the link's own target from the event. The view model decides what to open.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            this.vm.OpenWebUIByBrowser();
        }
    }
}
