/*
 * Carries the device that has just become the selected one.
 */
using Cybevel.Hardware.Devices.General;

namespace XNDashboard.Messages
{
    class SelectedDeviceChangedMessage
    {
        public SelectedDeviceChangedMessage(IDevice device)
        {
            Device = device;
        }

        public IDevice Device { get; private set; }
    }
}
