/*
 * A plain data holder for one device's identity, network and mode fields, all kept as strings. It
 * derives from ConnectDeviceBase. Its constructor starts every field as an empty string, so a
 * newly made instance never returns null for any of them.
 */
namespace ConfigApp.Model
{
    public class EEDIIDeviceInfo : ConnectDeviceBase
    {
        public string DeviceName
        {
            get; set;
        }

        public string SN
        {
            get; set;
        }

        public string IP
        {
            get; set;
        }

        public string SoftwareVersion
        {
            get; set;
        }

        public string HardwareVersion
        {
            get; set;
        }

        public string HostName
        {
            get;set;
        }

        public string WorkMode
        {
            get; set;
        }

        public string CodecMode
        {
            get;set;
        }

        public string TrackingMode
        {
            get; set;
        }

        /// <summary>
        /// Tracking state is held as text, not as a bool, so callers compare strings rather than
        /// test a flag.
        /// </summary>
        public string IsTracking
        {
            get;set;
        }

        public string ModeBase
        {
            get;set;
        }

        public string TargetIP
        {
            get;set;
        }

        /// <summary>
        /// Sets all twelve string properties to string.Empty, so a field the caller never assigns
        /// still reads as empty rather than null.
        /// </summary>
        public EEDIIDeviceInfo()
        {
            this.DeviceName = string.Empty;
            this.SN = string.Empty;
            this.IP = string.Empty;
            this.SoftwareVersion = string.Empty;
            this.HardwareVersion = string.Empty;
            this.HostName = string.Empty;
            this.WorkMode = string.Empty;
            this.CodecMode = string.Empty;
            this.TrackingMode = string.Empty;
            this.IsTracking = string.Empty;
            this.ModeBase = string.Empty;
            this.TargetIP = string.Empty;
        }
    }
}
