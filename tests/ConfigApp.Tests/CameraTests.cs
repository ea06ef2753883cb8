using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CameraStandIn;
using ConfigApp.Model;
using ConfigApp.ViewModels;
using Xunit;

namespace ConfigApp.Tests
{
    // The camera stand-in runs on 127.0.0.1, port 443, inside the test run's network namespace.
    public class CameraTests : IDisposable
    {
        private const string CameraIp = "127.0.0.1";
        /// <summary>
        /// The name, serial number and defaults of this camera are the values the assertions below
        /// expect back.
        /// </summary>
        private Camera m_camera = new Camera(443, "Meeting Room", "SN-TEST-1", "speaker");
        /// <summary>
        /// Lets Dispose skip Stop when a test has already stopped the camera.
        /// </summary>
        private bool m_isCameraRunning;

        public CameraTests()
        {
            m_camera.Start();
            m_isCameraRunning = true;
        }

        public void Dispose()
        {
            StopCamera();
        }

        private void StopCamera()
        {
            if (m_isCameraRunning)
            {
                m_camera.Stop();
                m_isCameraRunning = false;
            }
        }

        /// <summary>
        /// Connects synchronously, then fills a new view model from the device that is now current;
        /// the camera must be running.
        /// </summary>
        private StatusAndConfigEEDIIViewModel ConnectAndShowStatus()
        {
            Assert.True(ConnectDeviceManager.Instance.ConnectDeviceByIp(CameraIp));
            StatusAndConfigEEDIIViewModel vm = new StatusAndConfigEEDIIViewModel();
            vm.setCurrentDeviceStatus();
            return vm;
        }

        [Fact]
        public void ConnectReadsTheCameraAndRecordsItInRecentDevices()
        {
            // The TaskCompletionSources turn events into tasks the test can wait on; TrySetResult
            // ignores a repeated event instead of throwing.
            TaskCompletionSource<bool> success = new TaskCompletionSource<bool>();
            TaskCompletionSource<List<ConnectionHistoryInfo>> history = new TaskCompletionSource<List<ConnectionHistoryInfo>>();
            EventHandler<EventArgs> onSuccess = (sender, e) => success.TrySetResult(true);
            EventHandler<ConnectionHistoryDBChangedArgs> onHistory = (sender, e) => history.TrySetResult(e.HistoryInfo);
            ConnectDeviceManager.Instance.ConnectSuccess += onSuccess;
            DBManager.Instance.ConnectionHistoryDBChanged += onHistory;
            try
            {
                // The test relies on the events rather than on this call, and waits up to 10 s for
                // each of them.
                new ConnectingViewModel().ConnectDevice(CameraIp);

                Assert.True(success.Task.Wait(10000));
                Assert.True(history.Task.Wait(10000));
                EEDIIDeviceInfo device = Assert.IsType<EEDIIDeviceInfo>(ConnectDeviceManager.Instance.CurrentConnectDevice);
                Assert.Equal(new[] { "Meeting Room", "SN-TEST-1", CameraIp, "1.0.0", "1", "Automatic", "ON" },
                    new[] { device.DeviceName, device.SN, device.IP, device.SoftwareVersion, device.HardwareVersion, device.CodecMode, device.IsTracking });
                // The first history entry is expected to be this camera.
                Assert.Equal(CameraIp, history.Task.Result[0].DeviceIp);
                Assert.Equal("Meeting Room", history.Task.Result[0].DeviceName);
            }
            finally
            {
                ConnectDeviceManager.Instance.ConnectSuccess -= onSuccess;
                DBManager.Instance.ConnectionHistoryDBChanged -= onHistory;
            }
        }

        [Fact]
        public void ConnectHandlesOtherModelsTrackingOffAndNoAnswer()
        {
            string model = m_camera.DeviceModel;
            m_camera.DeviceModel = "Other Camera";
            Assert.True(ConnectDeviceManager.Instance.ConnectDeviceByIp(CameraIp));
            // For a model other than the expected one, the connect call still returns true but no
            // device becomes current.
            Assert.Null(ConnectDeviceManager.Instance.CurrentConnectDevice);

            // The camera's trackingOnOff stays "ON": "OFF" shows that it was not read.
            m_camera.DeviceModel = model;
            m_camera.TrackingMode = "off";
            Assert.True(ConnectDeviceManager.Instance.ConnectDeviceByIp(CameraIp));
            Assert.Equal("OFF", (ConnectDeviceManager.Instance.CurrentConnectDevice as EEDIIDeviceInfo).IsTracking);

            StopCamera();
            bool failed = false;
            EventHandler<EventArgs> onFail = (sender, e) => failed = true;
            ConnectDeviceManager.Instance.ConnectFail += onFail;
            try
            {
                // The test expects false and expects ConnectFail to have been raised before
                // ConnectDeviceByIp returns, since failed is checked right after.
                Assert.False(ConnectDeviceManager.Instance.ConnectDeviceByIp(CameraIp));
                Assert.True(failed);
            }
            finally
            {
                ConnectDeviceManager.Instance.ConnectFail -= onFail;
            }
        }

        [Fact]
        public void CodecModeIsSentAndReadBack()
        {
            StatusAndConfigEEDIIViewModel vm = ConnectAndShowStatus();
            Assert.Equal(0, vm.CodecModeIndex);

            Assert.True(vm.ChangeCodecMode("Connect Your Own Device"));
            Assert.Equal("Connect Your Own Device", m_camera.CodecMode);

            // setCurrentDeviceStatus only copies CurrentConnectDevice, so RefreshDevice has to
            // read the camera again first. Index 2 is "Connect Your Own Device".
            ConnectDeviceManager.Instance.RefreshDevice();
            vm.setCurrentDeviceStatus();
            Assert.Equal(2, vm.CodecModeIndex);
        }

        [Fact]
        public void TrackingIsSentAndReadBack()
        {
            StatusAndConfigEEDIIViewModel vm = ConnectAndShowStatus();
            Assert.True(vm.IsTrackingOn);

            Assert.True(vm.ChangeIsTrackingOnOff(false));
            // The view model passes "off", yet the camera is expected to hold "OFF".
            Assert.Equal("OFF", m_camera.TrackingOnOff);

            ConnectDeviceManager.Instance.RefreshDevice();
            vm.setCurrentDeviceStatus();
            Assert.False(vm.IsTrackingOn);
        }

        [Fact]
        public void CameraControlReachesTheCameraInLowercase()
        {
            StatusAndConfigEEDIIViewModel vm = ConnectAndShowStatus();

            Assert.True(vm.CameraControl("Left", "Start"));
            // Mixed-case input is expected to reach the camera in lowercase.
            Assert.Equal(("left", "start"), (m_camera.LastAction, m_camera.LastStatus));

            // A null action is expected to give false.
            Assert.False(vm.CameraControl(null, "stop"));
        }

        [Fact]
        public void LostLinkIsReportedAtTheNextCheck()
        {
            TaskCompletionSource<ConnectAbortEventArgs> abort = new TaskCompletionSource<ConnectAbortEventArgs>();
            EventHandler<ConnectAbortEventArgs> onAbort = (sender, e) => abort.TrySetResult(e);
            // Started before the connect because the abort window below is measured from the
            // connect.
            Stopwatch sinceConnect = Stopwatch.StartNew();
            Assert.True(ConnectDeviceManager.Instance.ConnectDeviceByIp(CameraIp));
            ConnectDeviceManager.Instance.ConnectAbort += onAbort;
            try
            {
                Assert.True(EEDIIControlManager.Instance.IsAlive(CameraIp));

                StopCamera();
                Stopwatch check = Stopwatch.StartNew();
                Assert.False(EEDIIControlManager.Instance.IsAlive(CameraIp));
                // Once the camera is gone, the liveness check must answer false within 2 s.
                Assert.True(check.Elapsed < TimeSpan.FromSeconds(2));

                Assert.True(abort.Task.Wait(30000));
                // The abort is expected 21 to 30 s after the connect, not as soon as the camera
                // stops.
                Assert.InRange(sinceConnect.Elapsed.TotalSeconds, 21, 30);
                // The abort names the camera by its IP and its device type.
                Assert.Equal(CameraIp, abort.Task.Result.Id);
                Assert.Equal(DEVICE_TYPE.EEDII, abort.Task.Result.Type);
            }
            finally
            {
                ConnectDeviceManager.Instance.ConnectAbort -= onAbort;
            }
        }

        [Fact]
        public void BonjourBrowsingFindsTheCamera()
        {
            TaskCompletionSource<BonjourDetectedEEDIIInfo> detected = new TaskCompletionSource<BonjourDetectedEEDIIInfo>();
            EventHandler<BonjourDetectedEEDIIArgs> onDetected = (sender, e) =>
            {
                BonjourDetectedEEDIIInfo device = e.Devices.FirstOrDefault(x => x.IP == CameraIp);
                if (device != null)
                {
                    detected.TrySetResult(device);
                }
            };
            BonjourDetectManager.Instance.BonjourEEDIIDetected += onDetected;
            try
            {
                BonjourDetectManager.Instance.Initialize();

                Assert.True(detected.Task.Wait(30000));
                Assert.Equal("Meeting Room", detected.Task.Result.DeviceName);
                Assert.Equal("SN-TEST-1", detected.Task.Result.SN);
            }
            finally
            {
                BonjourDetectManager.Instance.BonjourEEDIIDetected -= onDetected;
            }
        }

        [Fact]
        public void GetDeviceInfoReadsNameAndSerialNumberOrNothing()
        {
            EEDIIDeviceInfo info = EEDIIControlManager.Instance.GetDeviceInfo(CameraIp);
            Assert.Equal("Meeting Room", info.DeviceName);
            Assert.Equal("SN-TEST-1", info.SN);

            StopCamera();
            // With the camera stopped, GetDeviceInfo is expected to give null rather than throw.
            Assert.Null(EEDIIControlManager.Instance.GetDeviceInfo(CameraIp));
        }
    }
}
