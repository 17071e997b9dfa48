/*
 * Driver for a switch instrument that is reached over GPIB or a serial port with text queries.
 * InitializeAsync asks the device how many switch modules it has and builds one LegacySwitchModule
 * per module, all sharing the device connection. The per-module channel and common calls are
 * routed to those modules by a 1-based index. Whole-device switching, network and interaction-mode
 * operations throw NotSupportedException. Changing the GPIB address over GPIB replaces the
 * connection and runs InitializeAsync again, so the modules are rebuilt on the new connection.
 */
using CommunicationsLib;
using CommunicationsLib.DataTypes;
using Hardware.Generators.Attributes;
using Cybevel.Hardware.Devices.General;
using Cybevel.Hardware.Devices.Modular;
using Cybevel.Hardware.Devices.Modular.Modules;
using Cybevel.Hardware.Devices.Modular.Modules.Switching;
using Cybevel.Hardware.Devices.Switching;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace XNDashboard.Hardware.Legacy
{
    /// <summary>
    /// SetCommandSet and GetCommandSet send and parse these members as integers in declaration
    /// order (Unknown 0 to SX 3). Reordering or inserting members changes what goes over the wire.
    /// </summary>
    enum ECommandSet
    {
        Unknown,
        JGR,
        SBSC,
        SX
    }

    /// <summary>
    /// Adds GPIB address and command-set control on top of IOSX.
    /// </summary>
    interface ISX8 : IOSX
    {
        bool IsGPIBConnection { get; }

        bool HasCommandSetSupport { get; }

        Task SetGPIBAddressAsync(int newAddress);

        Task<int> GetGPIBAddressAsync();

        void SetCommandSet(ECommandSet commandSet);

        ECommandSet GetCommandSet();
    }

    [GenerateSyncMethods]
    class SX8 : PhysicalDevice, ISX8
    {
        /// <summary>
        /// Filled only by InitializeAsync. It is empty until then, so the module-index methods
        /// throw ArgumentOutOfRangeException before initialization.
        /// </summary>
        List<ISwitchModule> modules;

        /// <summary>
        /// Only GPIBIO and ComPort get a connection here; for any other type neither branch runs.
        /// </summary>
        public SX8(string address, string serialNumber, Type connectionType) : base(address, serialNumber, connectionType)
        {
            modules = new List<ISwitchModule>();

            if (connectionType == typeof(GPIBIO))
            {
                // For GPIB the address string is the bus number; int.Parse throws FormatException
                // if it is not numeric.
                connection = new GPIBIO(int.Parse(address));
                ((GPIBIO)connection).Timeout = TimeoutValue.I3s;
            }
            else if (connectionType == typeof(ComPort))
            {
                connection = new ComPort()
                {
                    Address = address,
                };

                var comPortConnection = (ComPort)connection;
                comPortConnection.ReadTimeout = 10_000;
                comPortConnection.WriteTimeout = 10_000;
            }
        }

        public override string Name => "SX8";

        /// <summary>
        /// Returns a new array on each get, listing the same two types the constructor handles.
        /// </summary>
        protected override IReadOnlyList<Type> SupportedConnectionTypes
        {
            get
            {
                return new Type[]
                {
                    typeof(GPIBIO), typeof(ComPort),
                };
            }
        }

        /// <summary>
        /// Reflects the current connection, which SetGPIBAddressAsync may replace.
        /// </summary>
        public bool IsGPIBConnection => connection is GPIBIO;

        public IReadOnlyList<ISwitchModule> Modules => modules;

        IReadOnlyList<IModule> IModuleController.Modules => Modules;

        /// <summary>
        /// Set only to true, in InitializeAsync, when FirmwareVersion is at least 3.13.0; no code
        /// in this class sets it back to false.
        /// </summary>
        public bool HasCommandSetSupport { get; private set; }

        /// <summary>
        /// Throws on any read.
        /// </summary>
        public EOSXModel Model => throw new NotSupportedException("This property is not supported by the SX8.");

        //---------------------------------------------------------------------
        // ICybevelDevice Methods
        //---------------------------------------------------------------------

        [GenerateSyncMethod]
        public override async Task InitializeAsync()
        {
            await base.InitializeAsync();

            // Clearing first means a repeat call from RefreshAsync or SetGPIBAddressAsync rebuilds
            // the list instead of appending duplicates.
            modules.Clear();

            if (FirmwareVersion >= new Cybevel.Version(3, 13, 0))
            {
                HasCommandSetSupport = true;
            }

            // read switch module(s)
            string reply = connection.Query("CFG:SWT:NUM?" + Environment.NewLine);
            // If the count reply does not parse, no modules are added and initialization still
            // completes. A reply of "2" leads to the queries CFG:SWT1:END? and CFG:SWT2:END?, and
            // each of those replies is taken as a channel count.
            if (int.TryParse(reply, out int numberOfSwitchModules))
            {
                for (int i = 1; i <= numberOfSwitchModules; i++)
                {
                    reply = connection.Query("CFG:SWT" + i.ToString() + ":END?" + Environment.NewLine);
                    // A non-numeric reply throws FormatException, which leaves the list partly
                    // filled and IsInitialized unchanged.
                    int numberOfChannels = int.Parse(reply);

                    // Each module gets the connection object current at this moment, with 1 as its
                    // second argument.
                    modules.Add(new LegacySwitchModule(i, 1, numberOfChannels, connection));
                }
            }

            // Reached only after every module was built.
            IsInitialized = true;
        }

        /// <summary>
        /// Re-reads what InitializeAsync reads: firmware, command-set support and the modules.
        /// </summary>
        [GenerateSyncMethod]
        public Task RefreshAsync() => InitializeAsync();

        /// <summary>
        /// Only the base teardown runs; the finally block guarantees it.
        /// </summary>
        public override void Uninitialize()
        {
            try
            {
            }
            finally
            {
                base.Uninitialize();
            }
        }

        #region IOSX implementation

        /// <summary>
        /// Same value as Modules.Count.
        /// </summary>
        public int NumberOfModules => Modules.Count();

        [GenerateSyncMethod]
        public Task<int> GetChannelAsync(CancellationToken cancellationToken = default)
        {
            // This and the other unsupported operations throw at call time instead of returning a
            // faulted Task.
            throw new NotSupportedException("This operation is not supported by the SX8.");
        }

        [GenerateSyncMethod]
        public Task ChangeChannelAsync(int channel, CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException("This operation is not supported by the SX8.");
        }

        [GenerateSyncMethod]
        public Task ChangeAllModuleChannelsAsync(int channel, CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException("This operation is not supported by the SX8.");
        }

        [GenerateSyncMethod]
        public Task<int> GetCommonAsync(CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException("This operation is not supported by the SX8.");
        }

        [GenerateSyncMethod]
        public Task ChangeCommonAsync(int common, CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException("This operation is not supported by the SX8.");
        }

        /// <summary>
        /// moduleIndex is 1-based, so 1 maps to Modules[0]. A value of 0 or above NumberOfModules
        /// throws ArgumentOutOfRangeException synchronously.
        /// </summary>
        [GenerateSyncMethod]
        public Task<int> GetModuleChannelAsync(int moduleIndex, CancellationToken cancellationToken = default)
        {
            return Modules[moduleIndex - 1].GetChannelAsync(cancellationToken);
        }

        [GenerateSyncMethod]
        public Task ChangeModuleChannelAsync(int moduleIndex, int channel, CancellationToken cancellationToken = default)
        {
            return Modules[moduleIndex - 1].ChangeChannelAsync(channel, cancellationToken);
        }

        [GenerateSyncMethod]
        public Task<int> GetModuleCommonAsync(int moduleIndex, CancellationToken cancellationToken = default)
        {
            return Modules[moduleIndex - 1].GetCommonAsync(cancellationToken);
        }

        [GenerateSyncMethod]
        public Task ChangeModuleCommonAsync(int moduleIndex, int common, CancellationToken cancellationToken = default)
        {
            return Modules[moduleIndex - 1].ChangeCommonAsync(common, cancellationToken);
        }

        [GenerateSyncMethod]
        public Task<IPAddress> GetIPAddressAsync(CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException("This operation is not supported by the SX8.");
        }

        [GenerateSyncMethod]
        public Task SetIPAddressAsync(IPAddress address, CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException("This operation is not supported by the SX8.");
        }

        [GenerateSyncMethod]
        public Task EnableDHCPAsync(CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException("This operation is not supported by the SX8.");
        }

        [GenerateSyncMethod]
        public Task<IPAddress> GetGatewayAsync(CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException("This operation is not supported by the SX8.");
        }

        [GenerateSyncMethod]
        public Task SetGatewayAsync(IPAddress address, CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException("This operation is not supported by the SX8.");
        }

        [GenerateSyncMethod]
        public Task<int> GetSubnetPrefixLengthAsync(CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException("This operation is not supported by the SX8.");
        }

        [GenerateSyncMethod]
        public Task SetSubnetPrefixLengthAsync(int prefixLength, CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException("This operation is not supported by the SX8.");
        }

        [GenerateSyncMethod]
        public Task<string> GetHostnameAsync(CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException("This operation is not supported by the SX8.");
        }

        [GenerateSyncMethod]
        public Task SetHostnameAsync(string hostname, CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException("This operation is not supported by the SX8.");
        }

        [GenerateSyncMethod]
        public Task<EInteractionMode> GetInteractionModeAsync(CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException("This operation is not supported by the SX8.");
        }

        [GenerateSyncMethod]
        public Task SetInteractionModeAsync(EInteractionMode interactionMode, CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException("This operation is not supported by the SX8.");
        }

        #endregion

        #region ISX8 methods

        /// <summary>
        /// Sends the enum's integer, so SBSC becomes "CFG:CMDSET 2". The value Query returns is
        /// ignored.
        /// </summary>
        public void SetCommandSet(ECommandSet commandSet)
        {
            connection.Query("CFG:CMDSET " + Convert.ToInt32(commandSet) + Environment.NewLine);
        }

        public ECommandSet GetCommandSet()
        {
            // A non-numeric reply throws FormatException. A number outside 0 to 3 casts to an
            // unnamed ECommandSet value without error.
            return (ECommandSet)Convert.ToInt32(connection.Query("CFG:CMDSET?" + Environment.NewLine));
        }

        public async Task SetGPIBAddressAsync(int newAddress)
        {
            // The range is inclusive, so 0 or 31 is rejected before anything is sent.
            if (newAddress < 1 || newAddress > 30)
            {
                throw new ArgumentException("New GPIB address must be between 1 and 30.");
            }

            await Task.Run(() =>
            {
                // The standard IEEE 488.2 *OPC? query gives the command a reply for Query to read.
                // Task.Run keeps the blocking query off the caller's thread.
                connection.Query(":SYST:COMM:GPIB:ADDR " + newAddress + ";*OPC?" + Environment.NewLine);
            });

            // Over GPIB the device now answers at the new address, so a new connection is opened
            // there. Over a serial port the existing connection stays.
            if (connection is GPIBIO)
            {
                await Task.Delay(100);
                connection = new GPIBIO(newAddress)
                {
                    Timeout = TimeoutValue.I3s,
                };
                // Rebuilds the modules so they hold the new connection instead of the old one.
                await InitializeAsync();
            }
        }

        public Task<int> GetGPIBAddressAsync()
        {
            // A non-numeric reply faults the returned task with FormatException.
            return Task.Run(() => Convert.ToInt32(connection.Query(":SYST:COMM:GPIB:ADDR?" + Environment.NewLine)));
        }

        #endregion
    }
}
