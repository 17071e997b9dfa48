/*
 * Exercises each module view model kind against simulated instruments, either found by hardware
 * detection or built by hand. The Run helper connects a ModuleControllerViewModel the way the
 * device list does and passes the controller, the instrument and a dialog recorder to the test
 * body. It disconnects again in a finally block. Each test drives commands on the view models,
 * then reads the instrument back through its own async getters and compares both sides.
 * Ui.WaitUntil polls wherever a value reaches the view model only through the running monitor.
 * RecordingDialogService collects user-facing errors, so a test can require none, or exactly one
 * with a given text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cybevel.Hardware.Devices.Attenuation;
using Cybevel.Hardware.Devices.General;
using Cybevel.Hardware.Devices.Modular;
using Cybevel.Hardware.Devices.Modular.Modules;
using Cybevel.Hardware.Devices.Modular.Modules.Attenuation;
using Cybevel.Hardware.Devices.Modular.Modules.Polarization;
using Cybevel.Hardware.Devices.Modular.Modules.Source;
using Cybevel.Hardware.Devices.Polarization;
using Cybevel.Hardware.Devices.Power;
using Cybevel.Hardware.Devices.Source;
using Cybevel.Hardware.Devices.Switching;
using Cybevel.Hardware.Services;
using Cybevel.Hardware.Simulation;
using CommunityToolkit.Mvvm.Messaging;
using XNDashboard.Messages;
using XNDashboard.Runners.State;
using XNDashboard.ViewModels.DeviceViewModels;
using XNDashboard.ViewModels.DeviceViewModels.Modules;
using Xunit;

namespace XNDashboard.Tests
{
    /// <summary>
    /// The module jobs, driven through a connected ModuleControllerViewModel over the simulated instruments and
    /// checked against what the instrument then reports.
    /// </summary>
    public class ModuleTests
    {
        /// <summary>
        /// Connects the detected instrument of kind T (or the one given) as the device list does, runs the body while
        /// the monitor runs, then disconnects.
        /// </summary>
        private static void Run<T>(Func<ModuleControllerViewModel, T, RecordingDialogService, Task> body, T instrument = null)
            where T : class, IModuleController => Ui.Run(async () =>
        {
            // When no instrument is passed in, detection runs and the first instrument of kind T
            // is used; First throws if detection finds none.
            instrument ??= (await new HardwareDetectionService().DetectHardwareAsync()).OfType<T>().First();
            var dialogs = new RecordingDialogService();
            var controller = new ModuleControllerViewModel(instrument, null, dialogs);
            // Connecting starts the monitor that later pushes instrument readings into the module
            // view models, which is why several tests poll instead of asserting at once.
            await Connection.ConnectAsync(controller);
            try
            {
                await body(controller, instrument, dialogs);
            }
            finally
            {
                // This sits in finally, so an assertion that fails inside the body still
                // disconnects the instrument.
                await Connection.DisconnectAsync(controller);
            }
        });

        /// <summary>
        /// Absolute tolerance of 0.01, and a null reading is never near: Near(-9.995, -10) is true
        /// because 0.005 &lt; 0.01, while Near(null, -10) is false.
        /// </summary>
        private static bool Near(double? value, double expected) => value is double v && Math.Abs(v - expected) < 0.01;

        [Fact]
        public void SwitchModuleMovesToChannelAndCommon() => Run<IOSX>(async (controller, osx, dialogs) =>
        {
            // Every module of the detected switch instrument must get a switch view model; Cast
            // throws if any does not.
            var switches = controller.Modules.Cast<SwitchModuleViewModel>().ToList();
            // Compared position by position, so this also proves the view models keep the
            // instrument's module order, which the index lookup below relies on.
            Assert.Equal(osx.Modules.Select(module => module.NumberOfCommons > 1), switches.Select(s => s.HasMultipleCommons));
            // Single requires exactly one module with more than one common.
            var twoCommons = switches.Single(s => s.HasMultipleCommons);
            var module = osx.Modules[switches.IndexOf(twoCommons)];

            // Channel first, then common, so the final state checks both moves together rather
            // than one overwriting the other.
            await twoCommons.SwitchToChannelCommand.ExecuteAsync(3);
            await twoCommons.SwitchToCommonCommand.ExecuteAsync(2);

            Assert.Equal((3, 2), (await module.GetChannelAsync(), await module.GetCommonAsync()));
            Assert.Equal((3, 2), (twoCommons.ActiveChannel, twoCommons.ActiveCommon));
            // Exactly one channel entry and one common entry may be flagged active after the move.
            Assert.Equal(3, twoCommons.Channels.Single(c => c.IsActiveChannel).Channel);
            Assert.Equal(2, twoCommons.Commons.Single(c => c.IsActiveCommon).Common);
            Assert.Empty(dialogs.Errors);
        });

        [Fact]
        public void AModuleOperationBeforeTheFirstRefreshMarksTheControllerBusy() => Ui.Run(async () =>
        {
            // The controller is built but never connected, so no refresh has run when the messages
            // arrive.
            var osx = (await new HardwareDetectionService().DetectHardwareAsync()).OfType<IOSX>().First();
            var controller = new ModuleControllerViewModel(osx, null, new RecordingDialogService());
            await osx.InitializeAsync();

            // The busy flag is driven by the messenger's start and finish messages for one of the
            // controller's modules, not by polling the instrument.
            WeakReferenceMessenger.Default.Send(new ModuleOperationStartedMessage(osx.Modules[0], EModuleOperation.ChangingChannel));
            Assert.True(controller.IsBusy);
            WeakReferenceMessenger.Default.Send(new ModuleOperationFinishedMessage(osx.Modules[0], EModuleOperation.ChangingChannel));
            Assert.False(controller.IsBusy);
            osx.Uninitialize();
        });

        [Fact]
        public void ModuleCommandRefusedByTheInstrumentShowsAnErrorAndEndsTheOperation() => Run<IOSX>(async (controller, osx, dialogs) =>
        {
            var oneByEight = (SwitchModuleViewModel)controller.Modules[0];

            // Channel 9 is refused by the instrument for this first module, so the command must
            // surface the error rather than throw.
            await oneByEight.SwitchToChannelCommand.ExecuteAsync(9);

            Assert.Equal("An error occurred switching Module 1 to channel 9.", Assert.Single(dialogs.Errors));
            // The refused move leaves the module on channel 1, and both the module's and the
            // controller's busy flags are cleared afterwards.
            Assert.Equal(1, await osx.Modules[0].GetChannelAsync());
            Assert.False(oneByEight.IsSwitchingChannel);
            Assert.False(controller.IsBusy);
        });

        [Fact]
        public void AttenuatorModuleAttenuatesTogglesBeamBlockAndAppliesWavelength() => Run<IOVA>(async (controller, ova, dialogs) =>
        {
            var attenuator = controller.Modules.OfType<AttenuatorModuleViewModel>().Single();
            var module = (IAttenuatorModule)ova.Modules[0];
            // The view model copies the module's wavelength limits unchanged.
            Assert.Equal((module.MinimumWavelength, module.MaximumWavelength), (attenuator.MinimumWavelength, attenuator.MaximumWavelength));
            // Attenuate adds a step to the last reading, so the test waits for that reading before
            // stepping.
            await Ui.WaitUntil(() => attenuator.CurrentAttenuation != null);

            await attenuator.AttenuateCommand.ExecuteAsync(2.5);
            await attenuator.AttenuateCommand.ExecuteAsync(1.25);
            // Steps accumulate from 0: 0 + 2.5 = 2.5, then 2.5 + 1.25 = 3.75.
            Assert.Equal(3.75, await module.GetAttenuationAsync());
            Assert.Equal(3.75, attenuator.CurrentAttenuation);

            await attenuator.ToggleBeamBlockCommand.ExecuteAsync(null);
            Assert.Equal(EBeamBlockState.Blocked, await module.GetBeamBlockStateAsync());
            // The view model's flag is polled rather than asserted right away, so the second
            // toggle starts from a blocked state the view model has seen.
            await Ui.WaitUntil(() => attenuator.IsBeamBlockActive);
            await attenuator.ToggleBeamBlockCommand.ExecuteAsync(null);
            Assert.Equal(EBeamBlockState.Unblocked, await module.GetBeamBlockStateAsync());

            // Opening settings fills NewSettings with the module's current values as text, here
            // the wavelength "1550".
            attenuator.ChangeSettingsCommand.Execute(null);
            var settings = (NewAttenuatorModuleSettingsViewModel)attenuator.NewSettings;
            Assert.Equal("1550", settings.Wavelength);
            settings.Wavelength = "1310";
            Assert.True(settings.ApplySettingsCommand.CanExecute(null));
            await settings.ApplySettingsCommand.ExecuteAsync(null);
            Assert.Equal(1310, await module.GetWavelengthAsync());
            Assert.Equal(1310, attenuator.CurrentWavelength);
            Assert.Empty(dialogs.Errors);
        });

        [Fact]
        public void AttenuatorClampsStepsWaitsForAReadingAndRejectsBadWavelengths() => Run<IOVA>(async (controller, ova, dialogs) =>
        {
            var module = (IAttenuatorModule)ova.Modules[0];
            // A view model that has had no reading yet has no attenuation to add a step to.
            var unread = (AttenuatorModuleViewModel)new ModuleViewModelFactory(new SemaphoreSlim(1, 1), dialogs).CreateModuleViewModel(module);
            // The step of 5 is dropped: nothing is sent and the instrument stays at 0.
            await unread.AttenuateCommand.ExecuteAsync(5);
            Assert.Null(unread.CurrentAttenuation);
            Assert.Equal(0, await module.GetAttenuationAsync());

            var attenuator = controller.Modules.OfType<AttenuatorModuleViewModel>().Single();
            await Ui.WaitUntil(() => attenuator.CurrentAttenuation != null);
            // A step past the top clamps to MaximumAttenuation on both the instrument and the view
            // model.
            await attenuator.AttenuateCommand.ExecuteAsync(100);
            Assert.Equal(module.MaximumAttenuation, await module.GetAttenuationAsync());
            Assert.Equal(module.MaximumAttenuation, attenuator.CurrentAttenuation);
            // From the maximum, a step of -100 clamps at 0 instead of going negative.
            await attenuator.AttenuateCommand.ExecuteAsync(-100);
            Assert.Equal(0, await module.GetAttenuationAsync());

            var settings = (NewAttenuatorModuleSettingsViewModel)attenuator.NewSettings;
            // Each bad entry must produce exactly one validation error and disable apply; 1259 and
            // 1651 lie just outside, and "15x0" does not parse.
            foreach (var (wavelength, error) in new[] { ("1259", "Wavelength out of range."), ("1651", "Wavelength out of range."), ("15x0", "Invalid wavelength format.") })
            {
                settings.Wavelength = wavelength;
                Assert.Equal(error, Assert.Single(settings.GetErrors(null).Cast<string>()));
                Assert.False(settings.ApplySettingsCommand.CanExecute(null));
            }
            // 1650 passes, so the upper wavelength limit is inclusive.
            settings.Wavelength = "1650";
            Assert.True(settings.ApplySettingsCommand.CanExecute(null));
        });

        [Fact]
        public void PowerMeterModuleReadsDarksReferencesAndAppliesSettings() => Run<IOPM>(async (controller, opm, dialogs) =>
        {
            var meter = controller.Modules.OfType<OPMModuleViewModel>().First();
            var module = (SimulatedOPMModule)opm.Modules[0];
            // The meter starts at -10, and the first readings also set the running minimum and
            // maximum to -10.
            await Ui.WaitUntil(() => Near(meter.CurrentValue, -10) && Near(meter.CurrentMinimumValue, -10) && Near(meter.CurrentMaximumValue, -10));
            // Clearing resets both extremes to null until later readings fill them again.
            meter.ClearMinMaxCommand.Execute(null);
            Assert.Null(meter.CurrentMinimumValue);
            Assert.Null(meter.CurrentMaximumValue);

            // Below the detector's dark power the reading shows that power until the detector is darked.
            module.InputPower = -200;
            // With input at -200 the meter still shows about -90 before darking.
            await Ui.WaitUntil(() => Near(meter.CurrentValue, -90));
            await meter.DarkDetectorCommand.ExecuteAsync(null);
            await Ui.WaitUntil(() => Near(meter.CurrentValue, -200));

            // Input returns to -10 before referencing, so that power becomes the reference.
            module.InputPower = -10;
            await meter.ReferenceDetectorCommand.ExecuteAsync(null);
            Assert.Equal(EReadingMode.dB, await module.GetReadingModeAsync());
            Assert.Equal(EReadingMode.dB, meter.ReadingMode);
            // After referencing at -10 the meter reads relative to it in dB: -10 - (-10) = 0.
            await Ui.WaitUntil(() => Near(meter.CurrentValue, 0));

            meter.ChangeSettingsCommand.Execute(null);
            var settings = (NewOPMModuleSettingsViewModel)meter.NewSettings;
            // The reading modes and resolutions are offered in this fixed order with these labels.
            Assert.Equal(new[] { "Power (dBm)", "Power (W)", "IL (dB)" }, settings.ReadingModes.Select(mode => mode.Text));
            Assert.Equal(new[] { "0.1", "0.01", "0.001" }, settings.Resolutions.Select(resolution => resolution.Text));
            // The settings load the current state, including the dB mode the reference just set.
            Assert.Equal(("1550", EReadingMode.dB, EResolution.Digits3, "100"),
                (settings.Wavelength, settings.SelectedReadingMode.ReadingMode, settings.SelectedResolution.Resolution, settings.AveragingTime));
            settings.Wavelength = "1310";
            settings.SelectedReadingMode = settings.ReadingModes.Single(mode => mode.ReadingMode == EReadingMode.Watt);
            settings.SelectedResolution = settings.Resolutions.Single(resolution => resolution.Resolution == EResolution.Digits4);
            settings.AveragingTime = "250";
            Assert.True(settings.ApplySettingsCommand.CanExecute(null));
            await settings.ApplySettingsCommand.ExecuteAsync(null);

            // All four settings reach the instrument in one apply, and 200 checks that the view
            // model shows the same values.
            Assert.Equal((1310, EReadingMode.Watt, EResolution.Digits4, 250.0),
                (await module.GetWavelengthAsync(), await module.GetReadingModeAsync(), await module.GetResolutionAsync(), await module.GetAveragingTimeAsync()));
            Assert.Equal((1310, EReadingMode.Watt, EResolution.Digits4, 250.0), (meter.CurrentWavelength, meter.ReadingMode, meter.Resolution, meter.AveragingTime));
            Assert.Empty(dialogs.Errors);
        });

        [Fact]
        public void PowerMeterScalesWattsToTheirUnitAndValidatesSettings() => Run<IOPM>(async (controller, opm, dialogs) =>
        {
            var meter = controller.Modules.OfType<OPMModuleViewModel>().First();
            var module = (SimulatedOPMModule)opm.Modules[0];
            // The mode is changed on the module directly, so the view model learns of Watt only
            // from the monitor; the wait below includes that condition.
            await module.SetReadingModeAsync(EReadingMode.Watt);
            // Each power is exactly one unit of a different scale: 0 dBm is 1 mW, -30 dBm is 0.001
            // mW = 1 µW, and -60 dBm is 1 nW, so the value stays near 1 while the unit changes.
            foreach (var (power, unit) in new[] { (0.0, "mW"), (-30.0, "µW"), (-60.0, "nW") })
            {
                module.InputPower = power;
                await Ui.WaitUntil(() => meter.ReadingMode == EReadingMode.Watt && meter.ReadingModeUnit == unit && Near(meter.CurrentValue, 1));
            }
            // The minimum and maximum keep the unit they were read in.
            Assert.Equal("nW", meter.MinimumValueReadingModeUnit);
            // Both extremes show the number 1; the minimum was read at -60 dBm and the maximum at
            // 0 dBm, so only the stored units tell them apart.
            Assert.Equal("mW", meter.MaximumValueReadingModeUnit);
            Assert.True(Near(meter.CurrentMinimumValue, 1) && Near(meter.CurrentMaximumValue, 1));

            meter.ChangeSettingsCommand.Execute(null);
            var settings = (NewOPMModuleSettingsViewModel)meter.NewSettings;
            // Each row makes only one field bad, so exactly one error is expected and apply stays
            // disabled.
            foreach (var (wavelength, averagingTime, error) in new[]
            {
                ("799", "100", "Wavelength out of range."), ("15x0", "100", "Invalid wavelength format."),
                ("1550", "10001", "Averaging time out of range."), ("1550", "fast", "Invalid averaging time format."),
            })
            {
                settings.Wavelength = wavelength;
                settings.AveragingTime = averagingTime;
                Assert.Equal(error, Assert.Single(settings.GetErrors(null).Cast<string>()));
                Assert.False(settings.ApplySettingsCommand.CanExecute(null));
            }
            // The loop ends with wavelength "1550" and averaging "fast"; fixing only the averaging
            // to 10000 enables apply, so 10000 is inside the limit while 10001 is not.
            settings.AveragingTime = "10000";
            Assert.True(settings.ApplySettingsCommand.CanExecute(null));
        });

        [Fact]
        public void PolarizationControllerModuleSwitchesState() => Run<IXCS>(async (controller, xcs, dialogs) =>
        {
            var polarization = controller.Modules.OfType<PolarizationControllerModuleViewModel>().Single();
            // Module view models sit at the same index as the instrument's modules, so the
            // position found among view models picks the matching module.
            var module = (IPolarizationControllerModule)xcs.Modules[controller.Modules.IndexOf(polarization)];

            await polarization.SwitchToStateCommand.ExecuteAsync(EPolarizationState.RHC);

            Assert.Equal(EPolarizationState.RHC, await module.GetPolarizationStateAsync());
            Assert.Equal(EPolarizationState.RHC, polarization.ActiveState);
            Assert.Equal(EPolarizationState.RHC, polarization.States.Single(state => state.IsActiveState).State);
        });

        [Fact]
        public void SourceModuleSwitchesAllSourcesTogglesOneAndAppliesItsPower() => Run<IXCS>(async (controller, xcs, dialogs) =>
        {
            // The entries are read alike under a culture with a decimal comma.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            var source = controller.Modules.OfType<SourceModuleViewModel>().Single();
            // The first sub-module's busy changes are recorded, and States reads every source's
            // state concurrently from the instrument.
            var module = (SourceModuleWithCaseTemperature)xcs.Modules[controller.Modules.IndexOf(source)];
            var first = source.SubModules[0];
            var busy = new List<bool>();
            first.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(first.OperationInProgress)) busy.Add(first.OperationInProgress); };
            Task<ESourceState[]> States() => Task.WhenAll(module.Sources.Select(s => s.GetSourceStateAsync()));

            await source.EnableAllCommand.ExecuteAsync(null);
            Assert.Equal(new[] { ESourceState.On, ESourceState.On }, await States());
            // An operation on the parent module marks its sub-modules busy while it runs.
            Assert.Equal(new[] { true, false }, busy);
            // The expected temperatures come from the instrument, then the test waits until the
            // monitor has brought all of them into the view models.
            var temperature = await ((SourceSubModuleWithTemperatureControl)module.Sources[0]).GetTemperatureAsync();
            var caseTemperature = await module.GetCaseTemperatureAsync();
            await Ui.WaitUntil(() => source.SubModules.All(s => s.Enabled) && first.Temperature == temperature && source.CaseTemperature == caseTemperature);

            await source.DisableAllCommand.ExecuteAsync(null);
            Assert.Equal(new[] { ESourceState.Off, ESourceState.Off }, await States());
            await Ui.WaitUntil(() => source.SubModules.All(s => !s.Enabled));

            // Toggling acts only on the first source, and its Enabled flag is already set when the
            // command returns, with no wait needed.
            await first.ToggleCommand.ExecuteAsync(null);
            Assert.Equal(new[] { ESourceState.On, ESourceState.Off }, await States());
            Assert.True(first.Enabled);

            first.ChangeSettingsCommand.Execute(null);
            var settings = (NewSourceModuleSettingsViewModel)first.NewSettings;
            // The settings load the first source's current power as "50".
            Assert.Equal("50", settings.Power);
            // Typed with a decimal point while the culture uses a comma, and still applied as
            // 42.5.
            settings.Power = "42.5";
            settings.Temperature = "30";
            Assert.True(settings.ApplySettingsCommand.CanExecute(null));
            await settings.ApplySettingsCommand.ExecuteAsync(null);
            Assert.Equal(42.5, await module.Sources[0].GetPowerLevelAsync());
            Assert.Equal(30, await ((SourceSubModuleWithTemperatureControl)module.Sources[0]).GetTemperatureAsync());
            Assert.Equal(42.5, first.PowerLevel);
            // Reopening the settings after apply must show the applied power and temperature as
            // "42.5" and "30".
            first.ChangeSettingsCommand.Execute(null);
            Assert.Equal(("42.5", "30"), (settings.Power, settings.Temperature));
            Assert.Empty(dialogs.Errors);
        });

        [Fact]
        public void TypingSourceSettingsReQueriesApply() => Run<IXCS>((controller, xcs, dialogs) =>
        {
            // The second source has no temperature control, so its settings load without a temperature.
            var sub = controller.Modules.OfType<SourceModuleViewModel>().Single().SubModules[1];
            sub.ChangeSettingsCommand.Execute(null);
            var settings = (NewSourceModuleSettingsViewModel)sub.NewSettings;
            var canApply = new List<bool>();
            // Each CanExecuteChanged records whether apply is allowed at that moment, so the list
            // shows how many times it was raised and in which order.
            settings.ApplySettingsCommand.CanExecuteChanged += (_, _) => canApply.Add(settings.ApplySettingsCommand.CanExecute(null));
            settings.Power = "40";
            settings.Temperature = "25";
            // Exactly two notifications: apply stays refused after the power alone and becomes
            // allowed once a temperature is entered.
            Assert.Equal(new[] { false, true }, canApply);
            // The body is synchronous, so it returns a completed task.
            return Task.CompletedTask;
        });

        [Fact]
        public void SourcePowerIsValidatedAndSetInDbmOnAnXallXTMContinuousModule()
        {
            // A hand-built XCS with one continuous source module of a single 1550 sub-module;
            // passing it to Run skips detection.
            var xcs = new SimulatedDeviceFactory().CreateSimulatedXCS("30000001", new List<IModuleInformation>
            {
                new SimulatedSourceModuleInformation
                {
                    ModuleType = ESourceModuleType.XallXTMContinuous,
                    SubModules = { new DiscreteSourceSubModuleInformation(1550, new FiberInformation(EFiberType.Silica, ECoreSize.Standard)) },
                },
            }, null);
            Run<IXCS>(async (controller, _, dialogs) =>
            {
                var sub = controller.Modules.OfType<SourceModuleViewModel>().Single().SubModules.Single();
                // NewSettings is read without opening the settings first, so it already exists
                // once the controller is connected.
                var settings = (NewSourceModuleSettingsViewModel)sub.NewSettings;
                // Each entry fails one rule: a non-numeric unit text, three decimal places, two
                // points, and two values above the allowed power.
                foreach (var (power, error) in new[]
                {
                    ("dBm", "PowerLevel is required."), ("22.125", "PowerLevel must have a maximum of two decimal places"),
                    ("2.2.5", "PowerLevel must be a number."), ("100.5", "PowerLevel out of range."), ("25", "PowerLevel out of range."),
                })
                {
                    settings.Power = power;
                    Assert.Equal(error, Assert.Single(settings.GetErrors(null).Cast<string>()));
                    Assert.False(settings.ApplySettingsCommand.CanExecute(null));
                }

                settings.Power = "22.5";
                // This module type takes power in dBm, and 22.5 passes every rule that 25 and
                // 100.5 break.
                Assert.Equal("dBm", settings.PowerUnit);
                Assert.True(settings.ApplySettingsCommand.CanExecute(null));
                await settings.ApplySettingsCommand.ExecuteAsync(null);
                var source = ((ISourceModule)xcs.Modules[0]).Sources[0];
                // The applied value is read back as absolute power, not as a power level.
                Assert.Equal(22.5, await source.GetAbsolutePowerAsync());
                // The view model shows the new absolute power only after the monitor reports it.
                await Ui.WaitUntil(() => sub.AbsolutePower == 22.5);
                Assert.Empty(dialogs.Errors);

                // The power text follows a new absolute power.
                var shown = new List<string>();
                sub.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(sub.FormattedPowerString)) shown.Add(sub.FormattedPowerString); };
                // A state update with an absolute power of 23 reformats the text with one decimal
                // and the dBm unit.
                sub.UpdateState(new SourceSubModuleStateUpdate(sub.Index, double.NaN, ESourceState.On, 23));
                Assert.Equal("23.0 dBm", shown.Last());
            }, xcs);
        }
    }
}
