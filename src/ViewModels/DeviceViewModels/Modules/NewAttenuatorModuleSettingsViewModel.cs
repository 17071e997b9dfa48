/*
 * Edits an attenuator module's wavelength as text and validates it on every change against the
 * module's minimum and maximum. It also provides the two steps that the base apply command calls:
 * sending the wavelength to the module, and building the settings record that is published as
 * applied.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Cybevel.Core.Presentation;
using Cybevel.Core.ViewModel;
using Cybevel.Hardware.Devices.Modular.Modules.Attenuation;
using System.Threading;
using System.Threading.Tasks;
using XNDashboard.Messages;
using XNDashboard.Settings.Modules;

namespace XNDashboard.ViewModels.DeviceViewModels.Modules
{
    internal class NewAttenuatorModuleSettingsViewModel : NewSettingsViewModel<AttenuatorModuleSettings>
    {
        private string wavelength;
        private IAttenuatorModule attenuatorModule;

        private SemaphoreSlim hardwareLock;
        private IDialogService dialogService;

        public NewAttenuatorModuleSettingsViewModel(IAttenuatorModule attenuatorModule, SemaphoreSlim hardwareLock, IDialogService dialogService)
            : base(attenuatorModule, hardwareLock, dialogService)
        {
            this.attenuatorModule = attenuatorModule;

            this.hardwareLock = hardwareLock;
            this.dialogService = dialogService;
        }

        public override string Name
        {
            get => "New Attenuator Module Settings";
        }

        /// <summary>
        /// Validation runs before the change notification and the CanExecute query, so the apply
        /// command sees the errors for the current text; the command is disabled while HasErrors is
        /// true.
        /// </summary>
        public string Wavelength
        {
            get => this.wavelength;
            set
            {
                this.wavelength = value;
                this.ValidateWavelength();
                this.OnPropertyChanged("Wavelength");
                this.ApplySettingsCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Goes through the Wavelength setter, so loaded values are validated and the command state
        /// is refreshed.
        /// </summary>
        public override void LoadSettings(AttenuatorModuleSettings settings)
        {
            this.Wavelength = settings.Wavelength.ToString();
        }

        protected override Task ApplySettingsAsync()
        {
            // The apply command is enabled only when there are no errors, so by this point the
            // text has passed the parse and range checks.
            return this.attenuatorModule.SetWavelengthAsync(int.Parse(this.Wavelength));
        }

        protected override AttenuatorModuleSettings GetAppliedModuleSettings()
        {
            return new AttenuatorModuleSettings(int.Parse(this.Wavelength));
        }

        /// <summary>
        /// Old errors are cleared first, so each call reflects only the current text. For example,
        /// with limits 1000 and 2000, "1500" passes, "2500" is out of range, and "15x" fails
        /// parsing and skips the range check.
        /// </summary>
        private void ValidateWavelength()
        {
            this.ClearErrors(nameof(this.Wavelength));
            if (!int.TryParse(this.Wavelength, out var wavelength))
            {
                this.AddError(nameof(this.Wavelength), "Invalid wavelength format.");
                return;
            }

            if (wavelength < this.attenuatorModule.MinimumWavelength || wavelength > this.attenuatorModule.MaximumWavelength)
            {
                this.AddError(nameof(this.Wavelength), "Wavelength out of range.");
            }
        }
    }
}
