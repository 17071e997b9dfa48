/*
 * Edits pending OPMModuleSettings for one module. Wavelength and averaging time are held as raw
 * text and checked against the module's limits whenever they change, while reading mode and
 * resolution are picked from fixed lists. LoadSettings seeds every field through the property
 * setters, so validation runs and the apply command re-queries its state. ApplySettingsAsync then
 * sends the four values to the module in order, and GetAppliedModuleSettings builds the matching
 * settings record by parsing the same text the same way.
 */
using CommunityToolkit.Mvvm.Input;
using Cybevel.Core.Presentation;
using Cybevel.Hardware.Devices.Modular.Modules.Power;
using Cybevel.Hardware.Devices.Power;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using XNDashboard.Settings.Modules;

namespace XNDashboard.ViewModels.DeviceViewModels.Modules
{
    internal class NewOPMModuleSettingsViewModel : NewSettingsViewModel<OPMModuleSettings>
    {
        /// <summary>
        /// The module supplies the validation limits and receives the values on apply.
        /// </summary>
        private readonly IOPMModule opmModule;
        private ReadingModeViewModel selectedReadingMode;
        private ResolutionViewModel selectedResolution;
        /// <summary>
        /// Held as text so that input which does not parse is still stored and reported as a
        /// validation error; averagingTime works the same way.
        /// </summary>
        private string wavelength;
        private string averagingTime;
        private bool applyingSettings;
        private bool moduleOperationInProgress;
        private bool refreshOperationInProgress;
        private AsyncRelayCommand applySettingsCommand;
        private readonly SemaphoreSlim hardwareLock;
        private readonly IDialogService dialogService;

        public NewOPMModuleSettingsViewModel(IOPMModule opmModule, SemaphoreSlim hardwareLock, IDialogService dialogService) : base(opmModule, hardwareLock, dialogService)
        {
            // These three-item lists are the only choices. LoadSettings matches settings against
            // them with First, which throws InvalidOperationException when no item carries the
            // setting's value.
            ReadingModes = new List<ReadingModeViewModel>
            {
                new(EReadingMode.dBm),
                new(EReadingMode.Watt),
                new(EReadingMode.dB)
            };
            Resolutions = new List<ResolutionViewModel>
            {
                new(EResolution.Digits2),
                new(EResolution.Digits3),
                new(EResolution.Digits4)
            };
            this.opmModule = opmModule;
            this.hardwareLock = hardwareLock;
            this.dialogService = dialogService;
        }

        public override string Name => "New OPM Module Settings";
        public string Wavelength
        {
            get => wavelength;
            // Validation runs before the notifications, so when the apply command re-queries
            // CanExecute the errors already reflect the new text.
            set
            {
                wavelength = value;
                ValidateWavelength();
                OnPropertyChanged();
                ApplySettingsCommand.NotifyCanExecuteChanged();
            }
        }
        public string AveragingTime
        {
            get => averagingTime;
            set
            {
                averagingTime = value;
                ValidateAveragingTime();
                OnPropertyChanged();
                ApplySettingsCommand.NotifyCanExecuteChanged();
            }
        }
        public ReadingModeViewModel SelectedReadingMode
        {
            get => selectedReadingMode;
            set
            {
                // A null selection is ignored, so a list control clearing its selection leaves the
                // previous choice in place.
                if (value is not null)
                {
                    SetProperty(ref selectedReadingMode, value);
                }
            }
        }
        public IReadOnlyList<ReadingModeViewModel> ReadingModes { get; private set; }
        public ResolutionViewModel SelectedResolution
        {
            get => selectedResolution;
            set
            {
                if (value is not null)
                {
                    SetProperty(ref selectedResolution, value);
                }
            }
        }
        public IReadOnlyList<ResolutionViewModel> Resolutions { get; private set; }
        /// <summary>
        /// Example: settings with Wavelength 1310 set the text to "1310", and the setter then
        /// validates it against the module's MinimumWavelength and MaximumWavelength.
        /// </summary>
        public override void LoadSettings(OPMModuleSettings settings)
        {
            Wavelength = settings.Wavelength.ToString();
            // First throws if the settings carry a reading mode that is not in ReadingModes; the
            // resolution lookup below behaves the same.
            SelectedReadingMode = ReadingModes.First(candidateReadingMode => candidateReadingMode.ReadingMode == settings.ReadingMode);
            SelectedResolution = Resolutions.First(candidateResolution => candidateResolution.Resolution == settings.Resolution);
            AveragingTime = settings.AveragingTime.ToString();
        }
        /// <summary>
        /// Expects both text fields to have passed validation: int.Parse and double.Parse throw
        /// FormatException or OverflowException on text that does not parse.
        /// </summary>
        protected override async Task ApplySettingsAsync()
        {
            // Parsing uses the current culture, as TryParse in the validators does, so text
            // accepted there parses the same way here.
            await opmModule.SetWavelengthAsync(int.Parse(Wavelength));
            await opmModule.SetReadingModeAsync(SelectedReadingMode.ReadingMode);
            await opmModule.SetResolutionAsync(SelectedResolution.Resolution);
            await opmModule.SetAveragingTimeAsync(double.Parse(AveragingTime));
        }
        /// <summary>
        /// Builds the record from the same parsed text and selections that ApplySettingsAsync sent.
        /// </summary>
        protected override OPMModuleSettings GetAppliedModuleSettings()
        {
            return new(int.Parse(Wavelength), SelectedReadingMode.ReadingMode, SelectedResolution.Resolution, double.Parse(AveragingTime));
        }
        private void ValidateWavelength()
        {
            // Clearing first means at most one error is kept per field, and a corrected value
            // drops the old message.
            ClearErrors(nameof(Wavelength));
            if (!int.TryParse(Wavelength, out int wavelength))
            {
                AddError(nameof(Wavelength), "Invalid wavelength format.");
                // Stops here so the range check never sees an unparsed value.
                return;
            }
            // Both bounds are inclusive: a value equal to MinimumWavelength or MaximumWavelength
            // passes.
            if (wavelength < opmModule.MinimumWavelength || wavelength > opmModule.MaximumWavelength)
            {
                AddError(nameof(Wavelength), "Wavelength out of range.");
            }
        }
        private void ValidateAveragingTime()
        {
            ClearErrors(nameof(AveragingTime));
            if (!double.TryParse(AveragingTime, out double averagingTime))
            {
                AddError(nameof(AveragingTime), "Invalid averaging time format.");
                return;
            }
            // Uses the same inclusive range rule as the wavelength, with the module's averaging
            // time limits.
            if (averagingTime < opmModule.MinimumAveragingTime || averagingTime > opmModule.MaximumAveragingTime)
            {
                AddError(nameof(AveragingTime), "Averaging time out of range.");
            }
        }
    }
}
