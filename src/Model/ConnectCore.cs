using System;
using System.Collections.Generic;
using ConfigApp.Utils;
using System.Xml.Serialization;
using System.IO.Ports;
using Zeroconf;

namespace ConfigApp.Model
{
    public abstract class ConnectDeviceBase
    {
        public DEVICE_TYPE Type { get; set; }
    }

    public class BonjourDetectedEEDIIInfo
    {
        public string IP { get; set; }
        public string DeviceName { get; set; }
        public string SN { get; set; }

        public BonjourDetectedEEDIIInfo(string ip, string deviceName, string sn)
        {
            IP = ip;
            DeviceName = deviceName;
            SN = sn;
        }
    }

    public class BonjourDetectedEEDIIArgs : EventArgs
    {
        public List<BonjourDetectedEEDIIInfo> Devices { get; set; }
        public DateTime DetectedTime { get; set; }

        public BonjourDetectedEEDIIArgs(List<BonjourDetectedEEDIIInfo> devices, DateTime detectedTime)
        {
            Devices = devices;
            DetectedTime = detectedTime;
        }
    }
}
