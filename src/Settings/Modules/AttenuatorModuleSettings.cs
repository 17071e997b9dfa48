/*
 * Carries the wavelength for an attenuator module, fixed once constructed.
 */
using Cybevel.Hardware.Devices.Power;

namespace XNDashboard.Settings.Modules
{
    class AttenuatorModuleSettings : IModuleSettings
    {
        public AttenuatorModuleSettings(int wavelength)
        {
            Wavelength = wavelength;
        }

        public int Wavelength { get; private set; }
    }
}
