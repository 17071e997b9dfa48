// Stands in for the device interfaces and enums of the Cybevel instrument library (Cybevel.Hardware.Devices.*).
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Cybevel.Hardware.Devices.Modular;
using Cybevel.Hardware.Devices.Modular.Modules;
using Cybevel.Hardware.Devices.Modular.Modules.Switching;

namespace Cybevel.Hardware.Devices.General
{
    public interface IDevice
    {
        string Name { get; }
        string Address { get; }
        string SerialNumber { get; }
        Version FirmwareVersion { get; }
        bool IsInitialized { get; }
        Task InitializeAsync();
        void Uninitialize();
        Task<bool> PingAsync();
    }

    public enum EFiberType { Silica, Multimode }

    public enum ECoreSize { Standard, _50_125_um }

    public record FiberInformation(EFiberType FiberType, ECoreSize CoreSize);

    // Only named by the SX8 driver, which does not support interaction modes.
    public enum EInteractionMode { }
}

namespace Cybevel.Hardware.Devices.Modular
{
    using Cybevel.Hardware.Devices.General;

    /// <summary>An instrument made of modules, reached over the network.</summary>
    public interface IModuleController : IDevice
    {
        IReadOnlyList<IModule> Modules { get; }
        int NumberOfModules { get; }
        /// <summary>Reads the instrument's modules again.</summary>
        Task RefreshAsync();
        Task<IPAddress> GetIPAddressAsync(CancellationToken cancellationToken = default);
    }

    public interface IXCS : IModuleController { }
}

namespace Cybevel.Hardware.Devices.Switching
{
    /// <summary>Optical switch; the module calls take the module's Index.</summary>
    public interface IOSX : IModuleController
    {
        new IReadOnlyList<ISwitchModule> Modules { get; }
        Task<int> GetModuleChannelAsync(int moduleIndex, CancellationToken cancellationToken = default);
        Task ChangeModuleChannelAsync(int moduleIndex, int channel, CancellationToken cancellationToken = default);
        Task<int> GetModuleCommonAsync(int moduleIndex, CancellationToken cancellationToken = default);
        Task ChangeModuleCommonAsync(int moduleIndex, int common, CancellationToken cancellationToken = default);
    }

    // Only named by the SX8 driver, which has no model.
    public enum EOSXModel { }
}

namespace Cybevel.Hardware.Devices.Power
{
    public interface IOPM : IModuleController { }

    public enum EReadingMode { dBm, Watt, dB }

    public enum EResolution { Digits2, Digits3, Digits4 }
}

namespace Cybevel.Hardware.Devices.Attenuation
{
    public interface IOVA : IModuleController { }

    public enum EBeamBlockState { Unblocked, Blocked }
}

namespace Cybevel.Hardware.Devices.Polarization
{
    public enum EPolarizationState { H, V, P45, M45, RHC, LHC }
}

namespace Cybevel.Hardware.Devices.Source
{
    public enum ESourceState { Off, On }
}

namespace Cybevel.Hardware.Devices.ReturnLoss
{
    using Cybevel.Hardware.Devices.General;

    public interface IRLM : IDevice
    {
        Task RefreshAsync();
        Task<IPAddress> GetIPAddressAsync(CancellationToken cancellationToken = default);
    }
}
