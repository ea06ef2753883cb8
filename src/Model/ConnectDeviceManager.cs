/*
 * Holds one shared manager that connects to a camera by address, fills a device record from HTTPS
 * REST reads, and watches the link afterwards. ConnectDeviceByIp reads system info, then codec
 * mode, and then tracking state only when the tracking mode isn't off. It raises ConnectSuccess or
 * ConnectFail depending on the outcome. On success a 22-second timer starts; each tick asks
 * EEDIIControlManager whether the device is alive and, when it is not, stops the timer and raises
 * ConnectAbort. RefreshDevice repeats the same reads for the stored device and pauses the timer
 * while it runs. CurrentConnectDevice is the state that the timer, the refresh and callers all
 * share.
 */
using ConfigApp.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Timers;
using System.Windows;

namespace ConfigApp.Model
{
    public class ConnectDeviceManager
    {
        /// <summary>
        /// Backing field for Instance; it is created on first access and then reused for the life
        /// of the process.
        /// </summary>
        private static ConnectDeviceManager instance;
        /// <summary>
        /// Runs the periodic liveness check. It is stopped while a connect or refresh is in
        /// progress and started again only after one ends.
        /// </summary>
        private System.Timers.Timer ConnectionCheckTimer;
        /// <summary>
        /// ConnectDeviceByIp raises ConnectSuccess once every read succeeds and ConnectFail on any
        /// exception; the timer check raises ConnectAbort when a connected device stops answering.
        /// </summary>
        public event EventHandler<EventArgs> ConnectSuccess;
        public event EventHandler<EventArgs> ConnectFail;
        public event EventHandler<ConnectAbortEventArgs> ConnectAbort;
        /// <summary>
        /// Each On* helper raises its event only when a handler is attached, so raising an event
        /// with no subscribers does nothing.
        /// </summary>
        protected virtual void OnConnectSuccess(EventArgs e)
        {
            if (ConnectSuccess != null)
            {
                ConnectSuccess(this, e);
            }
        }
        protected virtual void OnConnectFail(EventArgs e)
        {
            if (ConnectFail != null)
            {
                ConnectFail(this, e);
            }
        }
        protected virtual void OnConnectAbort(ConnectAbortEventArgs e)
        {
            if (ConnectAbort != null)
            {
                ConnectAbort(this, e);
            }
        }
        /// <summary>
        /// Null until a connect builds a record, and cleared again at the start of every
        /// ConnectDeviceByIp. The timer tick and RefreshDevice do nothing while it is null or is
        /// not an EEDIIDeviceInfo.
        /// </summary>
        public ConnectDeviceBase CurrentConnectDevice { get; set; }

        private string sysinfoUrl = "https://{0}/rest/sysInfo";
        private string codecModeUrl = "https://{0}/rest/codecMode";
        private string trackingOnOffUrl = "https://{0}/rest/trackingOnOff";


        /// <summary>
        /// Protected so callers go through Instance. The timer is only built here and not started,
        /// so no checks run until a connect succeeds.
        /// </summary>
        protected ConnectDeviceManager()
        {
            CurrentConnectDevice = null;
            // The interval is 22000 ms. System.Timers.Timer repeats by default and fires Elapsed
            // on a thread-pool thread, so ConnectAbort handlers run off the UI thread.
            ConnectionCheckTimer = new System.Timers.Timer(22000);
            ConnectionCheckTimer.Elapsed += new ElapsedEventHandler(ConnectionCheckTimer_Tick);
        }

        public static ConnectDeviceManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ConnectDeviceManager();
                }
                return instance;
            }
        }

        void ConnectionCheckTimer_Tick(object sender, ElapsedEventArgs e)
        {
            if (CurrentConnectDevice != null)
            {
                if (CurrentConnectDevice is EEDIIDeviceInfo)
                {
                    EEDIIDeviceInfo device = CurrentConnectDevice as EEDIIDeviceInfo;

                    LogUtil.Debug("[EEDII] ConnectionCheckTimer_Tick, {0} Check connection", device.IP);

                    // A connect that finished while this check ran owns the timer now, so a dead
                    // old device doesn't stop it.
                    if (!EEDIIControlManager.Instance.IsAlive(device.IP) && CurrentConnectDevice == device)
                    {
                        // Stopping first keeps the repeating timer from raising ConnectAbort again
                        // on every later tick; only a new connect or a refresh starts it again.
                        ConnectionCheckTimer.Stop();
                        OnConnectAbort(new ConnectAbortEventArgs(device.IP, DEVICE_TYPE.EEDII));
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only after the system-info read, the codec-mode read and, when needed, the
        /// tracking read all succeed. Any exception raises ConnectFail and returns false.
        /// </summary>
        public bool ConnectDeviceByIp(string ip)
        {
            bool result = false;
            // Stopping the check and dropping the old device first means a tick during the connect
            // can't probe the previous address.
            ConnectionCheckTimer.Stop();
            CurrentConnectDevice = null;
            try
            {
                string url = string.Format(this.sysinfoUrl , ip);
                HttpWebRequest request = HttpUtil.Create(url);
                request.Method = "GET";
                // The first read allows 5 seconds; the follow-up reads below allow 2 seconds each.
                request.Timeout = 5000;

                LogUtil.Debug("[EEDII] GET {0}", url);
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    try
                    {
                        StreamReader reader = new StreamReader(response.GetResponseStream());
                        string json = reader.ReadToEnd();
                        LogUtil.Debug("[IPConnectBase] {0}", json);

                        JObject parser = JObject.Parse(json);
                        string deviceModel = (string)parser["deviceModel"];
                        // Only a response whose deviceModel matches this name, ignoring case,
                        // builds a device record. Any other model goes straight to the success
                        // path with CurrentConnectDevice still null, so later timer ticks do
                        // nothing.
                        if ("EagleEye Director II".Equals(deviceModel, StringComparison.CurrentCultureIgnoreCase))
                        {
                            CurrentConnectDevice = new EEDIIDeviceInfo();
                            CurrentConnectDevice.Type = DEVICE_TYPE.EEDII;
                            (CurrentConnectDevice as EEDIIDeviceInfo).IP = ip;
                            (CurrentConnectDevice as EEDIIDeviceInfo).SN = (string)parser["serialNumber"];
                            (CurrentConnectDevice as EEDIIDeviceInfo).DeviceName = (string)parser["deviceName"];
                            (CurrentConnectDevice as EEDIIDeviceInfo).SoftwareVersion = (string)parser["softwareVersion"];
                            (CurrentConnectDevice as EEDIIDeviceInfo).HardwareVersion = (string)parser["hardwareVersion"];
                            (CurrentConnectDevice as EEDIIDeviceInfo).WorkMode = (string)parser["mode"];
                            (CurrentConnectDevice as EEDIIDeviceInfo).TrackingMode = (string)parser["trackingMode"];
                            (CurrentConnectDevice as EEDIIDeviceInfo).ModeBase = (string)parser["baseMode"];
                            (CurrentConnectDevice as EEDIIDeviceInfo).TargetIP = (string)parser["targetIP"];
                            // The codec-mode and tracking reads run inside the first response's
                            // using block, so that response stays open until they finish.
                            url = string.Format(this.codecModeUrl , ip);
                            request = HttpUtil.Create(url);
                            request.Method = "GET";
                            request.Timeout = 2000;

                            LogUtil.Debug("[EEDII] GET {0}", url);
                            using (HttpWebResponse response2 = request.GetResponse() as HttpWebResponse)
                            {
                                string json2 = new StreamReader(response2.GetResponseStream()).ReadToEnd();
                                LogUtil.Debug("[EEDII] {0}", json2);

                                JObject parser2 = JObject.Parse(json2);
                                (CurrentConnectDevice as EEDIIDeviceInfo).CodecMode = (string)parser2["codecMode"];
                                // When trackingMode is off, ignoring case, IsTracking is set to
                                // OFF without a third request. Any other value, including a
                                // missing one that reads as null, queries trackingOnOff instead.
                                if ("off".Equals((CurrentConnectDevice as EEDIIDeviceInfo).TrackingMode, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    (CurrentConnectDevice as EEDIIDeviceInfo).IsTracking = "OFF";
                                }
                                else
                                {
                                    url = string.Format(this.trackingOnOffUrl, ip);
                                    request = HttpUtil.Create(url);
                                    request.Method = "GET";
                                    request.Timeout = 2000;

                                    LogUtil.Debug("[EEDII] GET {0}", url);
                                    using (HttpWebResponse response3 = request.GetResponse() as HttpWebResponse)
                                    {
                                        string json3 = new StreamReader(response3.GetResponseStream()).ReadToEnd();
                                        LogUtil.Debug("[EEDII] {0}", json3);
                                        JObject parser3 = JObject.Parse(json3);
                                        (CurrentConnectDevice as EEDIIDeviceInfo).IsTracking = (string)parser3["trackingOnOff"];
                                    }
                                }
                            }
                        }

                        // Success is raised before the timer starts, so handlers run before the
                        // first liveness check can fire.
                        OnConnectSuccess(new EventArgs());
                        ConnectionCheckTimer.Start();
                        result = true;
                    }
                    catch (Exception ex)
                    {
                        // A failure after the record was created leaves that partly filled record
                        // in CurrentConnectDevice, while the timer stays stopped and the result
                        // stays false.
                        LogUtil.Exception(ex);
                        OnConnectFail(new EventArgs());
                    }

                }
            }
            catch (WebException ex)
            {
                // Request-level failures such as a timeout or a refused connection are caught
                // here; the result stays false.
                LogUtil.Exception(ex);
                OnConnectFail(new EventArgs());
            }
            catch (Exception ex)
            {
                LogUtil.Exception(ex);
                OnConnectFail(new EventArgs());
            }

            return result;
        }

        /// <summary>
        /// Re-reads the same endpoints for the stored address and overwrites the record in place.
        /// Unlike a connect, it does not check deviceModel, does not change Type or IP, and raises
        /// no event.
        /// </summary>
        public void RefreshDevice()
        {
            if (CurrentConnectDevice != null && (CurrentConnectDevice is EEDIIDeviceInfo))
            {
                // Pausing the check keeps a tick from running while the record is only partly
                // updated.
                ConnectionCheckTimer.Stop();

                try
                {
                    string ip = (CurrentConnectDevice as EEDIIDeviceInfo).IP;
                    string url = string.Format(this.sysinfoUrl, ip);
                    HttpWebRequest request = HttpUtil.Create(url);
                    request.Method = "GET";
                    request.Timeout = 2000;

                    LogUtil.Debug("[EEDII] Refresh Device GET {0}", url);
                    using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                    {
                        try
                        {
                            StreamReader reader = new StreamReader(response.GetResponseStream());
                            string json = reader.ReadToEnd();
                            LogUtil.Debug("[IPConnectBase] {0}", json);

                            // Each field is written as soon as it is parsed. A failure partway
                            // through leaves earlier fields with new values and later ones with
                            // old values.
                            JObject parser = JObject.Parse(json);
                            (CurrentConnectDevice as EEDIIDeviceInfo).SN = (string)parser["serialNumber"];
                            (CurrentConnectDevice as EEDIIDeviceInfo).DeviceName = (string)parser["deviceName"];
                            (CurrentConnectDevice as EEDIIDeviceInfo).SoftwareVersion = (string)parser["softwareVersion"];
                            (CurrentConnectDevice as EEDIIDeviceInfo).HardwareVersion = (string)parser["hardwareVersion"];
                            (CurrentConnectDevice as EEDIIDeviceInfo).WorkMode = (string)parser["mode"];
                            (CurrentConnectDevice as EEDIIDeviceInfo).TrackingMode = (string)parser["trackingMode"];
                            (CurrentConnectDevice as EEDIIDeviceInfo).ModeBase = (string)parser["baseMode"];
                            (CurrentConnectDevice as EEDIIDeviceInfo).TargetIP = (string)parser["targetIP"];
                            url = string.Format(this.codecModeUrl, ip);
                            request = HttpUtil.Create(url);
                            request.Method = "GET";
                            request.Timeout = 2000;

                            LogUtil.Debug("[EEDII] Refresh Device GET {0}", url);
                            using (HttpWebResponse response2 = request.GetResponse() as HttpWebResponse)
                            {
                                string json2 = new StreamReader(response2.GetResponseStream()).ReadToEnd();
                                LogUtil.Debug("[EEDII] {0}", json2);

                                JObject parser2 = JObject.Parse(json2);
                                (CurrentConnectDevice as EEDIIDeviceInfo).CodecMode = (string)parser2["codecMode"];

                                if ("off".Equals((CurrentConnectDevice as EEDIIDeviceInfo).TrackingMode, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    (CurrentConnectDevice as EEDIIDeviceInfo).IsTracking = "OFF";
                                }
                                else
                                {
                                    url = string.Format(this.trackingOnOffUrl, ip);
                                    request = HttpUtil.Create(url);
                                    request.Method = "GET";
                                    request.Timeout = 2000;

                                    LogUtil.Debug("[EEDII] Refresh Device GET {0}", url);
                                    using (HttpWebResponse response3 = request.GetResponse() as HttpWebResponse)
                                    {
                                        string json3 = new StreamReader(response3.GetResponseStream()).ReadToEnd();
                                        LogUtil.Debug("[EEDII] {0}", json3);

                                        JObject parser3 = JObject.Parse(json3);
                                        (CurrentConnectDevice as EEDIIDeviceInfo).IsTracking = (string)parser3["trackingOnOff"];
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors are only logged; callers get no signal, and the record keeps
                            // whatever was written before the failure.
                            LogUtil.Exception(ex);
                        }
                    }
                }
                catch (WebException ex)
                {
                    LogUtil.Exception(ex);
                }
                catch (Exception ex)
                {
                    LogUtil.Exception(ex);
                }

                // The timer restarts whether or not the refresh succeeded, so the next tick
                // decides whether the link is lost.
                ConnectionCheckTimer.Start();
            }
        }
    }
}
