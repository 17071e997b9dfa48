/*
 * Bundles the wavelength, reading mode, resolution and averaging time for an OPM module; all four
 * are set by the constructor and cannot be changed from outside afterwards.
 */
using Cybevel.Hardware.Devices.Power;

namespace XNDashboard.Settings.Modules
{
    class OPMModuleSettings : IModuleSettings
    {
        public OPMModuleSettings(int wavelength, EReadingMode readingMode, EResolution resolution, double averagingTime)
        {
            Wavelength = wavelength;
            ReadingMode = readingMode;
            Resolution = resolution;
            AveragingTime = averagingTime;
        }
        public int Wavelength { get; private set; }
        public double AveragingTime { get; private set; }
        public EReadingMode ReadingMode { get; private set; }
        public EResolution Resolution { get; private set; }
    }
}
