/*
 * Describes a service that holds a mutable device list, refreshes it asynchronously and adds a
 * device by IP address; the status enum lists the possible outcomes.
 */
using Cybevel.Hardware.Devices.General;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace XNDashboard.Services
{
    enum EAddDeviceManuallyStatus
    {
        Success,
        Failure,
        DeviceAlreadyExists
    }

    interface IHardwareManagerService
    {
        List<IDevice> Devices { get; }

        Task RefreshAsync();

        Task<AddDeviceManuallyResult> AddDeviceManuallyAsync(string ipAddress);
    }
}
