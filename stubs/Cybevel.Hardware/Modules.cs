// Stands in for the module interfaces, enums and module descriptions of the Cybevel instrument library
// (Cybevel.Hardware.Devices.Modular.Modules.*).
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cybevel.Hardware.Devices.Attenuation;
using Cybevel.Hardware.Devices.General;
using Cybevel.Hardware.Devices.Polarization;
using Cybevel.Hardware.Devices.Power;
using Cybevel.Hardware.Devices.Source;
using Cybevel.Hardware.Simulation;

namespace Cybevel.Hardware.Devices.Modular.Modules
{
    public interface IModule
    {
        int Index { get; }
    }

    /// <summary>Describes a module for SimulatedDeviceFactory.</summary>
    public interface IModuleInformation { }
}

namespace Cybevel.Hardware.Devices.Modular.Modules.Switching
{
    public interface ISwitchModule : IModule
    {
        int NumberOfCommons { get; }
        int NumberOfChannels { get; }
        Task<int> GetChannelAsync(CancellationToken cancellationToken = default);
        Task ChangeChannelAsync(int channel, CancellationToken cancellationToken = default);
        Task<int> GetCommonAsync(CancellationToken cancellationToken = default);
        Task ChangeCommonAsync(int common, CancellationToken cancellationToken = default);
    }

    public enum ESwitchModuleType { _1xN }
}

namespace Cybevel.Hardware.Devices.Modular.Modules.Attenuation
{
    public interface IAttenuatorModule : IModule
    {
        int MinimumWavelength { get; }
        int MaximumWavelength { get; }
        double MaximumAttenuation { get; }
        Task<int> GetWavelengthAsync(CancellationToken cancellationToken = default);
        Task SetWavelengthAsync(int wavelength, CancellationToken cancellationToken = default);
        Task<double> GetAttenuationAsync(CancellationToken cancellationToken = default);
        Task ChangeAttenuationAsync(double attenuation, CancellationToken cancellationToken = default);
        Task<EBeamBlockState> GetBeamBlockStateAsync(CancellationToken cancellationToken = default);
        Task SetBeamBlockStateAsync(EBeamBlockState state, CancellationToken cancellationToken = default);
    }
}

namespace Cybevel.Hardware.Devices.Modular.Modules.Power
{
    public interface IOPMModule : IModule
    {
        int MinimumWavelength { get; }
        int MaximumWavelength { get; }
        double MinimumAveragingTime { get; }
        double MaximumAveragingTime { get; }
        Task<int> GetWavelengthAsync(CancellationToken cancellationToken = default);
        Task SetWavelengthAsync(int wavelength, CancellationToken cancellationToken = default);
        Task<EReadingMode> GetReadingModeAsync(CancellationToken cancellationToken = default);
        Task SetReadingModeAsync(EReadingMode readingMode, CancellationToken cancellationToken = default);
        Task<EResolution> GetResolutionAsync(CancellationToken cancellationToken = default);
        Task SetResolutionAsync(EResolution resolution, CancellationToken cancellationToken = default);
        Task<double> GetAveragingTimeAsync(CancellationToken cancellationToken = default);
        Task SetAveragingTimeAsync(double averagingTime, CancellationToken cancellationToken = default);
        /// <summary>The power in the reading mode: dBm, W, or dB of loss against the reference.</summary>
        Task<double> ReadAsync(CancellationToken cancellationToken = default);
        /// <summary>Stores the power now read as the reference for that wavelength.</summary>
        Task ReferenceILAsync(int wavelength, CancellationToken cancellationToken = default);
        Task DarkAsync(CancellationToken cancellationToken = default);
    }
}

namespace Cybevel.Hardware.Devices.Modular.Modules.Polarization
{
    public interface IPolarizationControllerModule : IModule
    {
        Task<EPolarizationState> GetPolarizationStateAsync(CancellationToken cancellationToken = default);
        Task SetPolarizationStateAsync(EPolarizationState state, CancellationToken cancellationToken = default);
    }

    public class SimulatedPolarizationControllerModuleInformation : IModuleInformation { }
}

namespace Cybevel.Hardware.Devices.Modular.Modules.Source
{
    public enum ESourceModuleType { Tunable, C_Band_Swept_Source, XallXTMContinuous }

    public interface ISourceModule : IModule
    {
        ESourceModuleType Type { get; }
        int NumberOfSources { get; }
        IReadOnlyList<ISourceSubModule> Sources { get; }
        Task TurnOnAllSourcesAsync(CancellationToken cancellationToken = default);
        Task TurnOffAllSourcesAsync(CancellationToken cancellationToken = default);
    }

    public interface ISourceSubModule : IModule
    {
        FiberInformation Fiber { get; }
        Task<ESourceState> GetSourceStateAsync(CancellationToken cancellationToken = default);
        Task TurnOnSourceAsync(CancellationToken cancellationToken = default);
        Task TurnOffSourceAsync(CancellationToken cancellationToken = default);
        /// <summary>Power in percent of the source's full power.</summary>
        Task<double> GetPowerLevelAsync(CancellationToken cancellationToken = default);
        Task SetPowerLevelAsync(double powerLevel, CancellationToken cancellationToken = default);
        /// <summary>Power in dBm.</summary>
        Task<double> GetAbsolutePowerAsync(CancellationToken cancellationToken = default);
        Task SetAbsolutePowerAsync(double absolutePower, CancellationToken cancellationToken = default);
    }

    public interface IDiscreteSourceSubModule : ISourceSubModule
    {
        int Wavelength { get; }
    }

    /// <summary>A source module that reports the temperature of its case: 25 °C plus 1.5 °C per source that is on.</summary>
    public class SourceModuleWithCaseTemperature(int index, ESourceModuleType type, params SimulatedSourceSubModule[] sources)
        : SimulatedSourceModule(index, type, sources)
    {
        public Task<double> GetCaseTemperatureAsync(CancellationToken cancellationToken = default) =>
            ReadAsync(() => 25 + 1.5 * Sources.Count(source => ((SimulatedSourceSubModule)source).State == ESourceState.On), cancellationToken);
    }

    /// <summary>A source whose laser is held at its set temperature while it is on and rests at room temperature while off.</summary>
    public class SourceSubModuleWithTemperatureControl(int index, int wavelength, FiberInformation fiber, double temperature)
        : SimulatedSourceSubModule(index, wavelength, fiber)
    {
        public Task<double> GetTemperatureAsync(CancellationToken cancellationToken = default) =>
            ReadAsync(() => State == ESourceState.On ? temperature : 22, cancellationToken);

        public Task SetTemperatureAsync(double setTemperature, CancellationToken cancellationToken = default) =>
            WriteAsync(() => temperature = setTemperature, cancellationToken);
    }

    public class SimulatedSourceModuleInformation : IModuleInformation
    {
        public ESourceModuleType ModuleType { get; set; }
        public List<ISourceSubModuleInformation> SubModules { get; set; } = new();
    }

    public interface ISourceSubModuleInformation { }

    public class DiscreteSourceSubModuleInformation(int wavelength, FiberInformation fiberInformation) : ISourceSubModuleInformation
    {
        public int Wavelength => wavelength;
        public FiberInformation Fiber => fiberInformation;
    }
}
