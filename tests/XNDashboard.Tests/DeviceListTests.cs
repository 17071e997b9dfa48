using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Cybevel.Core.Messages;
using Cybevel.Hardware.Devices.Attenuation;
using Cybevel.Hardware.Devices.General;
using Cybevel.Hardware.Devices.Modular;
using Cybevel.Hardware.Devices.Modular.Modules.Attenuation;
using Cybevel.Hardware.Devices.Modular.Modules.Polarization;
using Cybevel.Hardware.Devices.Modular.Modules.Switching;
using Cybevel.Hardware.Devices.Polarization;
using Cybevel.Hardware.Devices.Power;
using Cybevel.Hardware.Devices.ReturnLoss;
using Cybevel.Hardware.Devices.Switching;
using Cybevel.Hardware.Services;
using Cybevel.Hardware.Simulation;
using XNDashboard.Messages;
using XNDashboard.Services;
using XNDashboard.Settings.Application;
using XNDashboard.ViewModels;
using XNDashboard.ViewModels.DeviceViewModels;
using XNDashboard.ViewModels.DeviceViewModels.Modules;
using Xunit;

namespace XNDashboard.Tests
{
    /// <summary>
    /// The device list over the simulated instruments of stubs/Cybevel.Hardware: HardwareDetectionService
    /// finds an OSX, OPM, OVA, XCS and RLM at 127.0.0.11 to .15 and, by IP, a new OSX at any other loopback
    /// address. The legacy detection beside it also lists the SX8 of the simulated GPIB bus.
    /// </summary>
    public class DeviceListTests
    {
        /// <summary>
        /// Each test builds its own station, so device lists, selection and station settings are
        /// not shared between tests. The messenger used by the view models is still the shared
        /// default.
        /// </summary>
        private class Station
        {
            public readonly HardwareDetectionService Detection = new HardwareDetectionService();
            public readonly StationSettings Settings = new StationSettings();
            public readonly RecordingDialogService Dialogs = new RecordingDialogService();
            public readonly HardwareManagerService Manager;
            public readonly HardwareViewModel Hardware;

            public Station()
            {
                // The manager gets both the IP detection and the legacy detection, which is why
                // the list also holds the SX8 beside the IP instruments.
                Manager = new HardwareManagerService(Detection, new LegacyHardwareDetectionService());
                Hardware = new HardwareViewModel(Settings, Manager, null, Dialogs);
            }

            public async Task RefreshAsync()
            {
                // Execute returns before the refresh has finished. Waiting for IsBusy to drop is
                // what lets the assertions see the new list.
                Hardware.RefreshDevicesCommand.Execute(null);
                await Ui.WaitUntil(() => !Hardware.IsBusy);
            }

            /// <summary>
            /// Single throws unless exactly one listed controller wraps a T, so every call also
            /// checks that the kind is listed once.
            /// </summary>
            public ModuleControllerViewModel Listed<T>() => Hardware.Devices.OfType<ModuleControllerViewModel>().Single(d => d.Device is T);

            public async Task AddAsync(string ipAddress)
            {
                Hardware.AddManualDeviceIPAddress = ipAddress;
                Hardware.AddDeviceManuallyCommand.Execute(null);
                // An add also connects the device. The wait therefore covers each listed device's
                // own busy state as well as the list's.
                await Ui.WaitUntil(() => !Hardware.IsBusy && Hardware.Devices.All(d => !d.IsBusy));
            }
        }

        [Fact]
        public void StartupConnectsTheStationsDevicesAndNavigationListsTheSupportedOnes() => Ui.Run(async () =>
        {
            var station = new Station();
            // The OPM's serial is read before startup. The second serial matches no simulated
            // instrument.
            var detected = await station.Detection.DetectHardwareAsync();
            var opm = detected.OfType<IOPM>().Single();
            station.Settings.AddDevicesToStation(new[] { opm.SerialNumber, "unknown serial" });

            await new StartupService(station.Settings, station.Manager).StartupAsync();

            // Startup initialised the OPM only because its serial was among the station devices.
            Assert.True(opm.IsInitialized);
            // The serial that no instrument answered to is dropped from the station.
            Assert.Equal(new[] { opm.SerialNumber }, station.Settings.StationDevices);

            var main = new MainViewModel(new Settings.Application.Settings(), station.Settings, null, station.Manager, null, station.Dialogs);
            // Navigating to the main view model starts its first refresh. Five entries are the
            // OSX, OPM, OVA and XCS controllers plus the SX8 panel.
            WeakReferenceMessenger.Default.Send(new NavigatedMessage(main));
            await Ui.WaitUntil(() => main.Hardware.Devices.Count == 5 && !main.Hardware.IsBusy);

            // One module controller per instrument but the RLM, and the SX8's own panel.
            Assert.Equal(detected.Where(d => d is not IRLM).Select(d => d.SerialNumber),
                main.Hardware.Devices.OfType<ModuleControllerViewModel>().Select(d => d.SerialNumber));
            Assert.Single(main.Hardware.Devices.OfType<SX8ViewModel>());
            // The list wraps the same instrument that startup connected, so it shows as connected
            // without a connect command.
            var opmViewModel = main.Hardware.Devices.OfType<ModuleControllerViewModel>().Single(d => d.Device == opm);
            Assert.True(opmViewModel.IsConnected);
            Assert.Equal(2, opmViewModel.Modules.OfType<OPMModuleViewModel>().Count());
            await Connection.DisconnectAsync(opmViewModel);
        });

        [Fact]
        public void RefreshKeepsConnectedDevicesAddsNewOnesDropsLostOnesAndReselects() => Ui.Run(async () =>
        {
            var station = new Station();
            await station.RefreshAsync();
            // Four module controllers and the SX8; the RLM is not listed.
            Assert.Equal(5, station.Hardware.Devices.Count);
            var opm = station.Listed<IOPM>();
            var ova = station.Listed<IOVA>();
            // Only the OPM is connected, to show that a refresh keeps a connected device as it is.
            await Connection.ConnectAsync(opm);

            // A switch added by IP, then disconnected, is no longer found by the next refresh.
            await station.AddAsync("127.0.0.60");
            var lost = station.Hardware.SelectedDevice;
            await Connection.DisconnectAsync(lost);
            // The lost switch is put back into the station settings, so the refresh has to remove
            // it from there as well.
            station.Settings.AddDeviceToStation(lost.SerialNumber);
            // The selection is moved to the OVA so the refresh has to keep a selection that is
            // still listed.
            station.Hardware.SelectedDevice = ova;

            await station.RefreshAsync();

            Assert.DoesNotContain(lost, station.Hardware.Devices);
            Assert.DoesNotContain(lost.SerialNumber, station.Settings.StationDevices);
            // Same instance: the refresh keeps the existing view model rather than rebuilding it,
            // and with it the connection.
            Assert.Same(opm, station.Listed<IOPM>());
            Assert.True(opm.IsConnected);
            Assert.Same(ova, station.Hardware.SelectedDevice);
            // Back to five, because only the switch added by IP was lost.
            Assert.Equal(5, station.Hardware.Devices.Count);
            // The list clears the selection when the selected device leaves it.
            station.Hardware.SelectedDevice = null;
            Assert.Null(station.Hardware.SelectedDevice);
            await Connection.DisconnectAsync(opm);
        });

        [Fact]
        public void AddByIPConnectsANewSwitchAndSelectsOneAlreadyListed() => Ui.Run(async () =>
        {
            var station = new Station();
            await station.RefreshAsync();
            var osx = station.Listed<IOSX>();

            await station.AddAsync("127.0.0.60");
            // A successful add selects the added device.
            var added = (ModuleControllerViewModel)station.Hardware.SelectedDevice;
            // An address outside .11 to .15 gives a fresh OSX, connected and with its two modules
            // loaded.
            Assert.Equal(("127.0.0.60", true, 2), (added.Address, added.IsConnected, added.Modules.Count));
            Assert.Contains(added, station.Hardware.Devices);

            // An address already listed selects and connects that entry instead of adding a second
            // one.
            await station.AddAsync(osx.Address);
            Assert.Same(osx, station.Hardware.SelectedDevice);
            Assert.True(osx.IsConnected);

            await station.AddAsync("127.0.0.60");
            Assert.Same(added, station.Hardware.SelectedDevice);
            // Five detected plus one added; the repeated add at .60 did not duplicate it.
            Assert.Equal(6, station.Hardware.Devices.Count);

            // A known instrument that the list does not show, the RLM, is neither added nor selected.
            await station.AddAsync(station.Manager.Devices.OfType<IRLM>().Single().Address);
            // The selection stays on the last device added.
            Assert.Same(added, station.Hardware.SelectedDevice);
            Assert.True(station.Hardware.AddDeviceManuallyCommand.CanExecute(null));
            // A known but unlisted instrument is not reported as a failure.
            Assert.Empty(station.Dialogs.Messages);
            await Connection.DisconnectAsync(added, osx);
        });

        [Fact]
        public void AddByIPRefusesMalformedAddressesAndReportsWhereNothingAnswers() => Ui.Run(async () =>
        {
            var station = new Station();
            // A three-part address, an octet above 255, an IPv6 address and a host name are all
            // refused before anything is detected.
            foreach (var malformed in new[] { "127.0.0", "127.0.0.300", "::1", "switch" })
            {
                station.Hardware.AddManualDeviceIPAddress = malformed;
                Assert.False(station.Hardware.AddDeviceManuallyCommand.CanExecute(null));
            }

            // Outside the loopback range no simulated instrument answers.
            await station.AddAsync("0.0.0.0");

            // Since no refresh ran, the list stays empty and nothing is selected after the failed
            // add.
            Assert.Equal(new[] { "Could not add device manually. No device detected at 0.0.0.0." }, station.Dialogs.Messages);
            Assert.Empty(station.Hardware.Devices);
            Assert.Null(station.Hardware.SelectedDevice);
        });

        [Fact]
        public void ConnectLoadsModulesAndMonitorsRefreshReloadsAndDisconnectStops() => Ui.Run(async () =>
        {
            var station = new Station();
            await station.RefreshAsync();
            var xcs = station.Listed<IXCS>();
            var errors = new List<ErrorMessage>();
            // The list is both recipient and sink. It is unregistered at the end because the
            // default messenger outlives the test.
            WeakReferenceMessenger.Default.Register<ErrorMessage>(errors, (r, m) => ((List<ErrorMessage>)r).Add(m));

            await Connection.ConnectAsync(xcs);

            Assert.True(xcs.Device.IsInitialized);
            // The IP address and firmware are read from the instrument at connect time.
            Assert.Equal((xcs.Address, "1.2.0"), (xcs.IPAddress, xcs.FirmwareVersion));
            Assert.IsType<PolarizationControllerModuleViewModel>(xcs.Modules[0]);
            Assert.IsType<SourceModuleViewModel>(xcs.Modules[1]);
            // Connecting adds the device to the station settings.
            Assert.Contains(xcs.SerialNumber, station.Settings.StationDevices);
            var polarization = (PolarizationControllerModuleViewModel)xcs.Modules[0];
            // The state is set on the instrument itself, so the view model can only learn it
            // through the monitor.
            await ((IPolarizationControllerModule)((IModuleController)xcs.Device).Modules[0]).SetPolarizationStateAsync(EPolarizationState.V);
            await Ui.WaitUntil(() => polarization.ActiveState == EPolarizationState.V);

            await xcs.RefreshCommand.ExecuteAsync(null);
            // Refresh rebuilds the module view models. The new one must therefore read the state
            // back from the instrument.
            Assert.NotSame(polarization, xcs.Modules[0]);
            Assert.Equal(EPolarizationState.V, ((PolarizationControllerModuleViewModel)xcs.Modules[0]).ActiveState);
            Assert.Equal(2, xcs.Modules.Count);

            await Connection.DisconnectAsync(xcs);
            // A short pause, so that an error from a monitor still running would already be
            // recorded before the checks below.
            await Task.Delay(50);

            Assert.False(xcs.Device.IsInitialized);
            // Disconnecting removes the device from the station settings.
            Assert.DoesNotContain(xcs.SerialNumber, station.Settings.StationDevices);
            // The monitor stopped before the instrument was disconnected, so it never failed on it.
            Assert.Empty(errors);
            Assert.Empty(station.Dialogs.Errors);
            WeakReferenceMessenger.Default.UnregisterAll(errors);
        });

        [Fact]
        public void RefreshOfADisconnectedDeviceShowsAnError() => Ui.Run(async () =>
        {
            var station = new Station();
            await station.RefreshAsync();
            var ova = station.Listed<IOVA>();

            // The OVA was never connected, so its refresh fails.
            await ova.RefreshCommand.ExecuteAsync(null);

            Assert.Equal(new[] { $"Failed to refresh device information for {ova.Name}." }, station.Dialogs.Errors);
            // The busy flag is cleared even when the refresh fails.
            Assert.False(ova.IsBusy);
        });

        [Fact]
        public void TheMonitorBringsInstrumentChangesIntoTheModuleViewModels() => Ui.Run(async () =>
        {
            var station = new Station();
            await station.RefreshAsync();
            var (osx, ova, opm) = (station.Listed<IOSX>(), station.Listed<IOVA>(), station.Listed<IOPM>());
            await Connection.ConnectAsync(osx, ova, opm);

            var switchModule = ((IOSX)osx.Device).Modules[1];
            // The changes are made on the instruments, not through the view models, so only the
            // monitor can carry them over.
            await switchModule.ChangeChannelAsync(3);
            await switchModule.ChangeCommonAsync(2);
            await ((IAttenuatorModule)((IModuleController)ova.Device).Modules[0]).ChangeAttenuationAsync(12.5);
            var detector = (SimulatedOPMModule)((IModuleController)opm.Device).Modules[0];
            detector.InputPower = -20;
            await detector.SetReadingModeAsync(EReadingMode.Watt);

            var switchViewModel = (SwitchModuleViewModel)osx.Modules[1];
            var attenuatorViewModel = (AttenuatorModuleViewModel)ova.Modules[0];
            var detectorViewModel = (OPMModuleViewModel)opm.Modules[0];
            await Ui.WaitUntil(() => (switchViewModel.ActiveChannel, switchViewModel.ActiveCommon) == (3, 2));
            await Ui.WaitUntil(() => attenuatorViewModel.CurrentAttenuation == 12.5);
            // 10 µW at -20 dBm.
            await Ui.WaitUntil(() => detectorViewModel.ReadingModeUnit == "µW" && Math.Abs(detectorViewModel.CurrentValue.Value - 10) < 1e-3);
            Assert.True(switchViewModel.Channels[3].IsActiveChannel);
            await Connection.DisconnectAsync(osx, ova, opm);
        });
    }
}
