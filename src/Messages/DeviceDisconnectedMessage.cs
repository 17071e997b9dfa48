/*
 * Carries the device that has just disconnected, fixed by the constructor.
 */
using Cybevel.Hardware.Devices.General;

namespace XNDashboard.Messages
{
    class DeviceDisconnectedMessage
    {
        public DeviceDisconnectedMessage(IDevice device)
        {
            Device = device;
        }

        public IDevice Device { get; private set; }
    }
}
