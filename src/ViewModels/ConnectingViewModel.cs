/*
 * Starts a connection to a device by IP address on a thread-pool task. When the connection
 * succeeds and the current device is an EEDII device, it stores that device's name, IP, serial
 * number and the current time in ticks through DBManager.
 */
using System;
using ConfigApp.Model;
using System.Threading;
using System.Threading.Tasks;

namespace ConfigApp.ViewModels
{
    public class ConnectingViewModel : ViewModelBase
    {
        private string m_message = String.Empty;
        public string Message
        {
            get {
                return m_message;
            }
            set {
                if (m_message != value)
                {
                    m_message = value;
                    OnPropertyChanged("Message");
                }
            }
        }

        public ConnectingViewModel() : base()
        {

        }

        /// <summary>
        /// Returns before the connection attempt finishes. A caller learns the outcome only through
        /// ConnectDeviceManager or DBManager state, not from this method.
        /// </summary>
        public void ConnectDevice(string ip)
        {
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                if (ConnectDeviceManager.Instance.ConnectDeviceByIp(ip) && ConnectDeviceManager.Instance.CurrentConnectDevice is EEDIIDeviceInfo device)
                {
                    DBManager.Instance.UpdateEEDConnectionInfo(device.DeviceName, device.IP, device.SN, DateTime.Now.Ticks);
                }
            }, new CancellationTokenSource().Token);
        }
    }
}
