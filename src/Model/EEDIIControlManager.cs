/*
 * Talks to one tracking camera over its HTTPS REST endpoints. It reads the sysInfo JSON into a
 * device-info object, probes whether the device answers with retries, and posts small JSON bodies
 * to send a camera action, change the codec mode and switch tracking. A single lazily created
 * instance holds only the four URL templates, and each call fills one with the address it is
 * given. Every method catches and logs its own exceptions and reports failure as null or false
 * instead of throwing, so callers must check the result. Calls are independent and need no order.
 */
using System;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Text;
using System.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using ConfigApp.Utils;

namespace ConfigApp.Model
{
    public sealed class EEDIIControlManager
    {
        private static EEDIIControlManager instance = null;

        private string sysinfoUrl = "https://{0}/rest/sysInfo";
        private string codecModeUrl = "https://{0}/rest/codecMode";
        private string trackingOnOffUrl = "https://{0}/rest/trackingOnOff";
        private string cameraControlUrl = "https://{0}/rest/cameraControl";

        private EEDIIControlManager()
        {
        }

        /// <summary>
        /// Creates the instance on first access and returns that same object afterwards. The
        /// private constructor leaves this as the only way to get one.
        /// </summary>
        public static EEDIIControlManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new EEDIIControlManager();
                }
                return instance;
            }
        }

        /// <summary>
        /// Returns null when the request fails, times out after 5 seconds, or the body is not JSON.
        /// A JSON object that lacks serialNumber or deviceName still yields an info whose missing
        /// fields are null.
        /// </summary>
        public EEDIIDeviceInfo GetDeviceInfo(string ip)
        {
            EEDIIDeviceInfo info = null;
            try
            {
                string url = string.Format(sysinfoUrl, ip);
                HttpWebRequest request = HttpUtil.Create(url);
                request.Method = "GET";
                request.Timeout = 5000;
                LogUtil.Debug("[EEDII] GET {0}", url);

                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    // A parse failure here leaves info null. A failure while reading a field,
                    // after info is created, returns it partly filled.
                    try
                    {
                        StreamReader reader = new StreamReader(response.GetResponseStream());
                        string content = reader.ReadToEnd();
                        LogUtil.Debug("[EEDIIDeviceInfo] {0}", content);

                        JObject json = JObject.Parse(content);

                        info = new EEDIIDeviceInfo();
                        info.Type = DEVICE_TYPE.EEDII;
                        info.IP = ip;
                        info.SN = (string)json["serialNumber"];
                        info.DeviceName = (string) json["deviceName"];
                    }
                    catch (Exception ex)
                    {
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
            return info;
        }

        /// <summary>
        /// Makes up to five GETs of sysInfo with 5-second timeouts. Only a timeout leads to another
        /// try. A connect failure or closed connection returns false at once. Any other web error,
        /// such as an HTTP error status, or any other exception counts as alive. Five timeouts in a
        /// row return false after about 25 seconds.
        /// </summary>
        public bool IsAlive(string ip)
        {
            bool ret = true;
            string url = string.Format(sysinfoUrl, ip);
            // i is declared outside the loop so its final value shows whether the loop ran out or
            // stopped at a break.
            int i = 0;
            for (i = 0; i < 5; i ++ ) {
                try
                {
                    HttpWebRequest request = HttpUtil.Create(url);
                    request.Method = "GET";
                    request.Timeout = 5000;
                    LogUtil.Debug("[EEDII KeepAlive[{0}]] GET {1}", i, url);

                    using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                    {
                        LogUtil.Debug("[EEDII KeepAlive[{0}]] Success to receive response.", i);

                        // Breaking here leaves i below 5, so ret stays true.
                        break;
                    }
                }
                catch (WebException ex)
                {
                    LogUtil.Exception(ex);
                    if (ex.Status == WebExceptionStatus.Timeout)
                    {
                        LogUtil.Debug("[EEDII KeepAlive[{0}]] Time out to get receive response. try again", i);
                        continue;
                    }
                    // On .NET a refused or unreachable connection arrives as UnknownError with a
                    // ConnectionError inside, where .NET Framework gave ConnectFailure.
                    else if (ex.Status == WebExceptionStatus.ConnectFailure || ex.Status == WebExceptionStatus.ConnectionClosed
                        || (ex.InnerException as HttpRequestException)?.HttpRequestError == HttpRequestError.ConnectionError) {
                        LogUtil.Debug("[EEDII KeepAlive[{0}]] connection issue happened", i);
                        ret = false;
                        break;
                    }
                    else {
                        LogUtil.Debug("[EEDII KeepAlive[{0}]] get web exception but not connection issue, mark as keep alive success.", i);
                        break;
                    }
                        
                }
                catch (Exception ex)
                {
                    LogUtil.Exception(ex);
                    LogUtil.Debug("[EEDII KeepAlive[{0}]] get exception but not connection issue, mark as keep alive success.", i);
                    break;
                }
            }

            // i reaches 5 only when every attempt ended in a timeout and continued.
            if (i == 5) {
                // mark as failed.
                ret = false; 
            }
            return ret;
        }

        /// <summary>
        /// Posts the action and status, both lowercased, with a 2-second timeout. It returns true
        /// only when the device sends a success response; an HTTP error status arrives as a
        /// WebException and gives false. A null action or status throws on ToLower, which is
        /// caught, and false is returned.
        /// </summary>
        public bool CameraControl(string ip, string action, string status)
        {
            bool ret = false;
            try
            {
                string url = string.Format(cameraControlUrl, ip);
                HttpWebRequest request = HttpUtil.Create(url);

                // Set Method as POST
                request.Method = "POST";
                request.Timeout = 2000;
                LogUtil.Debug("[EEDII] POST {0}", url);

                // Doubled braces are literal braces in string.Format, so "Zoom" and "Start" give
                // {"action": "zoom", "status": "start"}. The values are inserted as they are, with
                // no JSON escaping.
                string body = string.Format("{{\"action\": \"{0}\", \"status\": \"{1}\"}}",action.ToLower(), status.ToLower());
                LogUtil.Debug("[EEDII] body {0}", body);

                // The character count matches the byte count because the writer encodes ASCII, one
                // byte per character. ContentLength must be set before the request stream is
                // opened.
                request.ContentLength = body.Length;
                StreamWriter writer = new StreamWriter(request.GetRequestStream(), Encoding.ASCII);
                writer.Write(body);
                // Closing the writer flushes the body and closes the request stream, which has to
                // happen before GetResponse.
                writer.Close();

                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    ret = true;
                    LogUtil.Debug("[EEDII] REST response {2} for action [{0}], status [{1}]", action, status, response.StatusDescription);
                }
            }
            catch (WebException ex)
            {
                LogUtil.Exception(ex);
                // Response is null for timeouts and connect failures. It is set only when the
                // server answered with an error status, whose code is then logged.
                if (ex.Response != null) {
                    HttpWebResponse res = (HttpWebResponse)ex.Response;
                    LogUtil.Error("[EEDII] CameraControl Error, status_code: [{0}]", (int)res.StatusCode);
                    res.Close();
                }

            }
            catch (Exception ex)
            {
                LogUtil.Exception(ex);
            }
            return ret;
        }

        /// <summary>
        /// Uses the same POST pattern as CameraControl. The mode is sent exactly as passed, with no
        /// case change, as {"codecMode": "..."}.
        /// </summary>
        public bool ChangeCodecMode(string ip, string mode) {
            bool ret = false;
            try
            {
                string url = string.Format(codecModeUrl, ip);
                HttpWebRequest request = HttpUtil.Create(url);

                // Set Method as POST
                request.Method = "POST";
                request.Timeout = 2000;
                LogUtil.Debug("[EEDII] POST {0}", url);

                string body = string.Format("{{\"codecMode\": \"{0}\"}}", mode);
                LogUtil.Debug("[EEDII] body {0}", body);

                // ContentLength follows the same ASCII one-byte-per-character rule as in
                // CameraControl.
                request.ContentLength = body.Length;
                StreamWriter writer = new StreamWriter(request.GetRequestStream(), Encoding.ASCII);
                writer.Write(body);
                writer.Close();

                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    ret = true;
                    LogUtil.Debug("[EEDII] REST response {1} for change mode to [{0}]", mode, response.StatusDescription);
                }
            }
            catch (WebException ex)
            {
                LogUtil.Exception(ex);
                if (ex.Response != null)
                {
                    HttpWebResponse res = (HttpWebResponse)ex.Response;
                    LogUtil.Error("[EEDII] ChangeCodecMode Error, status_code: [{0}]", (int)res.StatusCode);
                    res.Close();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Exception(ex);
            }
            return ret;
        }

        /// <summary>
        /// Uses the same POST pattern, but upper-cases the value, so "on" is sent as
        /// {"trackingOnOff": "ON"}. A null OnOff throws on ToUpper, which is caught, and false is
        /// returned.
        /// </summary>
        public bool ChangeIsTrackingOnOff(string ip, string OnOff) {
            bool ret = false;
            try
            {
                string url = string.Format(trackingOnOffUrl, ip);
                HttpWebRequest request = HttpUtil.Create(url);

                // Set Method as POST
                request.Method = "POST";
                request.Timeout = 2000;
                LogUtil.Debug("[EEDII] POST {0}", url);

                string body = string.Format("{{\"trackingOnOff\": \"{0}\"}}", OnOff.ToUpper());
                LogUtil.Debug("[EEDII] body {0}", body);

                request.ContentLength = body.Length;
                StreamWriter writer = new StreamWriter(request.GetRequestStream(), Encoding.ASCII);
                writer.Write(body);
                writer.Close();

                // Reaching this point means the device accepted the request. A rejection would
                // have thrown a WebException before ret became true.
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    ret = true;
                    LogUtil.Debug("[EEDII] REST response {1} for change tracking to [{0}]", OnOff, response.StatusDescription);
                }
            }
            catch (WebException ex)
            {
                LogUtil.Exception(ex);
                if (ex.Response != null)
                {
                    HttpWebResponse res = (HttpWebResponse)ex.Response;
                    LogUtil.Error("[EEDII] ChangeIsTrackingOnOff Error, status_code: [{0}]", (int)res.StatusCode);
                    res.Close();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Exception(ex);
            }
            return ret;
        }
    }
}
