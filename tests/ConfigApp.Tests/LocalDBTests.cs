/*
 * Checks connection history ordering and its change event, typed-address suggestions, and a config
 * value surviving table initialization, all through the shared DBManager singleton and its test
 * database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConfigApp.Model;
using ConfigApp.ViewModels;
using Xunit;

namespace ConfigApp.Tests
{
    public class LocalDBTests
    {
        [Fact]
        public void RecentDevicesAreTheFiveNewestConnectionsNewestFirst()
        {
            List<ConnectionHistoryInfo> changed = null;
            // Keeps only the list from the latest event for the final comparison.
            EventHandler<ConnectionHistoryDBChangedArgs> handler = (sender, e) => changed = e.HistoryInfo;
            DBManager.Instance.ConnectionHistoryDBChanged += handler;
            try
            {
                // Row i is stamped now + i, so camera 6 is the newest of the first six.
                long now = DateTime.Now.Ticks;
                for (int i = 1; i <= 6; i++)
                {
                    DBManager.Instance.UpdateEEDConnectionInfo("Camera " + i, "10.1.0." + i, "SN" + i, now + i);
                }
                // The same address again moves its row to the top instead of adding one.
                DBManager.Instance.UpdateEEDConnectionInfo("Camera 3 renamed", "10.1.0.3", "SN3", now + 7);

                List<ConnectionHistoryInfo> recent = DBManager.Instance.GetConnectionHistoryInfo();
                // Stamps 1-6 plus 7 for .3 rank .3, .6, .5, .4, .2; .1 falls past the five-row
                // limit.
                Assert.Equal(new[] { "10.1.0.3", "10.1.0.6", "10.1.0.5", "10.1.0.4", "10.1.0.2" }, recent.Select(x => x.DeviceIp));
                Assert.Equal("Camera 3 renamed", recent[0].DeviceName);
                Assert.Equal(DEVICE_TYPE.EEDII, recent[0].DeviceType);
                Assert.Equal(recent.Select(x => x.DeviceIp), changed.Select(x => x.DeviceIp));
            }
            finally
            {
                // Detached so the singleton keeps no handler from this test.
                DBManager.Instance.ConnectionHistoryDBChanged -= handler;
            }
        }

        [Fact]
        public void TypedAddressSuggestionsMatchWithoutCaseAndNotForBlankInput()
        {
            AddOtherDeviceViewModel vm = new AddOtherDeviceViewModel();
            long now = DateTime.Now.Ticks;
            DBManager.Instance.UpdateSearchedInfo("Room-Camera.example", now);
            DBManager.Instance.UpdateSearchedInfo("10.2.0.7", now + 1);

            // Padding and case are ignored, the stored casing is returned, and the numeric entry
            // does not match.
            vm.CheckMatchedInfo(" room-CAMERA ");
            Assert.Equal(new[] { "Room-Camera.example" }, vm.MatchedStringList);

            // Whitespace-only input must yield no suggestions.
            vm.CheckMatchedInfo("   ");
            Assert.Empty(vm.MatchedStringList);
        }

        [Fact]
        public void SwitchCameraDialogSettingIsKeptAcrossInitialize()
        {
            // Relies on the fresh database file chosen in TestSetup.
            Assert.Equal("true", DBManager.Instance.GetConfigValueByKey("ShowAlterationDeviceDialog", string.Empty));

            DBManager.Instance.UpdateConfig("ShowAlterationDeviceDialog", "false");
            // A second Initialize must not reset the stored value to its default.
            new SQLiteConfigTable().Initialize();

            Assert.Equal("false", DBManager.Instance.GetConfigValueByKey("ShowAlterationDeviceDialog", string.Empty));
        }
    }
}
