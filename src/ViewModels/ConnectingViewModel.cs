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

        public void ConnectDevice(string ip)
        {
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                ConnectDeviceManager.Instance.ConnectDeviceByIp(ip);
            }, new CancellationTokenSource().Token);
        }
    }
}
