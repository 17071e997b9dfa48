/*
 * Keeps the two settings objects and the save service in step. It weak-subscribes to both objects.
 * LoadSettings either writes first-time values or copies the stored values into the live objects.
 * Each change notification then rewrites the whole object under its tag.
 */
using Cybevel.Core;
using Cybevel.Core.Utility;

namespace XNDashboard.Settings.Application
{
    class SettingsManager : IObserver<Settings>, IObserver<StationSettings>
    {
        private const string SETTINGS_TAG = "Settings";
        private const string STATION_SETTINGS_TAG = "Station";

        private Settings settings;
        private StationSettings stationSettings;
        private ISaveService saveService;

        public SettingsManager(Settings settings, StationSettings stationSettings, ISaveService saveService)
        {
            this.settings = settings;
            this.stationSettings = stationSettings;

            this.settings.WeakSubscribe(this);
            this.stationSettings.WeakSubscribe(this);

            this.saveService = saveService;
        }

        public void LoadSettings()
        {
            if (!saveService.Exists(SETTINGS_TAG))
            {
                //We save the current value of the settings under the SETTINGS_TAG
                saveService.Save(settings, SETTINGS_TAG);
            }
            else
            {
                //We load whatever is on disk to update our reference
                Settings savedSettings = saveService.Load<Settings>(SETTINGS_TAG);
                // Going through the setter notifies observers, including this manager, so the
                // loaded value is saved straight back under the same tag.
                settings.RememberDevices = savedSettings.RememberDevices;
            }

            if (!saveService.Exists(STATION_SETTINGS_TAG))
            {
                saveService.Save(stationSettings, STATION_SETTINGS_TAG);
            }
            else
            {
                StationSettings savedStationSettings = saveService.Load<StationSettings>(STATION_SETTINGS_TAG);
                // Unlike RememberDevices, this setter only copies the list and does not notify, so
                // no save follows the load.
                stationSettings.StationDevices = savedStationSettings.StationDevices;
            }
        }

        /// <summary>
        /// The argument is ignored; the instance held since construction is what gets saved.
        /// </summary>
        public void Update(Settings value)
        {
            saveService.Save(settings, SETTINGS_TAG);
        }

        public void Update(StationSettings value)
        {
            saveService.Save(stationSettings, STATION_SETTINGS_TAG);
        }
    }
}
