/*
 * Edits the wavelength, reading mode, resolution and averaging time of one detector, chosen by
 * index, on an optical power meter, and writes them to the hardware. LoadSettings fills the fields
 * from current values. The wavelength and averaging time setters keep the raw text, validate it
 * against the device's limits and re-evaluate the apply command. Applying holds a semaphore
 * supplied by the caller while all four values are written, then reports the outcome through
 * started, finished, settings or error messages. The apply command is disabled while validation
 * errors exist or while the caller reports a module or refresh operation in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cybevel.Hardware.Devices.Power;
using Cybevel.Core.ViewModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using XNDashboard.Messages;
using Cybevel.Core.Presentation;

namespace XNDashboard.ViewModels
{
    class NewOPMModuleSettingsViewModel : ViewModelBase
    {
        #region Private Fields

        IOPM opm;
        int index;
        ReadingModeViewModel? selectedReadingMode;
        ResolutionViewModel? selectedResolution;
        string? wavelength;
        string? averagingTime;

        /// <summary>
        /// Only ApplyingSettings is exposed; the two other flags are set by the caller through the
        /// Update methods.
        /// </summary>
        bool applyingSettings;
        bool moduleOperationInProgress;
        bool refreshOperationInProgress;

        AsyncRelayCommand? applySettingsCommand;

        /// <summary>
        /// Passed in by the caller, so every holder of the same instance takes turns at the
        /// hardware; the apply command acquires it and releases it in a finally block.
        /// </summary>
        SemaphoreSlim hardwareLock;

        #endregion // Private Fields

        #region Private Services

        IDialogService dialogService;

        #endregion // Private Services

        #region Constructor

        public NewOPMModuleSettingsViewModel(IOPM opm, int index, SemaphoreSlim hardwareLock, IDialogService dialogService)
        {
            // These fixed lists limit what can be chosen; LoadSettings can select only values that
            // appear here.
            ReadingModes = new List<ReadingModeViewModel>()
            {
                new ReadingModeViewModel(EReadingMode.Average_Reading),
                new ReadingModeViewModel(EReadingMode.Continuous_Reading),
                new ReadingModeViewModel(EReadingMode.Sampling_Reading)
            };
            Resolutions = new List<ResolutionViewModel>()
            {
                new ResolutionViewModel(EResolution.x4),
                new ResolutionViewModel(EResolution.x5),
                new ResolutionViewModel(EResolution.x6)
            };

            this.opm = opm;
            this.index = index;
            this.hardwareLock = hardwareLock;

            this.dialogService = dialogService;
        }

        #endregion // Constructor

        #region Public Properties

        public override string Name => "New OPM Module Settings";

        /// <summary>
        /// The text is stored even when it is invalid, so the field keeps showing what was typed;
        /// ValidateWavelength then records or clears the error for this property.
        /// </summary>
        public string? Wavelength
        {
            get => wavelength;
            set
            {
                wavelength = value;

                ValidateWavelength();

                OnPropertyChanged(nameof(Wavelength));

                // Notified after validation, so the command's check of HasErrors sees the new
                // error state.
                ApplySettingsCommand.NotifyCanExecuteChanged();
            }
        }

        public string? AveragingTime
        {
            get => averagingTime;
            set
            {
                averagingTime = value;

                ValidateAveragingTime();

                OnPropertyChanged(nameof(AveragingTime));

                ApplySettingsCommand.NotifyCanExecuteChanged();
            }
        }

        public ReadingModeViewModel? SelectedReadingMode
        {
            get => selectedReadingMode;
            set
            {
                // Null assignments are ignored, so clearing the selection in a bound control keeps
                // the previous choice.
                if (value != null)
                {
                    SetProperty(ref selectedReadingMode, value);
                }
            }
        }

        public IReadOnlyList<ReadingModeViewModel> ReadingModes { get; private set; }

        public ResolutionViewModel? SelectedResolution
        {
            get => selectedResolution;
            set
            {
                if (value != null)
                {
                    SetProperty(ref selectedResolution, value);
                }
            }
        }

        public IReadOnlyList<ResolutionViewModel> Resolutions { get; private set; }

        public bool ApplyingSettings { get => applyingSettings; set => SetProperty(ref applyingSettings, value); }

        public AsyncRelayCommand ApplySettingsCommand
        {
            // Executable only with no validation errors and with no module or refresh operation
            // reported in progress.
            get => applySettingsCommand ?? (applySettingsCommand = new AsyncRelayCommand(async () =>
            {
                ApplyingSettings = true;

                // Sent before the fields are parsed and before the semaphore is awaited.
                Messenger.Send(new OPMModuleOperationStartedMessage(opm, index, EOperation.ApplySettings));

                #region Access and Validate View Fields

                // Parses with the same int and double parsing that the validators use to accept
                // the text.
                int wavelength = int.Parse(Wavelength!);
                EReadingMode readingMode = SelectedReadingMode!.ReadingMode;
                EResolution resolution = SelectedResolution!.Resolution;
                double averagingTime = double.Parse(AveragingTime!);

                #endregion // Access and Validate View Fields

                #region Update Hardware and View

                // The four set calls run in this order while the semaphore is held; if one throws,
                // the calls after it are skipped.
                await hardwareLock.WaitAsync();

                try
                {
                    await opm.SetDetectorWavelengthAsync(index, wavelength, CancellationToken.None);
                    await opm.SetDetectorReadingModeAsync(index, readingMode, CancellationToken.None);
                    await opm.SetDetectorResolutionAsync(index, resolution, CancellationToken.None);
                    await opm.SetDetectorAveragingTimeAsync(index, averagingTime, CancellationToken.None);

                    // Sent only when all four set calls succeed, and it carries the parsed values.
                    Messenger.Send(new NewOPMModuleSettingsMessage(opm, index, wavelength, readingMode, resolution, averagingTime));

                    ApplyingSettings = false;

                    Messenger.Send(new OPMModuleOperationFinishedMessage(opm, index, EOperation.ApplySettings));
                }
                catch (Exception exception)
                {
                    // On failure, the error message carries the exception and a dialog is shown;
                    // the semaphore is still released in finally.
                    ApplyingSettings = false;

                    Messenger.Send(new OPMModuleOperationErrorMessage(opm, index, EOperation.ApplySettings, exception));

                    await dialogService.ShowErrorAsync("Failed to apply new module settings.");
                }
                finally
                {
                    hardwareLock.Release();
                }

                #endregion // Update Hardware and View
            },
            () => !HasErrors && !moduleOperationInProgress && !refreshOperationInProgress));
        }

        #endregion // Public Properties

        #region Public Methods

        /// <summary>
        /// Each assignment goes through a property setter, so the wavelength and averaging time are
        /// validated again and the command's enabled state is refreshed.
        /// </summary>
        public void LoadSettings(int wavelength, EReadingMode readingMode, EResolution resolution, double averagingTime)
        {
            Wavelength = wavelength.ToString();
            // First throws InvalidOperationException if the value is not among the values listed
            // in ReadingModes; the same holds for Resolutions below.
            SelectedReadingMode = ReadingModes.First(candidateReadingMode => candidateReadingMode.ReadingMode == readingMode);
            SelectedResolution = Resolutions.First(candidateResolution => candidateResolution.Resolution == resolution);
            AveragingTime = averagingTime.ToString();
        }

        /// <summary>
        /// The flag is a plain field, so the command must be re-evaluated by hand for the change to
        /// take effect.
        /// </summary>
        public void UpdateModuleOperationInProgress(bool moduleOperationInProgress)
        {
            this.moduleOperationInProgress = moduleOperationInProgress;
            
            ApplySettingsCommand?.NotifyCanExecuteChanged();
        }

        public void UpdateRefreshOperationInProgress(bool refreshOperationInProgress)
        {
            this.refreshOperationInProgress = refreshOperationInProgress;

            ApplySettingsCommand?.NotifyCanExecuteChanged();
        }

        #endregion // Public Methods

        #region Private Methods

        /// <summary>
        /// Clears earlier errors first so a corrected value removes a stale message; text that
        /// fails to parse gets only the format error.
        /// </summary>
        private void ValidateWavelength()
        {
            ClearErrors(nameof(Wavelength));

            int wavelength;
            if (!int.TryParse(Wavelength, out wavelength))
            {
                AddError(nameof(Wavelength), "Invalid wavelength format.");
                return;
            }

            // The range is inclusive and comes from the detector at this index; with limits of
            // 1000 and 2000, the value 1000 passes and 999 fails.
            if (wavelength < ((OPMDetector)opm.Detectors[index]).MinimumWavelength || wavelength > ((OPMDetector)opm.Detectors[index]).MaximumWavelength)
            {
                AddError(nameof(Wavelength), "Wavelength out of range.");
            }
        }

        /// <summary>
        /// Works like ValidateWavelength, but checks the value with double parsing.
        /// </summary>
        private void ValidateAveragingTime()
        {
            ClearErrors(nameof(AveragingTime));

            double averagingTime;
            if (!double.TryParse(AveragingTime, out averagingTime))
            {
                AddError(nameof(AveragingTime), "Invalid averaging time format.");
                return;
            }

            // The limits come from the meter itself, not from the detector at this index.
            if (averagingTime < opm.MinimumAveragingTime || averagingTime > opm.MaximumAveragingTime)
            {
                AddError(nameof(AveragingTime), "Averaging time out of range.");
            }
        }

        #endregion // Private Methods
    }
}
