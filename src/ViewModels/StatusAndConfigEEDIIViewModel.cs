/*
 * Backs the status and config page of an EEDII device. setCurrentDeviceStatus copies the connected
 * device's fields into bindable properties. The command methods look up the connected device
 * afresh on each call and forward its IP to EEDIIControlManager. They return false when no EEDII
 * device is connected. None of them updates the properties, so the view shows a change only after
 * the caller re-reads it with setCurrentDeviceStatus.
 */
using System;
using System.Diagnostics;
using ConfigApp.Model;
using ConfigApp.Utils;

namespace ConfigApp.ViewModels
{
    public class StatusAndConfigEEDIIViewModel : ViewModelBase
    {
        // The codec modes in the order of the Config tab's ComboBox items.
        private static readonly string[] CodecModes = { "Automatic", "Group Series", "Connect Your Own Device" };

        /// <summary>
        /// Each setter below assigns and raises PropertyChanged only when the value differs, so
        /// re-setting an equal value raises nothing. The string fields start empty, not null.
        /// </summary>
        private string m_deviceName = String.Empty;
        public string DeviceName
        {
            get
            {
                return m_deviceName;
            }
            set
            {
                if (m_deviceName != value)
                {
                    m_deviceName = value;
                    OnPropertyChanged("DeviceName");
                }
            }
        }

        private string m_sn = String.Empty;
        public string SN
        {
            get
            {
                return m_sn;
            }
            set
            {
                if (m_sn != value)
                {
                    m_sn = value;
                    OnPropertyChanged("SN");
                }
            }
        }

        private string m_ip = String.Empty;
        public string IP
        {
            get
            {
                return m_ip;
            }
            set
            {
                if (m_ip != value)
                {
                    m_ip = value;
                    OnPropertyChanged("IP");
                }
            }
        }

        private string m_softwareVersion = String.Empty;
        public string SoftwareVersion
        {
            get
            {
                return m_softwareVersion;
            }
            set
            {
                if (m_softwareVersion != value)
                {
                    m_softwareVersion = value;
                    OnPropertyChanged("SoftwareVersion");
                }
            }
        }

        private string m_hardwareVersion = String.Empty;
        public string HardwareVersion
        {
            get
            {
                return m_hardwareVersion;
            }
            set
            {
                if (m_hardwareVersion != value)
                {
                    m_hardwareVersion = value;
                    OnPropertyChanged("HardwareVersion");
                }
            }
        }

        private string m_workMode = String.Empty;
        public string WorkMode
        {
            get
            {
                return m_workMode;
            }
            set
            {
                if (m_workMode != value)
                {
                    m_workMode = value;
                    OnPropertyChanged("WorkMode");
                }
            }
        }

        private string m_trackingMode = String.Empty;
        public string TrackingMode
        {
            get
            {
                return m_trackingMode;
            }
            set
            {
                if (m_trackingMode != value)
                {
                    m_trackingMode = value;
                    OnPropertyChanged("TrackingMode");
                }
            }
        }

        /// <summary>
        /// -1 is both the starting value and the result when the device's codec mode matches no
        /// entry of CodecModes.
        /// </summary>
        private int m_codecModeIndex = -1;
        public int CodecModeIndex
        {
            get
            {
                return m_codecModeIndex;
            }
            set
            {
                if (m_codecModeIndex != value)
                {
                    m_codecModeIndex = value;
                    OnPropertyChanged("CodecModeIndex");
                }
            }
        }

        private bool m_isTrackingOn = false;
        public bool IsTrackingOn
        {
            get
            {
                return m_isTrackingOn;
            }
            set
            {
                if (m_isTrackingOn != value)
                {
                    m_isTrackingOn = value;
                    OnPropertyChanged("IsTrackingOn");
                }
            }
        }

        /// <summary>
        /// Null when nothing is connected or the current device is of another type, because "as"
        /// gives null instead of throwing.
        /// </summary>
        private EEDIIDeviceInfo GetConnectedDevice()
        {
            return ConnectDeviceManager.Instance.CurrentConnectDevice as EEDIIDeviceInfo;
        }

        /// <summary>
        /// Copies the connected device into the properties the view binds.
        /// </summary>
        public void setCurrentDeviceStatus()
        {
            // Without a connected EEDII device every property keeps its previous value; nothing is
            // cleared.
            EEDIIDeviceInfo device = GetConnectedDevice();
            if (device != null)
            {
                DeviceName = device.DeviceName;
                SN = device.SN;
                IP = device.IP;
                SoftwareVersion = device.SoftwareVersion;
                HardwareVersion = device.HardwareVersion;
                WorkMode = device.WorkMode;
                TrackingMode = device.TrackingMode;
                // The match ignores case under the current culture. "group series" gives 1, and an
                // unlisted or null CodecMode matches nothing and gives -1.
                CodecModeIndex = Array.FindIndex(CodecModes, mode => mode.Equals(device.CodecMode, StringComparison.CurrentCultureIgnoreCase));
                // Only "ON" in any case counts as on; "OFF", null or any other text gives false.
                IsTrackingOn = "ON".Equals(device.IsTracking, StringComparison.CurrentCultureIgnoreCase);
            }
        }

        public bool CameraControl(string action, string status)
        {
            EEDIIDeviceInfo device = GetConnectedDevice();
            // The && short-circuits: with no EEDII device no request is made and the result is
            // false. Otherwise the manager's result is returned unchanged.
            return device != null && EEDIIControlManager.Instance.CameraControl(device.IP, action, status);
        }

        public bool ChangeCodecMode(string mode)
        {
            EEDIIDeviceInfo device = GetConnectedDevice();
            return device != null && EEDIIControlManager.Instance.ChangeCodecMode(device.IP, mode);
        }

        public bool ChangeIsTrackingOnOff(bool isTracking)
        {
            EEDIIDeviceInfo device = GetConnectedDevice();
            // The bool is turned into lowercase "on" or "off" before the manager gets it.
            return device != null && EEDIIControlManager.Instance.ChangeIsTrackingOnOff(device.IP, isTracking ? "on" : "off");
        }

        public void OpenWebUIByBrowser()
        {
            EEDIIDeviceInfo device = GetConnectedDevice();
            if (device != null)
            {
                LogUtil.Debug("[EEDII] Open Web UI https://{0}", device.IP);
                // UseShellExecute has to be true for a URL to open. On .NET Core it defaults to
                // false, and starting a bare URL without the shell fails.
                Process.Start(new ProcessStartInfo(string.Format("https://{0}", device.IP)) { UseShellExecute = true });
            }
        }
    }
}
