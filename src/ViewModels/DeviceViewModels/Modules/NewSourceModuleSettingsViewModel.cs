/*
 * Edits the power and temperature of one source submodule as text, validating each entry as it is
 * set and converting it with the invariant culture when applying. Whether power is an absolute
 * level in dBm or a percentage is fixed at construction from the module type. That choice drives
 * the unit, the placeholder, the allowed range and which submodule setter ApplySettingsAsync
 * calls. Temperature is written only to submodules that are SourceSubModuleWithTemperatureControl.
 */
using CommunityToolkit.Mvvm.Input;
using System.Threading;
using System.Threading.Tasks;
using System;
using XNDashboard.Messages;
using CommunityToolkit.Mvvm.Messaging;
using Cybevel.Hardware.Devices.Modular.Modules.Source;
using Cybevel.Hardware.Devices.Source;
using XNDashboard.Settings.Modules;
using System.Text.RegularExpressions;
using Cybevel.Hardware.Devices.General;
using Cybevel.Core.Presentation;
using System.Runtime.CompilerServices;
using System.Globalization;

namespace XNDashboard.ViewModels.DeviceViewModels.Modules;

internal class NewSourceModuleSettingsViewModel : NewSettingsViewModel<SourceSubModuleSettings>
{
    #region Fields

    private ISourceModule module;
    private ISourceSubModule subModule;
    private ModuleViewModel moduleViewModel;

    private bool absolutePowerMode;
    private string power;
    private string temperature;

    #endregion

    public NewSourceModuleSettingsViewModel(ISourceModule module, ISourceSubModule subModule,
        ModuleViewModel moduleViewModel, SemaphoreSlim hardwareLock, IDialogService dialogService)
        : base(subModule, hardwareLock, dialogService)
    {
        this.module = module;
        this.subModule = subModule;

        this.moduleViewModel = moduleViewModel;

        // Only XallXTMContinuous modules take absolute power; every other type uses percentages.
        AbsolutePowerMode = module.Type == ESourceModuleType.XallXTMContinuous;
    }

    public override string Name => $"{moduleViewModel.Name} Settings";

    public bool AbsolutePowerMode
    {
        get => absolutePowerMode;
        set
        {
            // PowerUnit and PowerPlaceholder derive from this flag, so they are notified along
            // with it.
            SetProperty(ref absolutePowerMode, value);
            NotifyPropertyChanged("PowerUnit");
            NotifyPropertyChanged("PowerPlaceholder");
        }
    }

    public string Power
    {
        get => power;
        set
        {
            // Drops every character other than digits, '.' and whitespace before validating:
            // "-12.5%" becomes "12.5", so a negative entry never reaches the range check.
            power = Regex.Replace(value, @"[^.0-9\s]", "");
            ValidatePower();
            OnPropertyChanged();
            // Apply availability is re-checked on each edit, after validation has updated the
            // errors.
            ApplySettingsCommand.NotifyCanExecuteChanged();
        }
    }

    public string PowerPlaceholder
    {
        get => AbsolutePowerMode ? "20.00 - 24.50 dBm" : "0.00 - 100.00%";
    }

    public string PowerUnit
    {
        get => AbsolutePowerMode ? "dBm" : "%";
    }

    public string Temperature
    {
        get => temperature;
        set
        {
            // Unlike Power, the entry is kept unfiltered; ValidateTemperature reports anything
            // that does not parse.
            temperature = value;
            ValidateTemperature();
            OnPropertyChanged();
            ApplySettingsCommand.NotifyCanExecuteChanged();
        }
    }

    public override void LoadSettings(SourceSubModuleSettings settings)
    {
        // Written with the invariant culture, in which the entries are parsed.
        Power = settings.Power.ToString("0.##", CultureInfo.InvariantCulture);
        Temperature = settings.Temperature?.ToString("0.##", CultureInfo.InvariantCulture);
    }

    protected override async Task ApplySettingsAsync()
    {
        // Although validation runs on each set, this parse is repeated so that a non-numeric entry
        // stops the apply with an ArgumentException before any hardware call.
        if (!double.TryParse(Power, CultureInfo.InvariantCulture, out var power)) throw new ArgumentException("PowerLevel must be a number.");

        if (AbsolutePowerMode)
        {
            await subModule.SetAbsolutePowerAsync(power);
        }
        else
        {
            await subModule.SetPowerLevelAsync(power);
        }

        // Submodules without temperature control skip this step; for the others, double.Parse
        // throws FormatException on text that does not parse.
        if (subModule is SourceSubModuleWithTemperatureControl temperatureControlledSubModule)
        {
            await temperatureControlledSubModule.SetTemperatureAsync(double.Parse(Temperature, CultureInfo.InvariantCulture));
        }
    }

    protected override SourceSubModuleSettings GetAppliedModuleSettings()
    {
        // An empty temperature is reported as 0.
        var temperatureString = string.IsNullOrEmpty(Temperature) ? "0" : Temperature;

        // Parsed with the invariant culture, as in validation and ApplySettingsAsync.
        return new SourceSubModuleSettings(double.Parse(Power, CultureInfo.InvariantCulture),
            double.Parse(temperatureString, CultureInfo.InvariantCulture));
    }

    private void ValidatePower()
    {
        // Clearing first keeps errors from an earlier entry from lingering; each check returns on
        // failure, so at most one Power error is recorded.
        ClearErrors("Power");

        if (string.IsNullOrEmpty(Power))
        {
            AddError("Power", "PowerLevel is required.");
            return;
        }

        // "12.345" splits into "12" and "345" and fails the two-place limit; "1.2.3" gives three
        // parts, skips this check and then fails the number parse below.
        var decimalPlaces = Power.Split('.');

        if (decimalPlaces.Length == 2 && decimalPlaces[1].Length > 2)
        {
            AddError("Power", "PowerLevel must have a maximum of two decimal places");
            return;
        }

        if (!double.TryParse(Power, CultureInfo.InvariantCulture, out var power))
        {
            AddError("Power", "PowerLevel must be a number.");
            return;
        }

        // 0..100 in percent; in dBm the range the placeholder shows, 20.00 - 24.50.
        if (AbsolutePowerMode ? power is < 20 or > 24.5 : power is < 0 or > 100)
        {
            AddError("Power", "PowerLevel out of range.");
            return;
        }
    }

    private void ValidateTemperature()
    {
        ClearErrors("Temperature");

        if (string.IsNullOrEmpty(Temperature))
        {
            AddError("Temperature", "Temperature is required.");
            return;
        }

        var decimalPlaces = Temperature.Split('.');

        if (decimalPlaces.Length == 2 && decimalPlaces[1].Length > 2)
        {
            AddError("Temperature", "Temperature must have a maximum of two decimal places");
            return;
        }

        // Temperature has no range check; any parseable value with up to two decimals passes.
        if (!double.TryParse(Temperature, CultureInfo.InvariantCulture, out _))
        {
            AddError("Temperature", "Temperature must be a number.");
            return;
        }
    }
}
