/*
 * Drives a one-common switch module over a shared text connection, addressing it by its module
 * index. Changing or reading the channel sends a query naming that index, and the async forms run
 * the same calls on the thread pool. Common operations do nothing and always report common 1, and
 * the fiber is fixed as multimode at construction.
 */
using System;
using CommunicationsLib;
using Cybevel.Hardware.Devices.General;
using Cybevel.Hardware.Devices.Modular.Modules.Switching;
using System.Threading;
using System.Threading.Tasks;

namespace XNDashboard.Hardware.Legacy
{
    class LegacySwitchModule : ISwitchModule
    {
        private Communications connection;

        public LegacySwitchModule(int index, int numberOfCommons, int numberOfChannels, Communications connection)
        {
            Index = index;
            NumberOfCommons = numberOfCommons;
            NumberOfChannels = numberOfChannels;
            Fiber = new FiberInformation(EFiberType.Multimode, ECoreSize._50_125_um);
            this.connection = connection;
        }

        public ESwitchModuleType Type => ESwitchModuleType._1xN;
        public int NumberOfCommons { get; private set; }
        public int NumberOfChannels { get; private set; }
        public int Index { get; private set; }
        public FiberInformation Fiber { get; private set; }
        public void ChangeChannel(int channel)
        {
            // With Index 2 and channel 5 this sends "Close2 5;*OPC?" and a newline; the appended
            // *OPC? asks the module to reply once the switch operation has completed.
            connection.Query($"Close{Index} {channel};*OPC?" + Environment.NewLine);
        }

        public Task ChangeChannelAsync(int channel, CancellationToken cancellationToken = default)
        {
            return Task.Run(() => ChangeChannel(channel));
        }

        public void ChangeCommon(int common)
        {
            //No action is needed here. Do nothing.
        }

        public Task ChangeCommonAsync(int common, CancellationToken cancellationToken = default)
        {
            //No action is needed here. Do nothing.
            return Task.CompletedTask;
        }

        public int GetChannel()
        {
            // The reply must be plain integer text; Convert.ToInt32 throws FormatException on
            // anything else.
            return Convert.ToInt32(connection.Query($"Close{Index}?" + Environment.NewLine));
        }

        public Task<int> GetChannelAsync(CancellationToken cancellationToken = default)
        {
            return Task.Run(() => GetChannel());
        }

        public int GetCommon()
        {
            //Common 1 is used by default when only one common is available
            return 1;
        }

        public Task<int> GetCommonAsync(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(GetCommon());
        }
    }
}
