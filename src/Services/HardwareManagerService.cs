/*
 * Keeps the list of known devices current by combining three sources: a ping of devices already
 * initialized, detection over Ethernet and USB, and a legacy detection pass. RefreshAsync runs all
 * three at once and drops every listed device that did not answer a ping. It then adds each
 * detected device whose serial number and address pair is not yet listed. Manual adds by IP
 * address go into the same list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Cybevel.Hardware.Devices.General;
using Cybevel.Hardware.Services;

namespace XNDashboard.Services
{
    internal class HardwareManagerService : IHardwareManagerService
    {
        private IHardwareDetectionService hardwareDetectionService;
        private LegacyHardwareDetectionService legacyHardwareDetectionService;
        private List<IDevice> devices;


        public HardwareManagerService(IHardwareDetectionService hardwareDetectionService, LegacyHardwareDetectionService legacyHardwareDetectionService)
        {
            this.hardwareDetectionService = hardwareDetectionService;
            this.legacyHardwareDetectionService = legacyHardwareDetectionService;

            devices = new List<IDevice>();
        }

        /// <summary>
        /// Returns the list itself, not a copy, so callers see each later refresh and manual add.
        /// </summary>
        public List<IDevice> Devices => devices;

        public async Task RefreshAsync()
        {
            var pingInitializedDevicesTask = Task.Run(async () =>
            {
                var connectedDevices = new List<IDevice>();

                // Devices that are not initialized are never pinged, so they drop out at every
                // refresh and return only when detection finds them again, as the newly detected
                // instance.
                foreach (var device in devices)
                {
                    // A ping that throws counts the same as one that answers false: the device is
                    // treated as disconnected.
                    try
                    {
                        if (device.IsInitialized)
                        {
                            if (await device.PingAsync())
                            {
                                connectedDevices.Add(device);
                            }
                        }
                    }
                    catch { }
                }

                return connectedDevices;
            });

            var detectDevicesTask = hardwareDetectionService.DetectHardwareAsync(EConnectionTypesToDetect.EthernetAndUsb);
            var detectLegacyDevicesTask = legacyHardwareDetectionService.DetectHardwareAsync();

            // The list changes only after all three tasks finish, so the ping loop never walks it
            // while it is modified; if any task throws, the rethrow here leaves the list
            // untouched.
            await Task.WhenAll(pingInitializedDevicesTask, detectDevicesTask, detectLegacyDevicesTask);

            var stillConnectedDevices = await pingInitializedDevicesTask;

            var newDevices = (await detectDevicesTask).Concat(await detectLegacyDevicesTask);

            // Matching on serial number and address together keeps the existing instance of a
            // device that answered, with its initialized state, and makes the detected copy a
            // duplicate below. Example: listed A (initialized, answers) and B (not initialized);
            // detection finds A, B and C; after removal the list is [A], and after adding it is
            // [A, detected B, C].
            devices.RemoveAll(device => !stillConnectedDevices.Any(connectedDevice => connectedDevice.SerialNumber == device.SerialNumber && connectedDevice.Address == device.Address));

            foreach (var device in newDevices)
            {
                if (!devices.Any(alreadyExistingDevice => device.SerialNumber == alreadyExistingDevice.SerialNumber && device.Address == alreadyExistingDevice.Address))
                {
                    devices.Add(device);
                }
            }
        }

        /// <summary>
        /// Looks for an existing device at the same address first and returns it with
        /// DeviceAlreadyExists without probing the network. IPAddress.Parse throws on text that is
        /// not an IP address. A detected device is also added to Devices, so that a refresh keeps it
        /// while it is connected and a second add of its address finds it.
        /// </summary>
        public async Task<AddDeviceManuallyResult> AddDeviceManuallyAsync(string ipAddress)
        {
            var status = EAddDeviceManuallyStatus.Failure;
            IDevice device = null;

            // Unlike RefreshAsync, this matches on address alone, so a device at that address with
            // a different serial number still counts as existing.
            var existingDevice = devices.FirstOrDefault(alreadyExistingDevice => alreadyExistingDevice.Address == ipAddress);
            if (existingDevice != null)
            {
                device = existingDevice;
                status = EAddDeviceManuallyStatus.DeviceAlreadyExists;
            }
            else
            {
                (bool detected, device) = await hardwareDetectionService.TryDetectIPDeviceAsync(IPAddress.Parse(ipAddress));

                // On failure the status stays Failure and the result carries whatever device the
                // detection returned alongside false.
                if (detected)
                {
                    status = EAddDeviceManuallyStatus.Success;
                    devices.Add(device);
                }
            }

            return new AddDeviceManuallyResult(status, device);
        }
    }

    internal class AddDeviceManuallyResult
    {
        public AddDeviceManuallyResult(EAddDeviceManuallyStatus status, IDevice device)
        {
            Status = status;
            Device = device;
        }

        public EAddDeviceManuallyStatus Status { get; private set; }

        public IDevice Device { get; private set; }
    }
}
