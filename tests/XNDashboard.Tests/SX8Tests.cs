/*
 * Checks the SX8 view model over the simulated GPIB bus, reaching it the way the application does.
 * A HardwareViewModel refresh over the simulated and legacy detection services must list exactly
 * one SX8. The helpers build on each other: DetectAsync finds it, ConnectAsync connects it, and
 * ChangeAddressAsync runs the fire-and-forget address command, then waits until it has finished.
 * Tests that move the shared instrument move it back before disconnecting.
 */
using System.Linq;
using System.Threading.Tasks;
using CommunicationsLib;
using Cybevel.Hardware.Services;
using XNDashboard.Hardware.Legacy;
using XNDashboard.Services;
using XNDashboard.Settings.Application;
using XNDashboard.ViewModels;
using XNDashboard.ViewModels.DeviceViewModels;
using Xunit;

namespace XNDashboard.Tests
{
    /// <summary>
    /// The SX8 on the simulated GPIB bus (stubs/CommunicationsLib) answers at bus address 5 with
    /// serial 80001, firmware 3.13 and two modules of 8 and 4 channels. The bus is process-wide,
    /// so a test that moves the instrument or its command set puts it back through the driver.
    /// </summary>
    public class SX8Tests
    {
        private static async Task<SX8ViewModel> DetectAsync(RecordingDialogService dialogs)
        {
            var manager = new HardwareManagerService(new SimulatedHardwareDetectionService(), new LegacyHardwareDetectionService());
            var hardware = new HardwareViewModel(new StationSettings(), manager, null, dialogs);
            // Execute starts the refresh without awaiting it, so completion is detected by polling
            // IsRefreshing.
            hardware.RefreshDevicesCommand.Execute(null);
            await Ui.WaitUntil(() => !hardware.IsRefreshing);
            // Single fails if the refresh lists no SX8 or more than one.
            return hardware.Devices.OfType<SX8ViewModel>().Single();
        }

        private static async Task<SX8ViewModel> ConnectAsync(RecordingDialogService dialogs)
        {
            var sx8 = await DetectAsync(dialogs);
            await Connection.ConnectAsync(sx8);
            return sx8;
        }

        private static async Task ChangeAddressAsync(SX8ViewModel sx8, string address)
        {
            sx8.NewAddress = address;
            // The command is not awaited, so the helper returns only once ChangingAddress has
            // dropped.
            sx8.ChangeAddressCommand.Execute(null);
            await Ui.WaitUntil(() => !sx8.ChangingAddress);
        }

        [Fact]
        public void RefreshListsTheSX8AndConnectReadsModulesAddressAndCommandSet() => Ui.Run(async () =>
        {
            var dialogs = new RecordingDialogService();
            var sx8 = await DetectAsync(dialogs);
            // Detection alone supplies serial number and address as text; the view model is not
            // yet connected.
            Assert.Equal(("80001", "5", false), (sx8.SerialNumber, sx8.Address, sx8.IsConnected));

            await Connection.ConnectAsync(sx8);

            Assert.Equal(new[] { 1, 2 }, sx8.Modules.Select(m => m.Index));
            // Channel 0 (none) to the module's last channel.
            Assert.Equal(new[] { 9, 5 }, sx8.Modules.Select(m => m.Channels.Count));
            // The numeric address and the command set are only known after connecting.
            Assert.Equal(5, sx8.GPIBAddress);
            Assert.True(sx8.HasCommandSetSupport);
            Assert.Equal(ECommandSet.SX, sx8.CommandSet);
            Assert.Empty(dialogs.Errors);
            await Connection.DisconnectAsync(sx8);
        });

        [Fact]
        public void SwitchingMovesTheModuleAndTheMonitorFollowsTheInstrument() => Ui.Run(async () =>
        {
            var sx8 = await ConnectAsync(new RecordingDialogService());
            var device = (ISX8)sx8.Device;
            // Modules[1] is the second module, which the instrument addresses as module 2.
            var module = sx8.Modules[1];

            await module.SwitchToChannelCommand.ExecuteAsync(3);
            Assert.Equal(3, module.ActiveChannel);
            Assert.Equal(3, await device.GetModuleChannelAsync(2));

            // Moved behind the view model's back, as from the front panel.
            await device.ChangeModuleChannelAsync(2, 4);
            // The monitor picks up the change made on the instrument without any command from the
            // view model.
            await Ui.WaitUntil(() => module.ActiveChannel == 4);
            await Connection.DisconnectAsync(sx8);
        });

        [Fact]
        public void ChangeAddressMovesTheInstrumentAndItStillAnswers() => Ui.Run(async () =>
        {
            var dialogs = new RecordingDialogService();
            var sx8 = await ConnectAsync(dialogs);

            await ChangeAddressAsync(sx8, "12");
            Assert.Equal((12, "12"), (sx8.GPIBAddress, sx8.Address));
            // Switching still works after the move, so the driver now talks to address 12.
            await sx8.Modules[0].SwitchToChannelCommand.ExecuteAsync(2);
            Assert.Equal(2, sx8.Modules[0].ActiveChannel);

            // The instrument goes back to 5 so later tests find it where detection expects it.
            await ChangeAddressAsync(sx8, "5");
            Assert.Equal(5, sx8.GPIBAddress);
            Assert.Empty(dialogs.Errors);
            await Connection.DisconnectAsync(sx8);
        });

        [Fact]
        public void InvalidAddressIsAValidationErrorAndAFailedChangeKeepsTheOldAddress() => Ui.Run(async () =>
        {
            var dialogs = new RecordingDialogService();
            var sx8 = await ConnectAsync(dialogs);

            // "x" is a validation error and blocks the command; "30" clears the error and enables
            // it.
            sx8.NewAddress = "x";
            Assert.True(sx8.HasErrors);
            Assert.False(sx8.ChangeAddressCommand.CanExecute(null));
            sx8.NewAddress = "30";
            Assert.False(sx8.HasErrors);
            Assert.True(sx8.ChangeAddressCommand.CanExecute(null));

            // 31 is not stopped by validation, since the command runs, but the change fails, one
            // error is shown and the old address 5 is kept.
            await ChangeAddressAsync(sx8, "31");
            Assert.Equal(new[] { "Could not change GPIB address." }, dialogs.Errors);
            Assert.Equal((5, "5", false), (sx8.GPIBAddress, sx8.Address, sx8.HasErrors));
            await Connection.DisconnectAsync(sx8);
        });

        [Fact]
        public void ChangeCommandSetSetsAndReadsBackOnlyWithSupport() => Ui.Run(async () =>
        {
            var sx8 = await DetectAsync(new RecordingDialogService());
            // Support is known only once the firmware has been read.
            Assert.False(sx8.ChangeCommandSetCommand.CanExecute(ECommandSet.SBSC));

            await Connection.ConnectAsync(sx8);
            Assert.True(sx8.ChangeCommandSetCommand.CanExecute(ECommandSet.SBSC));

            // SBSC is set and then SX again, so the shared instrument ends on its starting command
            // set; each change is checked in the view model and on the device.
            foreach (var commandSet in new[] { ECommandSet.SBSC, ECommandSet.SX })
            {
                sx8.ChangeCommandSetCommand.Execute(commandSet);
                await Ui.WaitUntil(() => !sx8.ChangingCommandSet);
                Assert.Equal(commandSet, sx8.CommandSet);
                Assert.Equal(commandSet, ((ISX8)sx8.Device).GetCommandSet());
            }
            await Connection.DisconnectAsync(sx8);
        });

        [Fact]
        public void ConnectWhereNothingAnswersShowsTheErrorAndStaysNotConnected() => Ui.Run(async () =>
        {
            var dialogs = new RecordingDialogService();
            // Built directly at address 29, where nothing on the simulated bus answers, skipping
            // detection.
            var sx8 = new SX8ViewModel(new SX8("29", "80001", typeof(GPIBIO)), null, dialogs);

            sx8.ConnectCommand.Execute(null);
            // The wait needs both the error and the end of the busy state, so the assertions run
            // only after the failed connect has fully finished.
            await Ui.WaitUntil(() => dialogs.Errors.Count > 0 && !sx8.IsBusy);

            Assert.Equal(new[] { "An error occurred establishing a connection with SX8- 80001 or with initializing the device." }, dialogs.Errors);
            Assert.True(sx8.IsNotConnected);
        });
    }
}
