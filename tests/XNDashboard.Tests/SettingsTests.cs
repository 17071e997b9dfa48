/*
 * Tests that settings survive a round trip through a save service in a temporary folder, and that
 * the station's device list saves only when its contents change. The round-trip tests call
 * LoadSettings on one SettingsManager, change a value, then let a second manager over the same
 * folder load it back. The middle test counts station notifications with an observer instead of a
 * save service.
 */
using Cybevel.Core;
using Cybevel.Core.Utility;
using XNDashboard.Settings.Application;
using Xunit;

namespace XNDashboard.Tests
{
    using Settings = XNDashboard.Settings.Application.Settings;

    public class SettingsTests
    {
        /// <summary>
        /// Each Update call counts as one save of the station.
        /// </summary>
        private class SaveCounter : IObserver<StationSettings>
        {
            public int Saves;

            public void Update(StationSettings value) => Saves++;
        }

        [Fact]
        public void RememberDevicesIsReadBackByANewManagerAfterLoad()
        {
            var saveService = new SaveService(Temp.Folder());
            var settings = new Settings();
            var manager = new SettingsManager(settings, new StationSettings(), saveService);

            manager.LoadSettings();
            Assert.True(saveService.Exists("Settings"));
            Assert.True(saveService.Exists("Station"));
            Assert.False(saveService.Load<Settings>("Settings").RememberDevices);

            // No explicit save follows, so the change must be written as it happens for the second
            // manager to read it.
            settings.RememberDevices = true;

            var reloaded = new Settings();
            var secondManager = new SettingsManager(reloaded, new StationSettings(), saveService);
            secondManager.LoadSettings();
            Assert.True(reloaded.RememberDevices);
            // The managers observe through weak references.
            System.GC.KeepAlive(manager);
        }

        [Fact]
        public void StationSettingsAddsOnlyNewSerialsAndSavesOnlyOnChange()
        {
            var station = new StationSettings();
            var counter = new SaveCounter();
            station.Subscribe(counter);

            station.AddDeviceToStation("A");
            station.AddDeviceToStation("A");
            Assert.Equal(new[] { "A" }, station.StationDevices);
            Assert.Equal(1, counter.Saves);

            // "A" is already present and the second "B" is a duplicate, so the list becomes A, B,
            // C with one more notification, making 2.
            station.AddDevicesToStation(new[] { "A", "B", "B", "C" });
            Assert.Equal(new[] { "A", "B", "C" }, station.StationDevices);
            Assert.Equal(2, counter.Saves);

            // Removing a serial that is not in the list sends no notification.
            station.RemoveDeviceFromStation("unknown");
            Assert.Equal(2, counter.Saves);

            station.RemoveAllDevicesFromStation();
            Assert.Empty(station.StationDevices);
            Assert.Equal(3, counter.Saves);
        }

        [Fact]
        public void StationDevicesAreSavedOnChangeAndReloaded()
        {
            var saveService = new SaveService(Temp.Folder());
            var station = new StationSettings();
            var manager = new SettingsManager(new Settings(), station, saveService);
            manager.LoadSettings();

            station.AddDeviceToStation("12345678");
            // Keeps the manager alive until after the change, so its observation can still save
            // it.
            System.GC.KeepAlive(manager);

            var reloaded = new StationSettings();
            new SettingsManager(new Settings(), reloaded, saveService).LoadSettings();
            Assert.Equal(new[] { "12345678" }, reloaded.StationDevices);
        }
    }
}
