/*
 * Carries the device that has just connected, fixed by the constructor.
 */
using Cybevel.Hardware.Devices.General;

namespace XNDashboard.Messages
{
    class DeviceConnectedMessage
    {
        public DeviceConnectedMessage(IDevice device)
        {
            Device = device;
        }

        public IDevice Device { get; private set; }
    }
}
