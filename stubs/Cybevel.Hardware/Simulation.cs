// Stands in for the instruments themselves: simulated instruments of the Cybevel instrument library's kinds
// that keep their own state and answer from it. Each exchange with an instrument takes a millisecond and
// fails while the instrument is not connected (initialized).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Cybevel.Hardware.Devices.Attenuation;
using Cybevel.Hardware.Devices.General;
using Cybevel.Hardware.Devices.Modular;
using Cybevel.Hardware.Devices.Modular.Modules;
using Cybevel.Hardware.Devices.Modular.Modules.Attenuation;
using Cybevel.Hardware.Devices.Modular.Modules.Polarization;
using Cybevel.Hardware.Devices.Modular.Modules.Power;
using Cybevel.Hardware.Devices.Modular.Modules.Source;
using Cybevel.Hardware.Devices.Modular.Modules.Switching;
using Cybevel.Hardware.Devices.Polarization;
using Cybevel.Hardware.Devices.Power;
using Cybevel.Hardware.Devices.ReturnLoss;
using Cybevel.Hardware.Devices.Source;
using Cybevel.Hardware.Devices.Switching;

namespace Cybevel.Hardware.Simulation
{
    /// <summary>A simulated instrument at a network address, holding the modules installed in it.</summary>
    public abstract class SimulatedInstrument : IModuleController
    {
        private readonly IPAddress ipAddress;
        private readonly Version firmware;
        private readonly SimulatedModule[] installed;
        private IReadOnlyList<IModule> modules = new List<IModule>();

        protected SimulatedInstrument(string name, string serialNumber, IPAddress ipAddress, Version firmware, params SimulatedModule[] installed)
        {
            Name = name;
            SerialNumber = serialNumber;
            this.ipAddress = ipAddress;
            this.firmware = firmware ?? new Version(1, 0, 0);
            this.installed = installed;
            foreach (var module in installed)
                module.Attach(this);
        }

        public string Name { get; }
        public string Address => ipAddress.ToString();
        public string SerialNumber { get; }
        public Version FirmwareVersion { get; private set; }
        public bool IsInitialized { get; private set; }

        /// <summary>The modules read from the instrument by the last initialize or refresh.</summary>
        public IReadOnlyList<IModule> Modules => modules;
        public int NumberOfModules => modules.Count;

        public async Task InitializeAsync()
        {
            await Task.Delay(1);
            IsInitialized = true;
            FirmwareVersion = firmware;
            modules = installed.ToList<IModule>();
        }

        public void Uninitialize() => IsInitialized = false;

        public async Task<bool> PingAsync()
        {
            await Task.Delay(1);
            return IsInitialized;
        }

        public async Task RefreshAsync()
        {
            await IoAsync(default);
            modules = installed.ToList<IModule>();
        }

        public async Task<IPAddress> GetIPAddressAsync(CancellationToken cancellationToken = default)
        {
            await IoAsync(cancellationToken);
            return ipAddress;
        }

        internal async Task IoAsync(CancellationToken cancellationToken)
        {
            await Task.Delay(1, cancellationToken);
            if (!IsInitialized)
                throw new InvalidOperationException($"{Name} {SerialNumber} is not connected.");
        }
    }

    /// <summary>A switch with a 1x8 module and a 2x4 module (two commons).</summary>
    public class SimulatedOSX(string serialNumber, IPAddress ipAddress) : SimulatedInstrument("OSX", serialNumber, ipAddress, new Version(2, 4, 0),
        new SimulatedSwitchModule(1, 1, 8), new SimulatedSwitchModule(2, 2, 4)), IOSX
    {
        IReadOnlyList<ISwitchModule> IOSX.Modules => Modules.Cast<ISwitchModule>().ToList();

        private ISwitchModule Module(int moduleIndex) =>
            ((IOSX)this).Modules.FirstOrDefault(module => module.Index == moduleIndex) ?? throw new ArgumentOutOfRangeException(nameof(moduleIndex));

        public Task<int> GetModuleChannelAsync(int moduleIndex, CancellationToken cancellationToken = default) => Module(moduleIndex).GetChannelAsync(cancellationToken);
        public Task ChangeModuleChannelAsync(int moduleIndex, int channel, CancellationToken cancellationToken = default) => Module(moduleIndex).ChangeChannelAsync(channel, cancellationToken);
        public Task<int> GetModuleCommonAsync(int moduleIndex, CancellationToken cancellationToken = default) => Module(moduleIndex).GetCommonAsync(cancellationToken);
        public Task ChangeModuleCommonAsync(int moduleIndex, int common, CancellationToken cancellationToken = default) => Module(moduleIndex).ChangeCommonAsync(common, cancellationToken);
    }

    /// <summary>A power meter with two detectors, numbered from 0.</summary>
    public class SimulatedOPM(string serialNumber, IPAddress ipAddress) : SimulatedInstrument("OPM", serialNumber, ipAddress, new Version(1, 7, 0),
        new SimulatedOPMModule(0), new SimulatedOPMModule(1)), IOPM;

    public class SimulatedOVA(string serialNumber, IPAddress ipAddress) : SimulatedInstrument("OVA", serialNumber, ipAddress, new Version(3, 1, 0),
        new SimulatedAttenuatorModule(1)), IOVA;

    /// <summary>An XCS with the given modules; by default a polarization controller and a source module whose 1310 nm
    /// source has temperature control.</summary>
    public class SimulatedXCS(string serialNumber, IPAddress ipAddress, Version firmware, params SimulatedModule[] modules)
        : SimulatedInstrument("XCS", serialNumber, ipAddress, firmware, modules), IXCS
    {
        public SimulatedXCS(string serialNumber, IPAddress ipAddress) : this(serialNumber, ipAddress, new Version(1, 2, 0),
            new SimulatedPolarizationControllerModule(1),
            new SourceModuleWithCaseTemperature(2, ESourceModuleType.Tunable,
                new SourceSubModuleWithTemperatureControl(1, 1310, new FiberInformation(EFiberType.Silica, ECoreSize.Standard), 25),
                new SimulatedSourceSubModule(2, 1550, new FiberInformation(EFiberType.Silica, ECoreSize.Standard))))
        {
        }
    }

    /// <summary>A light source made of source modules.</summary>
    public class SimulatedSLS(string serialNumber, IPAddress ipAddress, Version firmware, params SimulatedModule[] modules)
        : SimulatedInstrument("SLS", serialNumber, ipAddress, firmware, modules);

    /// <summary>A return-loss meter; the dashboard lists none.</summary>
    public class SimulatedRLM(string serialNumber, IPAddress ipAddress) : SimulatedInstrument("RLM", serialNumber, ipAddress, new Version(1, 0, 0)), IRLM;

    /// <summary>A module of a simulated instrument.</summary>
    public abstract class SimulatedModule(int index) : IModule
    {
        private SimulatedInstrument owner;

        public int Index => index;

        internal virtual void Attach(SimulatedInstrument owner) => this.owner = owner;

        protected async Task<T> ReadAsync<T>(Func<T> read, CancellationToken cancellationToken)
        {
            await owner.IoAsync(cancellationToken);
            return read();
        }

        protected async Task WriteAsync(Action write, CancellationToken cancellationToken)
        {
            await owner.IoAsync(cancellationToken);
            write();
        }

        /// <summary>The instrument refuses a value outside its range.</summary>
        protected static T InRange<T>(T value, T minimum, T maximum, string name) where T : IComparable<T> =>
            value.CompareTo(minimum) < 0 || value.CompareTo(maximum) > 0
                ? throw new ArgumentOutOfRangeException(name, value, $"{name} must be from {minimum} to {maximum}.")
                : value;
    }

    /// <summary>Channel 0 is the parked position; commons are numbered from 1.</summary>
    public class SimulatedSwitchModule(int index, int numberOfCommons, int numberOfChannels) : SimulatedModule(index), ISwitchModule
    {
        private int channel = 1;
        private int common = 1;

        public int NumberOfCommons => numberOfCommons;
        public int NumberOfChannels => numberOfChannels;

        public Task<int> GetChannelAsync(CancellationToken cancellationToken = default) => ReadAsync(() => channel, cancellationToken);
        public Task ChangeChannelAsync(int channel, CancellationToken cancellationToken = default) =>
            WriteAsync(() => this.channel = InRange(channel, 0, numberOfChannels, nameof(channel)), cancellationToken);
        public Task<int> GetCommonAsync(CancellationToken cancellationToken = default) => ReadAsync(() => common, cancellationToken);
        public Task ChangeCommonAsync(int common, CancellationToken cancellationToken = default) =>
            WriteAsync(() => this.common = InRange(common, 1, numberOfCommons, nameof(common)), cancellationToken);
    }

    /// <summary>1260 to 1650 nm; attenuation is held between 0 and 60 dB.</summary>
    public class SimulatedAttenuatorModule(int index) : SimulatedModule(index), IAttenuatorModule
    {
        private int wavelength = 1550;
        private double attenuation;
        private EBeamBlockState beamBlockState = EBeamBlockState.Unblocked;

        public int MinimumWavelength => 1260;
        public int MaximumWavelength => 1650;
        public double MaximumAttenuation => 60;

        public Task<int> GetWavelengthAsync(CancellationToken cancellationToken = default) => ReadAsync(() => wavelength, cancellationToken);
        public Task SetWavelengthAsync(int wavelength, CancellationToken cancellationToken = default) =>
            WriteAsync(() => this.wavelength = InRange(wavelength, MinimumWavelength, MaximumWavelength, nameof(wavelength)), cancellationToken);
        public Task<double> GetAttenuationAsync(CancellationToken cancellationToken = default) => ReadAsync(() => attenuation, cancellationToken);
        public Task ChangeAttenuationAsync(double attenuation, CancellationToken cancellationToken = default) =>
            WriteAsync(() => this.attenuation = Math.Clamp(attenuation, 0, MaximumAttenuation), cancellationToken);
        public Task<EBeamBlockState> GetBeamBlockStateAsync(CancellationToken cancellationToken = default) => ReadAsync(() => beamBlockState, cancellationToken);
        public Task SetBeamBlockStateAsync(EBeamBlockState state, CancellationToken cancellationToken = default) =>
            WriteAsync(() => beamBlockState = state, cancellationToken);
    }

    /// <summary>A detector, 800 to 1700 nm, averaging over 1 to 10000 ms. Until it is darked it also reads a dark
    /// power of 1 pW.</summary>
    public class SimulatedOPMModule(int index) : SimulatedModule(index), IOPMModule
    {
        private readonly Dictionary<int, double> references = new();
        private int wavelength = 1550;
        private EReadingMode readingMode = EReadingMode.dBm;
        private EResolution resolution = EResolution.Digits3;
        private double averagingTime = 100;
        private double darkPower = 1e-12;

        /// <summary>The optical power reaching the detector, in dBm.</summary>
        public double InputPower { get; set; } = -10;

        public int MinimumWavelength => 800;
        public int MaximumWavelength => 1700;
        public double MinimumAveragingTime => 1;
        public double MaximumAveragingTime => 10000;

        private double Watts => Math.Pow(10, InputPower / 10) / 1000 + darkPower;
        private double DBm => 10 * Math.Log10(Watts * 1000);

        public Task<int> GetWavelengthAsync(CancellationToken cancellationToken = default) => ReadAsync(() => wavelength, cancellationToken);
        public Task SetWavelengthAsync(int wavelength, CancellationToken cancellationToken = default) =>
            WriteAsync(() => this.wavelength = InRange(wavelength, MinimumWavelength, MaximumWavelength, nameof(wavelength)), cancellationToken);
        public Task<EReadingMode> GetReadingModeAsync(CancellationToken cancellationToken = default) => ReadAsync(() => readingMode, cancellationToken);
        public Task SetReadingModeAsync(EReadingMode readingMode, CancellationToken cancellationToken = default) =>
            WriteAsync(() => this.readingMode = readingMode, cancellationToken);
        public Task<EResolution> GetResolutionAsync(CancellationToken cancellationToken = default) => ReadAsync(() => resolution, cancellationToken);
        public Task SetResolutionAsync(EResolution resolution, CancellationToken cancellationToken = default) =>
            WriteAsync(() => this.resolution = resolution, cancellationToken);
        public Task<double> GetAveragingTimeAsync(CancellationToken cancellationToken = default) => ReadAsync(() => averagingTime, cancellationToken);
        public Task SetAveragingTimeAsync(double averagingTime, CancellationToken cancellationToken = default) =>
            WriteAsync(() => this.averagingTime = InRange(averagingTime, MinimumAveragingTime, MaximumAveragingTime, nameof(averagingTime)), cancellationToken);

        /// <summary>dB mode reads the loss against the reference taken at the current wavelength (0 dBm if none).</summary>
        public Task<double> ReadAsync(CancellationToken cancellationToken = default) => ReadAsync(() => readingMode switch
        {
            EReadingMode.Watt => Watts,
            EReadingMode.dB => references.GetValueOrDefault(wavelength) - DBm,
            _ => DBm,
        }, cancellationToken);

        public Task ReferenceILAsync(int wavelength, CancellationToken cancellationToken = default) =>
            WriteAsync(() => references[InRange(wavelength, MinimumWavelength, MaximumWavelength, nameof(wavelength))] = DBm, cancellationToken);
        public Task DarkAsync(CancellationToken cancellationToken = default) => WriteAsync(() => darkPower = 0, cancellationToken);
    }

    public class SimulatedPolarizationControllerModule(int index) : SimulatedModule(index), IPolarizationControllerModule
    {
        private EPolarizationState state = EPolarizationState.H;

        public Task<EPolarizationState> GetPolarizationStateAsync(CancellationToken cancellationToken = default) => ReadAsync(() => state, cancellationToken);
        public Task SetPolarizationStateAsync(EPolarizationState state, CancellationToken cancellationToken = default) =>
            WriteAsync(() => this.state = Enum.IsDefined(state) ? state : throw new ArgumentOutOfRangeException(nameof(state)), cancellationToken);
    }

    public class SimulatedSourceModule(int index, ESourceModuleType type, params SimulatedSourceSubModule[] sources) : SimulatedModule(index), ISourceModule
    {
        public ESourceModuleType Type => type;
        public int NumberOfSources => sources.Length;
        public IReadOnlyList<ISourceSubModule> Sources => sources;

        internal override void Attach(SimulatedInstrument owner)
        {
            base.Attach(owner);
            foreach (var source in sources)
                source.Attach(owner);
        }

        public Task TurnOnAllSourcesAsync(CancellationToken cancellationToken = default) => WriteAsync(() => SetAll(ESourceState.On), cancellationToken);
        public Task TurnOffAllSourcesAsync(CancellationToken cancellationToken = default) => WriteAsync(() => SetAll(ESourceState.Off), cancellationToken);

        private void SetAll(ESourceState state)
        {
            foreach (var source in sources)
                source.State = state;
        }
    }

    /// <summary>A laser of up to 24.5 dBm (100 %); its power is set in percent or, from 20 to 24.5, in dBm.</summary>
    public class SimulatedSourceSubModule(int index, int wavelength, FiberInformation fiber) : SimulatedModule(index), IDiscreteSourceSubModule
    {
        private const double FullPower = 24.5;
        private double powerLevel = 50;
        private double absolutePower = FullPower + 10 * Math.Log10(0.5);

        internal ESourceState State { get; set; } = ESourceState.Off;

        public int Wavelength => wavelength;
        public FiberInformation Fiber => fiber;

        public Task<ESourceState> GetSourceStateAsync(CancellationToken cancellationToken = default) => ReadAsync(() => State, cancellationToken);
        public Task TurnOnSourceAsync(CancellationToken cancellationToken = default) => WriteAsync(() => State = ESourceState.On, cancellationToken);
        public Task TurnOffSourceAsync(CancellationToken cancellationToken = default) => WriteAsync(() => State = ESourceState.Off, cancellationToken);
        public Task<double> GetPowerLevelAsync(CancellationToken cancellationToken = default) => ReadAsync(() => powerLevel, cancellationToken);
        public Task<double> GetAbsolutePowerAsync(CancellationToken cancellationToken = default) => ReadAsync(() => absolutePower, cancellationToken);

        public Task SetPowerLevelAsync(double powerLevel, CancellationToken cancellationToken = default) => WriteAsync(() =>
        {
            this.powerLevel = InRange(powerLevel, 0, 100, nameof(powerLevel));
            absolutePower = FullPower + 10 * Math.Log10(powerLevel / 100);
        }, cancellationToken);

        public Task SetAbsolutePowerAsync(double absolutePower, CancellationToken cancellationToken = default) => WriteAsync(() =>
        {
            this.absolutePower = InRange(absolutePower, 20, FullPower, nameof(absolutePower));
            powerLevel = 100 * Math.Pow(10, (absolutePower - FullPower) / 10);
        }, cancellationToken);
    }
}
