/*
 * Shows one module's live reading, its running minimum and maximum, and its current settings, and
 * runs reference and dark operations on it. Readings arrive through UpdateState or UpdateValue. In
 * Watt mode each value is rescaled to milliwatt, microwatt or nanowatt, and the minimum and
 * maximum keep their own units. Operation and settings changes travel as Messenger messages, and
 * every handler acts only when the message names this module. While a refresh or module operation
 * is flagged, incoming readings are dropped and the operation commands are disabled. The
 * SemaphoreSlim passed in is held for each reference or dark run and is also handed to the nested
 * settings editor.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Cybevel.Core.Presentation;
using Cybevel.Hardware.Devices.Modular.Modules.Power;
using Cybevel.Hardware.Devices.Power;
using System;
using System.Threading;
using System.Threading.Tasks;
using XNDashboard.Messages;
using XNDashboard.Runners.State;
using XNDashboard.Settings.Modules;

namespace XNDashboard.ViewModels.DeviceViewModels.Modules
{
    internal class OPMModuleViewModel : ModuleViewModel, IModuleWithWavelengthRangeViewModel, IModuleWithSettings<OPMModuleSettings>
    {
        private readonly IOPMModule opmModule;
        private readonly IDialogService dialogService;

        /// <summary>
        /// Null while nothing should be shown, such as after a refresh or operation starts, until
        /// the next reading arrives.
        /// </summary>
        private double? currentValue;
        private EReadingMode readingMode;
        /// <summary>
        /// Unit picked by the Watt scaling loop for CurrentValue. minimumValueWattUnit and
        /// maximumValueWattUnit record the unit each extreme had when it was stored, so the three
        /// can differ.
        /// </summary>
        private EWattUnit wattUnit;
        private EResolution resolution;
        private int minimumWavelength;
        private int maximumWavelength;
        private int currentWavelength;
        private double averagingTime;
        private double? currentMinimumValue;
        private double? currentMaximumValue;
        private EWattUnit minimumValueWattUnit;
        private EWattUnit maximumValueWattUnit;
        private bool changingModuleSettings;
        private bool moduleOperationInProgress;
        private readonly SemaphoreSlim hardwareLock;

        /// <summary>
        /// The editor shares this module, lock and dialog service, and is kept in step with the
        /// refresh and operation flags.
        /// </summary>
        private readonly NewOPMModuleSettingsViewModel newSettings;
        private RelayCommand changeSettingsCommand;
        private RelayCommand clearMinMaxCommand;
        private AsyncRelayCommand referenceDetectorCommand;
        private AsyncRelayCommand darkDetectorCommand;

        public OPMModuleViewModel(IOPMModule opmModule, SemaphoreSlim hardwareLock, IDialogService dialogService) : base(opmModule, hardwareLock, dialogService)
        {
            this.opmModule = opmModule;
            this.hardwareLock = hardwareLock;
            this.dialogService = dialogService;

            newSettings = new NewOPMModuleSettingsViewModel(opmModule, hardwareLock, dialogService);
            // Each handler receives the view model as r instead of capturing this. It gets every
            // message of its type, which is why the handlers check the module themselves.
            Messenger.Register<NewModuleSettingsMessage>(this, (r, m) => ((OPMModuleViewModel)r).HandleNewModuleSettingsMessage(m));
            Messenger.Register<ModuleOperationStartedMessage>(this, (r, m) => ((OPMModuleViewModel)r).HandleModuleOperationStartedMessage(m));
            Messenger.Register<ModuleOperationFinishedMessage>(this, (r, m) => ((OPMModuleViewModel)r).HandleModuleOperationFinishedMessage(m));
            Messenger.Register<ModuleOperationErrorMessage>(this, (r, m) => ((OPMModuleViewModel)r).HandleModuleOperationErrorMessage(m));

            // Limits are read once here; nothing in this class sets them again.
            MinimumWavelength = opmModule.MinimumWavelength;
            MaximumWavelength = opmModule.MaximumWavelength;
        }

        /// <summary>
        /// Index is shown one-based: index 0 displays as "Detector 1".
        /// </summary>
        public override string Name => "Detector " + (opmModule.Index + 1);
        /// <summary>
        /// Besides storing the flag, the setter forwards it to the editor and re-queries the three
        /// operation commands; it raises no PropertyChanged of its own.
        /// </summary>
        protected override bool ModuleOperationInProgress { 
            get => moduleOperationInProgress; 
            set 
            { 
                moduleOperationInProgress = value;
                newSettings.UpdateModuleOperationInProgress(ModuleOperationInProgress); 
                ReferenceDetectorCommand.NotifyCanExecuteChanged();
                DarkDetectorCommand.NotifyCanExecuteChanged();
                ClearMinMaxCommand.NotifyCanExecuteChanged();
            } 
        }
        public double? CurrentValue 
        { 
            get => currentValue; 
            private set => SetProperty(ref currentValue, value); 
        }
        public double? CurrentMinimumValue
        {
            get => currentMinimumValue;
            private set => SetProperty(ref currentMinimumValue, value);
        }
        public double? CurrentMaximumValue
        {
            get => currentMaximumValue;
            private set => SetProperty(ref currentMaximumValue, value);
        }
        public EReadingMode ReadingMode 
        {
            get => readingMode;
            private set
            {
                SetProperty(ref readingMode, value);
                // All three unit strings depend on the mode, so each is re-announced.
                NotifyPropertyChanged(nameof(ReadingModeUnit));
                NotifyPropertyChanged(nameof(MinimumValueReadingModeUnit));
                NotifyPropertyChanged(nameof(MaximumValueReadingModeUnit));
            }
        }
        public EResolution Resolution 
        {
            get => resolution; 
            private set => SetProperty(ref resolution, value); 
        }
        public int CurrentWavelength 
        { 
            get => currentWavelength; 
            private set => SetProperty(ref currentWavelength, value); 
        }
        public int MinimumWavelength
        {
            get => minimumWavelength;
            private set => SetProperty(ref minimumWavelength, value);
        }
        public int MaximumWavelength
        {
            get => maximumWavelength;
            private set => SetProperty(ref maximumWavelength, value);
        }
        public double AveragingTime 
        { 
            get => averagingTime; 
            private set => SetProperty(ref averagingTime, value);
        }
        /// <summary>
        /// For Watt the suffix follows wattUnit from the latest scaling; any mode or unit outside
        /// the listed cases throws NotImplementedException.
        /// </summary>
        public string ReadingModeUnit => ReadingMode switch
        {
            EReadingMode.dB => "dB",
            EReadingMode.dBm => "dBm",
            EReadingMode.Watt => wattUnit switch
            {
                EWattUnit.Milliwatt => "mW",
                EWattUnit.Microwatt => "µW",
                EWattUnit.Nanowatt => "nW",
                _ => throw new NotImplementedException()
            },
            _ => throw new NotImplementedException()
        };
        /// <summary>
        /// Uses the same mapping as ReadingModeUnit, but for the unit stored with the minimum;
        /// MaximumValueReadingModeUnit does the same for the maximum.
        /// </summary>
        public string MinimumValueReadingModeUnit => ReadingMode switch
        {
            EReadingMode.dB => "dB",
            EReadingMode.dBm => "dBm",
            EReadingMode.Watt => minimumValueWattUnit switch
            {
                EWattUnit.Milliwatt => "mW",
                EWattUnit.Microwatt => "µW",
                EWattUnit.Nanowatt => "nW",
                _ => throw new NotImplementedException()
            },
            _ => throw new NotImplementedException()
        };
        public string MaximumValueReadingModeUnit => ReadingMode switch
        {
            EReadingMode.dB => "dB",
            EReadingMode.dBm => "dBm",
            EReadingMode.Watt => maximumValueWattUnit switch
            {
                EWattUnit.Milliwatt => "mW",
                EWattUnit.Microwatt => "µW",
                EWattUnit.Nanowatt => "nW",
                _ => throw new NotImplementedException()
            },
            _ => throw new NotImplementedException()
        };
        public bool ChangingModuleSettings
        {
            get => changingModuleSettings;
            set => SetProperty(ref changingModuleSettings, value);
        }
        public INewModuleSettingsViewModel<OPMModuleSettings> NewSettings => newSettings;
        /// <summary>
        /// Seeds the editor with the values currently displayed, not values read back from the
        /// module; it can always execute.
        /// </summary>
        public RelayCommand ChangeSettingsCommand => changeSettingsCommand ??= new(() =>
        {
            NewSettings.LoadSettings(new OPMModuleSettings(CurrentWavelength, ReadingMode, Resolution, AveragingTime));
        }, () => true); 
        /// <summary>
        /// Runs a reference at the displayed wavelength and leaves the module in dB mode. It can
        /// execute only when no module operation or refresh is in progress.
        /// </summary>
        public AsyncRelayCommand ReferenceDetectorCommand => referenceDetectorCommand ??= new(async () =>
        {
            // The started message is sent before waiting for the lock, so this view model's
            // handler disables the commands and clears readings even while another holder keeps
            // the lock.
            Messenger.Send(new ModuleOperationStartedMessage(opmModule, EModuleOperation.Reference));
            NewSettings.UpdateModuleOperationInProgress(true);
            await hardwareLock.WaitAsync();
            try
            {
                // The reference uses CurrentWavelength, the last value shown here.
                await opmModule.ReferenceILAsync(CurrentWavelength);
                await opmModule.SetReadingModeAsync(EReadingMode.dB);
                // The local mode is set to match the module, so readings are labelled dB without
                // waiting for a state update.
                ReadingMode = EReadingMode.dB;
                Messenger.Send(new ModuleOperationFinishedMessage(opmModule, EModuleOperation.Reference));
                NewSettings.UpdateModuleOperationInProgress(false);
            }
            catch (Exception ex)
            {
                // The error message lowers the operation flag the same way the finished message
                // does.
                Messenger.Send(new ModuleOperationErrorMessage(opmModule, EModuleOperation.Reference, ex));
                NewSettings.UpdateModuleOperationInProgress(false);
                // The dialog is awaited before the finally block runs, so the lock stays held
                // until the dialog task completes.
                await dialogService.ShowErrorAsync($"An error occurred referencing {Name}.", "");
            }
            finally
            {
                hardwareLock.Release();
            }
        }, () => !ModuleOperationInProgress && !refreshOperationInProgress);
        /// <summary>
        /// Follows the same sequence as the reference command: announce, mark the editor busy, take
        /// the lock, run, then announce the finish or error and release the lock in finally. It
        /// changes no settings.
        /// </summary>
        public AsyncRelayCommand DarkDetectorCommand => darkDetectorCommand ??= new(async () =>
        {
            Messenger.Send(new ModuleOperationStartedMessage(opmModule, EModuleOperation.Dark));            
            NewSettings.UpdateModuleOperationInProgress(true);
            await hardwareLock.WaitAsync();
            try
            {
                await opmModule.DarkAsync();
                Messenger.Send(new ModuleOperationFinishedMessage(opmModule, EModuleOperation.Dark));
                NewSettings.UpdateModuleOperationInProgress(false);
            }
            catch (Exception ex)
            {
                Messenger.Send(new ModuleOperationErrorMessage(opmModule, EModuleOperation.Dark, ex));
                NewSettings.UpdateModuleOperationInProgress(false);
                await dialogService.ShowErrorAsync($"An error occurred darking {Name}.", "");
            }
            finally
            {
                hardwareLock.Release();
            }
        }, () => !ModuleOperationInProgress && !refreshOperationInProgress);
        /// <summary>
        /// Clears only the displayed extremes; the module is not contacted.
        /// </summary>
        public RelayCommand ClearMinMaxCommand => clearMinMaxCommand ??= new(() => ClearMinMaxValues(), () => !ModuleOperationInProgress && !refreshOperationInProgress);

        /// <summary>
        /// Readings are discarded while a refresh or module operation is flagged.
        /// </summary>
        public void UpdateValue(double value)
        {
            if (refreshOperationInProgress || moduleOperationInProgress)
            {
                return;
            }
            if (ReadingMode == EReadingMode.Watt)
            {
                double valueToEvaluate = value;
                // Each step multiplies by 1000 and moves to the next smaller unit until the value
                // reaches 0.1. Example: 0.00005 becomes 0.05 as Milliwatt, which is still below
                // 0.1, then 50 as Microwatt, where the loop stops. A zero or negative value never
                // reaches 0.1 and ends as Nanowatt after three steps.
                for (int i = 0; i <= (int)EWattUnit.Nanowatt; i++)
                {
                    wattUnit = (EWattUnit)i;
                    valueToEvaluate *= 1000.0;
                    if (valueToEvaluate >= 0.1)
                    {
                        break;
                    }
                }
                CurrentValue = valueToEvaluate;
                NotifyPropertyChanged(nameof(ReadingModeUnit));
                // A later enum member means a smaller unit, so a reading in a smaller unit is a
                // new minimum; within the same unit the numbers compare directly. Example: a
                // stored minimum of 5 mW is replaced by 50 µW, because Microwatt follows
                // Milliwatt.
                if (CurrentMinimumValue == null || wattUnit > minimumValueWattUnit || (minimumValueWattUnit == wattUnit && CurrentValue < CurrentMinimumValue))
                {
                    minimumValueWattUnit = wattUnit;
                    CurrentMinimumValue = CurrentValue;
                    NotifyPropertyChanged(nameof(MinimumValueReadingModeUnit));
                }
                // Mirrors the minimum rule: a larger unit, or the same unit with a larger number,
                // becomes the new maximum.
                if (CurrentMaximumValue == null || wattUnit < maximumValueWattUnit || (maximumValueWattUnit == wattUnit && CurrentValue > CurrentMaximumValue))
                {
                    maximumValueWattUnit = wattUnit;
                    CurrentMaximumValue = CurrentValue;
                    NotifyPropertyChanged(nameof(MaximumValueReadingModeUnit));
                }
            }
            else
            {
                // dB and dBm values are stored and compared as given, with no rescaling.
                CurrentValue = value;
                if (CurrentMinimumValue == null || CurrentValue < CurrentMinimumValue)
                {
                    CurrentMinimumValue = CurrentValue;
                }
                if (CurrentMaximumValue == null || CurrentValue > CurrentMaximumValue)
                {
                    CurrentMaximumValue = CurrentValue;
                }
            }
        }
        /// <summary>
        /// At the start of a refresh the reading and extremes are cleared; the flag is passed to
        /// the editor both when it is raised and when it is lowered.
        /// </summary>
        public override void UpdateRefreshOperationInProgress(bool refreshOperationInProgress)
        {
            base.UpdateRefreshOperationInProgress(refreshOperationInProgress);
            if (refreshOperationInProgress)
            {
                CurrentValue = null;
                ClearMinMaxValues();
            }
            NewSettings.UpdateRefreshOperationInProgress(refreshOperationInProgress);
        }
        /// <summary>
        /// The flag is raised before the four reads, so readings arriving meanwhile are dropped,
        /// and lowered after them.
        /// </summary>
        public override async Task RefreshAsync()
        {
            UpdateRefreshOperationInProgress(true);

            ReadingMode = await opmModule.GetReadingModeAsync();

            CurrentWavelength = await opmModule.GetWavelengthAsync();

            AveragingTime = await opmModule.GetAveragingTimeAsync();

            Resolution = await opmModule.GetResolutionAsync();

            UpdateRefreshOperationInProgress(false);    
        }

        /// <summary>
        /// With both extremes null, the next reading becomes both the minimum and the maximum.
        /// </summary>
        private void ClearMinMaxValues()
        {
            CurrentMinimumValue = null;
            CurrentMaximumValue = null;
        }
        /// <summary>
        /// Updates the displayed settings from the requested values without reading them back from
        /// the module.
        /// </summary>
        private void HandleNewModuleSettingsMessage(NewModuleSettingsMessage message)
        {
            if (message.Module == opmModule)
            {
                ChangingModuleSettings = false;

                // The as cast yields null for settings of another type, so the lines below rely on
                // messages for this module carrying OPMModuleSettings.
                var requestedSettings = message.Settings as OPMModuleSettings;

                CurrentWavelength = requestedSettings.Wavelength;
                ReadingMode = requestedSettings.ReadingMode;
                AveragingTime = requestedSettings.AveragingTime;
                Resolution = requestedSettings.Resolution;
            }
        }
        /// <summary>
        /// Clearing here keeps readings from before the operation off screen; values return with
        /// the first update after the flag is lowered.
        /// </summary>
        private void HandleModuleOperationStartedMessage(ModuleOperationStartedMessage message)
        {
            if (message.Module == opmModule)
            {
                ModuleOperationInProgress = true;
                CurrentValue = null;
                ClearMinMaxValues();
            }
        }
        /// <summary>
        /// Finished and error messages both lower the flag, so either ending re-enables the
        /// commands.
        /// </summary>
        private void HandleModuleOperationFinishedMessage(ModuleOperationFinishedMessage message)
        {
            if (message.Module == opmModule)
            {
                ModuleOperationInProgress = false;
            }
        }
        private void HandleModuleOperationErrorMessage(ModuleOperationErrorMessage message)
        {
            if (message.Module == opmModule)
            {
                ModuleOperationInProgress = false;
            }
        }
        /// <summary>
        /// Re-queries CanExecute for the three commands whose conditions depend on the busy flags.
        /// </summary>
        public override void RefreshCommands()
        {
            ReferenceDetectorCommand.NotifyCanExecuteChanged();
            DarkDetectorCommand.NotifyCanExecuteChanged();
            ClearMinMaxCommand.NotifyCanExecuteChanged();
        }
        /// <summary>
        /// Takes a full state snapshot: it copies the settings, then processes the value with the
        /// same scaling and extreme tracking as UpdateValue.
        /// </summary>
        public override void UpdateState(IModuleStateUpdate stateUpdate)
        {
            // The cast happens before the busy check; past that check, the update must be an
            // OPMModuleStateUpdate.
            var opmModuleStateUpdate = stateUpdate as OPMModuleStateUpdate;

            if (refreshOperationInProgress || ModuleOperationInProgress)
            {
                return;
            }

            // Compared before ReadingMode is overwritten, so extremes from another mode, such as
            // dBm against dB, are never mixed with the new ones.
            if(ReadingMode != opmModuleStateUpdate.ReadingMode)
            {
                ClearMinMaxValues();
            }

            CurrentWavelength = opmModuleStateUpdate.Wavelength;
            ReadingMode = opmModuleStateUpdate.ReadingMode;
            Resolution = opmModuleStateUpdate.Resolution;
            AveragingTime = opmModuleStateUpdate.AveragingTime;

            // Example: a value of 0.002 becomes 2 after one step and is shown as 2 mW.
            if (ReadingMode == EReadingMode.Watt)
            {
                double value = opmModuleStateUpdate.Value;
                for (int i = 0; i <= (int)EWattUnit.Nanowatt; i++)
                {
                    wattUnit = (EWattUnit)i;
                    value *= 1000.0;
                    if (value >= 0.1)
                    {
                        break;
                    }
                }
                CurrentValue = value;
                NotifyPropertyChanged(nameof(ReadingModeUnit));
                if (CurrentMinimumValue == null || wattUnit > minimumValueWattUnit || (minimumValueWattUnit == wattUnit && CurrentValue < CurrentMinimumValue))
                {
                    minimumValueWattUnit = wattUnit;
                    CurrentMinimumValue = CurrentValue;
                    NotifyPropertyChanged(nameof(MinimumValueReadingModeUnit));
                }
                if (CurrentMaximumValue == null || wattUnit < maximumValueWattUnit || (maximumValueWattUnit == wattUnit && CurrentValue > CurrentMaximumValue))
                {
                    maximumValueWattUnit = wattUnit;
                    CurrentMaximumValue = CurrentValue;
                    NotifyPropertyChanged(nameof(MaximumValueReadingModeUnit));
                }
            }
            else
            {
                CurrentValue = opmModuleStateUpdate.Value;
                if (CurrentMinimumValue == null || CurrentValue < CurrentMinimumValue)
                {
                    CurrentMinimumValue = CurrentValue;
                }
                if (CurrentMaximumValue == null || CurrentValue > CurrentMaximumValue)
                {
                    CurrentMaximumValue = CurrentValue;
                }
            }
        }

        /// <summary>
        /// Member order matters: the scaling loops stop at Nanowatt by its numeric value, and the
        /// extreme checks treat a higher value as a smaller unit.
        /// </summary>
        private enum EWattUnit
        {
            Milliwatt,
            Microwatt,
            Nanowatt
        }
    }
}
