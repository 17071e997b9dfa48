// Stands in for the detection services and the simulated-device factory of the Cybevel instrument library
// (Cybevel.Hardware.Services). Detection finds the simulated instruments; nothing goes over the network.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Cybevel.Hardware.Devices.General;
using Cybevel.Hardware.Devices.Modular.Modules;
using Cybevel.Hardware.Devices.Modular.Modules.Polarization;
using Cybevel.Hardware.Devices.Modular.Modules.Source;
using Cybevel.Hardware.Simulation;

namespace Cybevel.Hardware.Services
{
    public enum EConnectionTypesToDetect { EthernetAndUsb }

    public interface IHardwareDetectionService
    {
        Task<List<IDevice>> DetectHardwareAsync(EConnectionTypesToDetect connectionTypesToDetect = EConnectionTypesToDetect.EthernetAndUsb);
        Task<(bool detected, IDevice device)> TryDetectIPDeviceAsync(IPAddress ipAddress);
    }

    /// <summary>Detects the devices it was configured with; a device is found by IP at its own address.</summary>
    public class SimulatedHardwareDetectionService : IHardwareDetectionService
    {
        private List<IDevice> devices = new();

        public void ConfigureDevices(List<IDevice> devices) => this.devices = devices.ToList();

        public Task<List<IDevice>> DetectHardwareAsync(EConnectionTypesToDetect connectionTypesToDetect = EConnectionTypesToDetect.EthernetAndUsb) =>
            Task.FromResult(devices.ToList());

        public virtual Task<(bool detected, IDevice device)> TryDetectIPDeviceAsync(IPAddress ipAddress)
        {
            var device = devices.FirstOrDefault(device => device.Address == ipAddress.ToString());
            return Task.FromResult((device != null, device));
        }
    }

    /// <summary>
    /// Detects one simulated instrument of each kind (OSX, OPM, OVA, XCS and an RLM) at 127.0.0.11 to 127.0.0.15, the
    /// same instances on every call. By IP it also finds an OSX at any other loopback (127.0.0.0/8) address, the same
    /// one each time at that address, and nothing outside the loopback range.
    /// </summary>
    public class HardwareDetectionService : SimulatedHardwareDetectionService
    {
        private readonly Dictionary<string, IDevice> probed = new();

        public HardwareDetectionService()
        {
            ConfigureDevices(new List<IDevice>
            {
                new SimulatedOSX("10000001", Loopback(11)),
                new SimulatedOPM("10000002", Loopback(12)),
                new SimulatedOVA("10000003", Loopback(13)),
                new SimulatedXCS("10000004", Loopback(14)),
                new SimulatedRLM("10000005", Loopback(15)),
            });
        }

        private static IPAddress Loopback(byte host) => new(new byte[] { 127, 0, 0, host });

        public override async Task<(bool detected, IDevice device)> TryDetectIPDeviceAsync(IPAddress ipAddress)
        {
            var found = await base.TryDetectIPDeviceAsync(ipAddress);
            if (found.detected || ipAddress.AddressFamily != AddressFamily.InterNetwork || ipAddress.GetAddressBytes()[0] != 127)
                return found;

            lock (probed)
            {
                if (!probed.TryGetValue(ipAddress.ToString(), out var osx))
                    probed[ipAddress.ToString()] = osx = new SimulatedOSX((20000001 + probed.Count).ToString(), ipAddress);
                return (true, osx);
            }
        }
    }

    /// <summary>Builds simulated instruments from module descriptions, each at a loopback address of its own (127.0.1.x).</summary>
    public class SimulatedDeviceFactory
    {
        private byte lastHost;

        public SimulatedSLS CreateSimulatedSLS(string serialNumber, List<SimulatedSourceModuleInformation> modulesInfromation, Version firmwareVersion) =>
            new(serialNumber, NextAddress(), firmwareVersion, Create(modulesInfromation));

        public SimulatedXCS CreateSimulatedXCS(string serialNumber, List<IModuleInformation> modulesInformation, Version firmwareVersion) =>
            new(serialNumber, NextAddress(), firmwareVersion, Create(modulesInformation));

        private IPAddress NextAddress() => new(new byte[] { 127, 0, 1, ++lastHost });

        // Modules are numbered from 1 in the order given, and so are the sources of a source module.
        private static SimulatedModule[] Create(IEnumerable<IModuleInformation> modules) => modules.Select((module, i) => module switch
        {
            SimulatedSourceModuleInformation source => new SimulatedSourceModule(i + 1, source.ModuleType, source.SubModules
                .Cast<DiscreteSourceSubModuleInformation>()
                .Select((sub, j) => new SimulatedSourceSubModule(j + 1, sub.Wavelength, sub.Fiber)).ToArray()),
            SimulatedPolarizationControllerModuleInformation => (SimulatedModule)new SimulatedPolarizationControllerModule(i + 1),
            _ => throw new System.NotSupportedException($"No simulated module for {module.GetType().Name}."),
        }).ToArray();
    }
}
