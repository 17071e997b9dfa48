/*
 * Display wrappers that pair reading-mode and resolution enum values with the text shown for them.
 * Each wrapper sets its text once in its constructor through a switch.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Cybevel.Core.Presentation;
using Cybevel.Core.ViewModel;
using Cybevel.Hardware.Devices.General;
using Cybevel.Hardware.Devices.Modular;
using Cybevel.Hardware.Devices.Power;
using Cybevel.Hardware.Devices.Switching;
using System.Net.NetworkInformation;
using XNDashboard.Hardware.Legacy;
using XNDashboard.Messages;
using Cybevel.Hardware.Devices.Attenuation;
using Cybevel.Hardware.Devices.ReturnLoss;
using RelayCommand = CommunityToolkit.Mvvm.Input.RelayCommand;
using System.Windows.Controls;

namespace XNDashboard.ViewModels
{
    /// <summary>
    /// Pairs a reading mode with its column caption.
    /// </summary>
    internal class ReadingModeViewModel
    {
        public ReadingModeViewModel(EReadingMode readingMode)
        {
            ReadingMode = readingMode;

            // Any value not listed leaves Text null.
            switch (ReadingMode)
            {
                case EReadingMode.dBm:
                    // dBm and Watt are both captioned as power and differ only in the unit; dB is
                    // captioned as IL.
                    Text = "Power (dBm)";
                    break;
                case EReadingMode.Watt:
                    Text = "Power (W)";
                    break;
                case EReadingMode.dB:
                    Text = "IL (dB)";
                    break;
            }
        }

        public EReadingMode ReadingMode { get; private set; }
        public string Text { get; private set; }
    }

    /// <summary>
    /// Pairs a resolution with the step it displays: Digits2 shows 0.1 and Digits4 shows 0.001.
    /// </summary>
    internal class ResolutionViewModel
    {
        public ResolutionViewModel(EResolution resolution)
        {
            Resolution = resolution;

            // Each step is ten to the power of one minus the digit count, so Digits3 gives 10^-2,
            // shown as 0.01. Any value not listed leaves Text null.
            switch (Resolution)
            {
                case EResolution.Digits2:
                    Text = "0.1";
                    break;
                case EResolution.Digits3:
                    Text = "0.01";
                    break;
                case EResolution.Digits4:
                    Text = "0.001";
                    break;
            }
        }

        public EResolution Resolution { get; private set; }
        public string Text { get; private set; }
    }
}
