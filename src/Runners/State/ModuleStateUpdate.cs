/*
 * Snapshot classes, one per module kind, that ModuleControllerRunner fills from hardware reads and
 * reports as IModuleStateUpdate. Values are set once through constructors with private setters;
 * SourceModuleStateUpdate is the exception, with public setters for its case temperature and
 * submodule list. Missing readings follow two conventions: NaN for doubles the runner skipped,
 * null for optional values.
 */
using Cybevel.Hardware.Devices.Attenuation;
using Cybevel.Hardware.Devices.Polarization;
using Cybevel.Hardware.Devices.Power;
using Cybevel.Hardware.Devices.Source;
using Cybevel.Hardware.Devices.Switching;
using System.Collections.Generic;

namespace XNDashboard.Runners.State
{
    internal class AttenuatorModuleStateUpdate : IModuleStateUpdate
    {
        public AttenuatorModuleStateUpdate(int wavelength, double attenuation, EBeamBlockState beamBlockState)
        {
            Wavelength = wavelength;
            Attenuation = attenuation;
            BeamBlockState = beamBlockState;
        }

        public int Wavelength { get; private set; }

        public double Attenuation { get; private set; }

        public EBeamBlockState BeamBlockState { get; private set; }
    }

    internal class SourceSubModuleStateUpdate : IModuleStateUpdate
    {
        /// <summary>
        /// Leaves every property at its default: Index and PowerLevel 0, the nullable values null,
        /// and State at the enum's zero value.
        /// </summary>
        public SourceSubModuleStateUpdate()
        {
        }

        /// <summary>
        /// The second argument fills PowerLevel and the fourth fills AbsolutePower; both optional
        /// values stay null when omitted.
        /// </summary>
        public SourceSubModuleStateUpdate(int index, double power, ESourceState state, double? absolutePower = null, double? temperature = null)
        {
            Index = index;
            PowerLevel = power;
            Temperature = temperature;
            State = state;
            AbsolutePower = absolutePower;
        }

        public int Index { get; private set; }
        /// <summary>
        /// NaN when the runner skipped the power level read for the module's type.
        /// </summary>
        public double PowerLevel { get; private set; }
        public double? AbsolutePower { get; private set; }
        public double? Temperature { get; private set; }
        public ESourceState State { get; private set; }
    }

    internal class SourceModuleStateUpdate : IModuleStateUpdate
    {
        /// <summary>
        /// Keeps the list instance passed in rather than a copy, so later changes to that list show
        /// through SubModuleStates.
        /// </summary>
        public SourceModuleStateUpdate(int index, List<SourceSubModuleStateUpdate> submodules, double caseTemp)
        {
            Index = index;
            SubModuleStates = submodules;
            CaseTemperature = caseTemp;
        }

        public int Index { get; private set; }
        /// <summary>
        /// NaN when the module offered no case temperature.
        /// </summary>
        public double CaseTemperature { get; set; }
        public List<SourceSubModuleStateUpdate> SubModuleStates { get; set; }
    }

    internal class OPMModuleStateUpdate : IModuleStateUpdate
    {
        public OPMModuleStateUpdate(int wavelength, EReadingMode readingMode, EResolution resolution, double averagingTime, double value)
        {
            Wavelength = wavelength;
            ReadingMode = readingMode;
            Resolution = resolution;
            AveragingTime = averagingTime;
            Value = value;
        }

        public int Wavelength { get; private set; }
        public double Value { get; private set; }
        public EReadingMode ReadingMode { get; private set; }
        public EResolution Resolution { get; private set; }
        public double AveragingTime { get; private set; }
    }

    internal class PolarizationModuleStateUpdate : IModuleStateUpdate
    {
        public PolarizationModuleStateUpdate(int index, EPolarizationState state, List<double> wavePositions = null)
        {
            Index = index;
            ActiveState = state;
            // A null argument becomes an empty list, so WavePositions is non-null for every
            // instance built through this constructor.
            WavePositions = wavePositions == null ? new List<double>() : wavePositions;
        }

        public int Index { get; private set; }

        public EPolarizationState ActiveState { get; private set; }

        public IList<double> WavePositions { get; private set; }
    }

    /// <summary>
    /// Same shape as the OSX runner's ModuleStateUpdate, but this type implements
    /// IModuleStateUpdate for the modular controller's reports.
    /// </summary>
    internal class SwitchModuleStateUpdate : IModuleStateUpdate
    {
        public SwitchModuleStateUpdate(int common, int channel)
        {
            Common = common;
            Channel = channel;
        }

        public int Common { get; private set; }

        public int Channel { get; private set; }
    }
}
