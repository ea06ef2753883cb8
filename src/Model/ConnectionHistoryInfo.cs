/*
 * Holds one row of device connection history: the device's type, name, IP address and serial
 * number, plus the last connection time kept as a tick count in a long.
 */
using System.Data.SQLite;
using ConfigApp.Utils;

namespace ConfigApp.Model
{
    public class ConnectionHistoryInfo
    {
        public DEVICE_TYPE DeviceType { get; set; }
        public string DeviceName { get; set; }
        public string DeviceIp { get; set; }
        public string DeviceSN { get; set; }
        public long LastConnectionTimeTicks { get; set; }

        public ConnectionHistoryInfo(DEVICE_TYPE deviceType, string deviceName, string deviceIp, string deviceSN, long lastConnectionTimeTicks)
        {
            DeviceType = deviceType;
            DeviceName = deviceName;
            DeviceIp = deviceIp;
            DeviceSN = deviceSN;
            LastConnectionTimeTicks = lastConnectionTimeTicks;
        }
    }
}
