/*
 * Brings up the devices listed in the station settings at startup. It refreshes the hardware list,
 * retrying once if nothing was found, and then initializes each listed device by serial number. A
 * device that is not found or fails to initialize is removed from the station settings.
 */
using System.Linq;
using System.Threading.Tasks;
using XNDashboard.Settings.Application;

namespace XNDashboard.Services
{
    internal class StartupService
    {
        private StationSettings stationSettings;
        private IHardwareManagerService hardwareManagerService;


        public StartupService(StationSettings stationSettings, IHardwareManagerService hardwareManagerService)
        {
            this.stationSettings = stationSettings;
            this.hardwareManagerService = hardwareManagerService;
        }

        public async Task StartupAsync()
        {
            // A copy taken before the loop, so the serials walked stay fixed even if
            // RemoveDeviceFromStation changes the settings during it.
            var devicesToInitialize = stationSettings.StationDevices.ToList();

            await hardwareManagerService.RefreshAsync();

            // A single retry: if the second refresh also finds nothing, every listed serial is
            // removed below.
            if (hardwareManagerService.Devices.Count == 0)
            {
                await hardwareManagerService.RefreshAsync();
            }

            foreach (var serialNumber in devicesToInitialize)
            {
                // Matched by serial number only, so the first listed device with that serial is
                // used whatever its address.
                var device = hardwareManagerService.Devices.FirstOrDefault(d => d.SerialNumber == serialNumber);

                if (device != null)
                {
                    try
                    {
                        await device.InitializeAsync();
                    }
                    catch (System.Exception)
                    {
                        stationSettings.RemoveDeviceFromStation(serialNumber);
                    }
                }
                else
                {
                    stationSettings.RemoveDeviceFromStation(serialNumber);
                }
            }
        }
    }
}
