/*
 * Defines the device-type enum and runs periodic network discovery of devices that advertise one
 * DNS-SD service type. BonjourDetectManager is a lazily created singleton. Once Initialize is
 * called, a background loop resolves the service and asks EEDIIControlManager for each host's name
 * and serial. It then packs the hosts that answered into BonjourDetectedEEDIIArgs. Subscribers get
 * a full snapshot each round rather than a list of changes, stamped with the time the round began.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ConfigApp.Utils;
using System.Xml.Serialization;
using System.IO.Ports;
using Zeroconf;

namespace ConfigApp.Model
{
    public enum DEVICE_TYPE
    {
        UNKONWN,
        EEDII
    }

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

    public class BonjourDetectManager
    {
        private static BonjourDetectManager instance;

        /// <summary>
        /// Service type passed to ZeroconfResolver; only hosts advertising exactly this type are
        /// returned.
        /// </summary>
        private string m_protocol = "_eedii._tcp.local.";

        public event EventHandler<BonjourDetectedEEDIIArgs> BonjourEEDIIDetected;

        public static BonjourDetectManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new BonjourDetectManager();
                }
                return instance;
            }
        }

        /// <summary>
        /// Starts browsing in the background every 10 seconds; detected entries drop after 30
        /// seconds unseen, so the period stays well under that.
        /// </summary>
        public void Initialize()
        {
            Task.Run(async () =>
            {
                // The loop has no exit condition, so each call to Initialize starts one more
                // endless scanning loop.
                while (true)
                {
                    // The delay starts before the scan, so rounds begin every 10 seconds measured
                    // start to start; a scan longer than that makes the next round begin as soon
                    // as it ends.
                    Task period = Task.Delay(10000);
                    await DetectEEDII();
                    await period;
                }
            });
        }

        private async Task DetectEEDII()
        {
            try
            {
                // Taken before the 3-second resolve, so the timestamp marks the start of the
                // round, not when results arrived.
                DateTime detectedTime = DateTime.Now;
                IReadOnlyList<IZeroconfHost> hosts = await ZeroconfResolver.ResolveAsync(m_protocol, TimeSpan.FromSeconds(3));
                List<BonjourDetectedEEDIIInfo> devices = new List<BonjourDetectedEEDIIInfo>();
                foreach (IZeroconfHost host in hosts)
                {
                    LogUtil.Debug("[Bonjour] {0} found", host.IPAddress);
                    // One query per discovered host; a null result drops that host, so an
                    // advertised host that does not answer is never reported.
                    EEDIIDeviceInfo info = EEDIIControlManager.Instance.GetDeviceInfo(host.IPAddress);
                    if (info != null)
                    {
                        devices.Add(new BonjourDetectedEEDIIInfo(host.IPAddress, info.DeviceName, info.SN));
                    }
                }

                // Raised even when the list is empty, so an empty round also reaches subscribers;
                // handlers run on the thread-pool thread of the background loop.
                if (BonjourEEDIIDetected != null)
                {
                    BonjourEEDIIDetected(this, new BonjourDetectedEEDIIArgs(devices, detectedTime));
                }
            }
            catch (Exception ex)
            {
                // Any failure ends only this round; the loop keeps running and tries again next
                // period.
                LogUtil.Exception(ex);
            }
        }
    }
}
