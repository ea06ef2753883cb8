/*
 * Maintains two device lists for the UI. The recent list is rebuilt from DBManager connection
 * history. The detected list holds EEDII devices reported by Bonjour discovery and, on Windows 10
 * or later with a BLE driver, by iBeacon scans. Detection events add or refresh DeviceInfo entries
 * keyed by IP address. A five-second DispatcherTimer drops EEDII entries not seen for over 30
 * seconds and re-sorts the list. Additions, removals, sorts and history rebuilds are posted to the
 * UI dispatcher, so the collections change on the UI thread whatever thread raised the event.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ConfigApp.Model;
using System;
using System.Windows;
using System.Windows.Threading;
using ConfigApp.Utils;

namespace ConfigApp.ViewModels
{
    /// <summary>
    /// One bindable row in either list. Each setter raises PropertyChanged only when the stored
    /// value actually changes.
    /// </summary>
    public class DeviceInfo : ViewModelBase
    {
        private DEVICE_TYPE m_type;
        private string m_deviceName;
        private string m_ipAddress;
        private string m_sn;
        /// <summary>
        /// True for a reachable or currently connected device. False marks an entry whose device
        /// info could not be fetched, and such rows sort after the reachable ones.
        /// </summary>
        private bool m_noConnectionError = true;

        public DEVICE_TYPE Type
        {
            get
            {
                return m_type;
            }
            set
            {
                if (m_type != value)
                {
                    m_type = value;
                    OnPropertyChanged("Type");
                }
            }
        }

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

        public string IpAddress
        {
            get
            {
                return m_ipAddress;
            }
            set
            {
                if (m_ipAddress != value)
                {
                    m_ipAddress = value;
                    OnPropertyChanged("IpAddress");
                }
            }
        }

        /// <summary>
        /// Reads and writes are not symmetric. Setting "123" stores "123" but reads back "SN: 123",
        /// so assigning a read value back would store "SN: 123" and read "SN: SN: 123".
        /// </summary>
        public string SN
        {
            get
            {
                return "SN: " + m_sn;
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

        public bool NoConnectionError
        {
            get
            {
                return m_noConnectionError;
            }
            set
            {
                if (m_noConnectionError != value)
                {
                    m_noConnectionError = value;
                    OnPropertyChanged("NoConnectionError");
                }
            }
        }

        /// <summary>
        /// Written by the detection handlers and compared against DateTime.Now by the timer to age
        /// entries out.
        /// </summary>
        public DateTime LastDetectedTime { get; set; }
        /// <summary>
        /// Copied from the latest beacon event. Bonjour updates leave it unchanged.
        /// </summary>
        public Int16 Rssi { get; set; }

        /// <summary>
        /// Each constructor calls this first, so every bound property holds a defined value before
        /// the specific values are applied.
        /// </summary>
        private void InitializeDefault()
        {
            this.Type = DEVICE_TYPE.UNKONWN;
            this.DeviceName = string.Empty;
            this.IpAddress = string.Empty;
            this.SN = string.Empty;
            this.NoConnectionError = true;
        }

        public DeviceInfo(DEVICE_TYPE type, string deviceName, string sn, string ipAddress)
        {
            InitializeDefault();
            this.Type = type;
            this.DeviceName = deviceName;
            this.SN = sn;
            this.IpAddress = ipAddress;
        }

        public DeviceInfo(ConnectionHistoryInfo historyInfo)
        {
            InitializeDefault();
            this.Type = historyInfo.DeviceType;
            this.DeviceName = historyInfo.DeviceName;
            this.SN = historyInfo.DeviceSN;
            this.IpAddress = historyInfo.DeviceIp;
        }

        /// <summary>
        /// Bonjour entries are always typed EEDII, whatever the source reports.
        /// </summary>
        public DeviceInfo(BonjourDetectedEEDIIInfo bonjourDetectedInfo)
        {
            InitializeDefault();
            this.Type = DEVICE_TYPE.EEDII;
            this.DeviceName = bonjourDetectedInfo.DeviceName;
            this.IpAddress = bonjourDetectedInfo.IP;
            this.SN = bonjourDetectedInfo.SN;
        }

        /// <summary>
        /// The last slot takes SN, which already carries its "SN: " prefix, so the string ends like
        /// ", SN: 123".
        /// </summary>
        public override string ToString()
        {
            return string.Format("Device Type: {0}, Device Name: {1}, IP: {2}, {3}", Type, DeviceName, IpAddress, SN);
        }
    }

    public class DeviceListViewModel : ViewModelBase
    {
        private ObservableCollection<DeviceInfo> m_recentDeviceInfoList = new ObservableCollection<DeviceInfo>();
        public ObservableCollection<DeviceInfo> RecentDeviceInfoList
        {
            get
            {
                return m_recentDeviceInfoList;
            }
            set
            {
                if (m_recentDeviceInfoList != value)
                {
                    m_recentDeviceInfoList = value;
                    OnPropertyChanged("RecentDeviceInfoList");
                }    
            }
        }

        private ObservableCollection<DeviceInfo> m_detectedDeviceInfoList = new ObservableCollection<DeviceInfo>();
        public ObservableCollection<DeviceInfo> DetectedDeviceInfoList
        {
            get
            {
                return m_detectedDeviceInfoList;
            }
            set
            {
                if (m_detectedDeviceInfoList != value)
                {
                    m_detectedDeviceInfoList = value;
                    OnPropertyChanged("DetectedDeviceInfoList");
                }
            }
        }

        private bool m_isDetectedListExpanded = true;
        public bool IsDetectedListExpanded
        {
            get
            {
                return m_isDetectedListExpanded;
            }
            set
            {
                if(m_isDetectedListExpanded != value)
                {
                    m_isDetectedListExpanded = value;
                    OnPropertyChanged("IsDetectedListExpanded");
                }
            }
        }

        private bool m_isRecentListExpanded = true;
        public bool IsRecentListExpanded
        {
            get
            {
                return m_isRecentListExpanded;
            }
            set
            {
                if (m_isRecentListExpanded != value)
                {
                    m_isRecentListExpanded = value;
                    OnPropertyChanged("IsRecentListExpanded");
                }
            }
        }

        private bool m_isConnectedListExpanded = true;
        public bool IsConnectedListExpanded
        {
            get
            {
                return m_isConnectedListExpanded;
            }
            set
            {
                if (m_isConnectedListExpanded != value)
                {
                    m_isConnectedListExpanded = value;
                    OnPropertyChanged("IsConnectedListExpanded");
                }
            }
        }

        private bool m_hasConnectedDevice = false;
        public bool HasConnectedDevice
        {
            get
            {
                return m_hasConnectedDevice;
            }
            set
            {
                if (m_hasConnectedDevice != value)
                {
                    m_hasConnectedDevice = value;
                    OnPropertyChanged("HasConnectedDevice");
                }
            }
        }

        private DispatcherTimer iBeaconDectedTimer;

        /// <summary>
        /// Serializes the calls that queue add and remove work. The queued actions themselves run
        /// later on the UI thread, in the order they were posted.
        /// </summary>
        private object locker = new object();

        public DeviceListViewModel()
        {
            // Subscribing before Initialize means any detection raised during initialization
            // already reaches the handler.
            BonjourDetectManager.Instance.BonjourEEDIIDetected += DeviceListViewModel_BonjourEEDIIDetected;
            BonjourDetectManager.Instance.Initialize();

            // Beacon scanning starts only when both checks pass. Otherwise the detected list is
            // fed by Bonjour alone.
            if (OSUtil.IsWindows10OrGreater && iBeaconDetectManager.Instance.IsBleDriverExist())
            {
                iBeaconDetectManager.Instance.BeaconDetected += DeviceListViewModel_BeaconDetected;
                iBeaconDetectManager.Instance.StartBeaconScan();
            }
            // Bonjour-detected devices are dropped and sorted by this timer too, so it runs
            // without the BLE driver as well.
            iBeaconDectedTimer = new DispatcherTimer();
            // Because of the 5-second tick and the 30-second limit, an entry disappears between
            // about 30 and 35 seconds after its last detection.
            iBeaconDectedTimer.Interval = new TimeSpan(0, 0, 5);
            iBeaconDectedTimer.Tick += iBeaconDectedTimer_Tick;
            iBeaconDectedTimer.Start();

            // The initial history is read directly. After that, each ConnectionHistoryDBChanged
            // carries a full list that replaces the current contents.
            GetConnectionHistoryInfo(DBManager.Instance.GetConnectionHistoryInfo());
            DBManager.Instance.ConnectionHistoryDBChanged += DeviceListViewModel_ConnectionHistoryDBChanged;
        }

        /// <summary>
        /// Rebuilds RecentDeviceInfoList from scratch on the UI dispatcher: it clears the list,
        /// then adds one DeviceInfo per history record in the given order. An exception is logged
        /// and leaves whatever had been added up to that point.
        /// </summary>
        private void GetConnectionHistoryInfo(List<ConnectionHistoryInfo> historyInfoList)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() => 
            {
                try
                {
                    this.RecentDeviceInfoList.Clear();
                    foreach (var info in historyInfoList)
                    {
                        this.RecentDeviceInfoList.Add(new DeviceInfo(info));
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Exception(ex);
                }
            }));
        }

        private void DeviceListViewModel_ConnectionHistoryDBChanged(object sender, ConnectionHistoryDBChangedArgs e)
        {
            GetConnectionHistoryInfo(e.HistoryInfo);
        }

        /// <summary>
        /// Runs on the UI thread because it is a DispatcherTimer handler. Removals are queued first
        /// and the sort is queued after them, so the dispatcher runs the sort on the list with
        /// those entries already removed.
        /// </summary>
        private void iBeaconDectedTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Remove From List
                foreach (var info in DetectedDeviceInfoList.ToList())
                {
                    // Only EEDII entries age out. For example, an entry last seen at 10:00:00 is
                    // removed by a tick at 10:00:31 (31 s > 30) but kept at exactly 10:00:30.
                    if (info.Type == DEVICE_TYPE.EEDII && 
                        (DateTime.Now - info.LastDetectedTime).TotalSeconds > 30)
                    {
                        LogUtil.Debug("[Detection] One device can't be detected in 30s, remove it. DeviceName : {0}, IP: {1}, last detected time: {2}", 
                            info.DeviceName, info.IpAddress, info.LastDetectedTime.ToString("HH:mm:ss"));
                        RemoveDeviceFromList(info);
                    }
                }

                // Sort
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // There are two passes. The first orders by name. The second, using LINQ's
                    // stable OrderBy, puts reachable entries (key false) before unreachable ones,
                    // so each group keeps its name order. For example, [C ok, A error, B ok]
                    // becomes [B, C, A]. Each assignment replaces the collection instance and
                    // raises its property change.
                    this.DetectedDeviceInfoList = new ObservableCollection<DeviceInfo>(this.DetectedDeviceInfoList.OrderBy(i => i.DeviceName));
                    this.DetectedDeviceInfoList = new ObservableCollection<DeviceInfo>(this.DetectedDeviceInfoList.OrderBy(i => !i.NoConnectionError));
                }));
            }
            catch (Exception ex)
            {
                LogUtil.Exception(ex);
            }
        }

        /// <summary>
        /// Matches incoming devices by IP address. A known entry only gets the event's DetectedTime
        /// and is marked reachable. An unknown device is created with the same values and queued
        /// for addition.
        /// </summary>
        private void DeviceListViewModel_BonjourEEDIIDetected(object sender, BonjourDetectedEEDIIArgs e)
        {
            foreach (var device in e.Devices)
            {
                var deviceInfo = DetectedDeviceInfoList.FirstOrDefault(x => x.IpAddress == device.IP);
                if (deviceInfo == null)
                {
                    deviceInfo = new DeviceInfo(device);
                    deviceInfo.LastDetectedTime = e.DetectedTime;
                    deviceInfo.NoConnectionError = true;
                    AddDeviceToList(deviceInfo);
                }
                else
                {
                    deviceInfo.LastDetectedTime = e.DetectedTime;
                    deviceInfo.NoConnectionError = true;
                }
            }
        }

        /// <summary>
        /// Beacons of any other type are ignored.
        /// </summary>
        private void DeviceListViewModel_BeaconDetected(object sender, BeaconDetectedEventArgs e)
        {
            if (e.Type == DEVICE_TYPE.EEDII)
            {
                CheckAndUpdateDetectedList(e);
            }
        }

        /// <summary>
        /// Treats the beacon payload as the device's IP address and handles three cases. The
        /// connected device reuses ConnectDeviceManager's info without a query. An unknown address
        /// triggers a GetDeviceInfo query. A known address is re-queried only if more than 2
        /// seconds have passed since it was last seen. Every case then stamps the time and RSSI.
        /// </summary>
        private void CheckAndUpdateDetectedList(BeaconDetectedEventArgs e)
        {
            string ip = e.Payload;
            var deviceInfo = DetectedDeviceInfoList.FirstOrDefault(x => x.IpAddress == ip);
            // Currently connected device
            if (ConnectDeviceManager.Instance.CurrentConnectDevice != null && 
                ConnectDeviceManager.Instance.CurrentConnectDevice is EEDIIDeviceInfo &&
                (ConnectDeviceManager.Instance.CurrentConnectDevice as EEDIIDeviceInfo).IP.Equals(ip))
            {
                LogUtil.Debug("[CheckAndUpdateDetectedList] {0} is in connection, don't send sysInfo API", ip);
                EEDIIDeviceInfo connectedDevice = ConnectDeviceManager.Instance.CurrentConnectDevice as EEDIIDeviceInfo;
                if (deviceInfo == null)
                {
                    deviceInfo = new DeviceInfo(DEVICE_TYPE.EEDII, connectedDevice.DeviceName, connectedDevice.SN, ip);
                    AddDeviceToList(deviceInfo);
                }
                deviceInfo.NoConnectionError = true;
            }
            else if (deviceInfo == null)
            {
                LogUtil.Debug("[CheckAndUpdateDetectedList] {0} is not in device list, add now.", ip);
                // A null result is treated as unreachable. The entry is still added, with empty
                // name and SN, so it shows in the error state.
                EEDIIDeviceInfo connectingDeviceInfo = EEDIIControlManager.Instance.GetDeviceInfo(ip);
                if (connectingDeviceInfo != null)
                {
                    deviceInfo = new DeviceInfo(DEVICE_TYPE.EEDII, connectingDeviceInfo.DeviceName, connectingDeviceInfo.SN, ip);
                    deviceInfo.NoConnectionError = true;
                }
                else
                {
                    deviceInfo = new DeviceInfo(DEVICE_TYPE.EEDII, string.Empty, string.Empty, ip);
                    deviceInfo.NoConnectionError = false;
                }

                AddDeviceToList(deviceInfo);
            }
            // Update last detected time directly when device exist.
            else
            {
                LogUtil.Debug("[CheckAndUpdateDetectedList] {0} is in device list, update now.", ip);
                // For example, last seen at 10:00:00: a beacon at 10:00:01 only refreshes the
                // timestamp, while one at 10:00:03 re-queries and may flip NoConnectionError.
                if (DateTime.Now.Subtract(deviceInfo.LastDetectedTime).TotalSeconds > 2)
                {
                    var deviceConnectInfo = EEDIIControlManager.Instance.GetDeviceInfo(ip);
                    if (deviceConnectInfo != null)
                    {
                        deviceInfo.NoConnectionError = true;
                    }
                    else deviceInfo.NoConnectionError = false;
                }
            }
            // Applies to all branches, including a new entry whose add is still queued, because
            // the queued action holds this same object.
            deviceInfo.LastDetectedTime = DateTime.Now;
            deviceInfo.Rssi = e.Rssi;
            LogUtil.Debug("[CheckAndUpdateDetectedList] update {0} LastDetectedTime: {1}", ip, deviceInfo.LastDetectedTime.ToString("HH:mm:ss"));
        }

        /// <summary>
        /// Queues the add on the UI dispatcher and returns before it runs.
        /// </summary>
        private void AddDeviceToList(DeviceInfo info)
        {
            lock (locker)
            {
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // A second report of the same address can arrive before this add runs.
                    if (!DetectedDeviceInfoList.Any(x => x.IpAddress == info.IpAddress))
                        DetectedDeviceInfoList.Add(info);
                }));
            }
        }

        /// <summary>
        /// Remove matches by reference. This still works after a sort, because the re-created
        /// collection holds the same DeviceInfo objects. Removing an entry that is already gone
        /// does nothing.
        /// </summary>
        private void RemoveDeviceFromList(DeviceInfo info)
        {
            lock (locker)
            {
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    DetectedDeviceInfoList.Remove(info);
                }));
            }
        }
    }
}
