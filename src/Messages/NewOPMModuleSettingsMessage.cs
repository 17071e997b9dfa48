/*
 * Carries a new set of measurement settings for an IOPMModule: wavelength, reading mode,
 * resolution and averaging time, each set once by the constructor.
 */
using Cybevel.Hardware.Devices.Modular.Modules.Power;
using Cybevel.Hardware.Devices.Power;

namespace XNDashboard.Messages
{
    class NewOPMModuleSettingsMessage
    {
        /// <summary>
        /// Averaging time comes last here although it precedes reading mode and resolution among
        /// the properties, so pass arguments in this order.
        /// </summary>
        public NewOPMModuleSettingsMessage(IOPMModule opmModule, int wavelength, EReadingMode readingMode,
            EResolution resolution, double averagingTime)
        {
            Module = opmModule;
            Wavelength = wavelength;
            ReadingMode = readingMode;
            Resolution = resolution;
            AveragingTime = averagingTime;
        }

        public IOPMModule Module { get; private set; }
        public int Wavelength { get; private set; }
        public double AveragingTime { get; private set; }
        public EReadingMode ReadingMode { get; private set; }
        public EResolution Resolution { get; private set; }
    }
}
