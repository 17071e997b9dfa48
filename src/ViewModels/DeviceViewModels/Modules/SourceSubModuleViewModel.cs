/*
 * Represents one submodule of a source module: its on/off state, its power as a percentage and in
 * dBm, and its optional temperature. It offers a command that switches the submodule on or off and
 * an editor for its power and temperature. Hardware calls wait on the shared SemaphoreSlim.
 * Messages about either this submodule or its parent module set or clear
 * ModuleOperationInProgress, so an operation on the parent marks the parent's submodules busy,
 * while an operation on one submodule leaves its siblings untouched. Shown values are filled by
 * RefreshAsync, by polled UpdateState calls that are skipped while busy, and by applied-settings
 * messages.
 */
using CommunityToolkit.Mvvm.Input;
using System.Threading;
using System.Threading.Tasks;
using System;
using XNDashboard.Messages;
using CommunityToolkit.Mvvm.Messaging;
using Cybevel.Hardware.Devices.Modular.Modules.Source;
using Cybevel.Hardware.Devices.Source;
using XNDashboard.Runners.State;
using XNDashboard.Settings.Modules;
using Cybevel.Hardware.Devices.General;
using Cybevel.Core.Presentation;
using System.Runtime.CompilerServices;

namespace XNDashboard.ViewModels.DeviceViewModels.Modules;

internal class SourceSubModuleViewModel : ModuleViewModel, IModuleWithSettings<SourceSubModuleSettings>
{
    #region Fields

    private ISourceModule parentModule;
    private ISourceSubModule sourceSubModule;
    private SourceModuleViewModel parent;

    private double powerLevel;
    private double absolutePower;
    private double? temperature;

    private NewSourceModuleSettingsViewModel newSettings;
    private bool enabled;
    private bool changingModuleSettings;
    private bool moduleOperationInProgress;

    private RelayCommand changeSettingsCommand;
    private AsyncRelayCommand toggleCommand;
    private bool supportsTemperature;

    #endregion

    public SourceSubModuleViewModel(SourceModuleViewModel moduleVM, ISourceModule module,
        ISourceSubModule sourceSubModule, SemaphoreSlim hardwareLock, IDialogService dialogService) : base(
        sourceSubModule, hardwareLock, dialogService)
    {
        parent = moduleVM;
        this.sourceSubModule = sourceSubModule;
        Index = sourceSubModule.Index;
        Fiber = sourceSubModule.Fiber;
        // Only discrete submodules have a fixed wavelength; others show 0.
        if (sourceSubModule is IDiscreteSourceSubModule discreteSubModule)
        {
            Wavelength = discreteSubModule.Wavelength;
        }
        else
        {
            Wavelength = 0;
        }
        this.hardwareLock = hardwareLock;
        this.dialogService = dialogService;
        newSettings = new NewSourceModuleSettingsViewModel(module, sourceSubModule, this, hardwareLock, dialogService);

        Messenger.Register<NewModuleSettingsMessage>(this, (r, m) =>
            ((SourceSubModuleViewModel)r).HandleNewModuleSettingsMessage(m));
        Messenger.Register<ModuleOperationStartedMessage>(this, (r, m) =>
            ((SourceSubModuleViewModel)r).HandleModuleOperationStartedMessage(m));
        Messenger.Register<ModuleOperationFinishedMessage>(this, (r, m) =>
            ((SourceSubModuleViewModel)r).HandleModuleOperationFinishedMessage(m));
        Messenger.Register<ModuleOperationErrorMessage>(this, (r, m) =>
            ((SourceSubModuleViewModel)r).HandleModuleOperationErrorMessage(m));

        // Runs the setter so the settings editor starts with operation-in-progress cleared.
        ModuleOperationInProgress = false;

        parentModule = module;

        // Temperature support follows the concrete type, the same test
        // NewSourceModuleSettingsViewModel uses before it writes a temperature.
        if (sourceSubModule is SourceSubModuleWithTemperatureControl)
        {
            SupportsTemperature = true;
        }
        else
        {
            SupportsTemperature = false;
        }
    }

    public override string Name => $"{parent.Name}-XCS Source Submodule {Index}";

    public int Index { get; private set; }
    public int Wavelength { get; private set; }
    public FiberInformation Fiber { get; private set; }
    public bool Enabled
    {
        get => enabled;
        private set => SetProperty(ref enabled, value);
    }
    public double PowerLevel
    {
        get => powerLevel;
        private set
        {
            SetProperty(ref powerLevel, value);
            OnPropertyChanged("FormattedPowerString");
        }
    }

    public double AbsolutePower
    {
        get => absolutePower;
        private set
        {
            SetProperty(ref absolutePower, value);
            OnPropertyChanged("FormattedPowerString");
        }
    }

    /// <summary>
    /// Shows whichever readings are not NaN: 50 and 23.456 give "50% (23.46 dBm)"; with PowerLevel
    /// NaN and AbsolutePower 23 it gives "23.0 dBm"; both NaN give "--".
    /// </summary>
    public string FormattedPowerString => !(double.IsNaN(PowerLevel) || double.IsNaN(AbsolutePower))
        ? string.Format("{0:0.##}% ({1:0.0#} dBm)", PowerLevel, AbsolutePower)
        : !double.IsNaN(PowerLevel)
            ? string.Format("{0:0.##}%", PowerLevel)
            : !double.IsNaN(AbsolutePower)
                ? string.Format("{0:0.0#} dBm", AbsolutePower)
                : "--";



    public double? Temperature
    {
        get => temperature;
        private set => SetProperty(ref temperature, value);
    }

    public INewModuleSettingsViewModel<SourceSubModuleSettings> NewSettings => newSettings;

    public bool ChangingModuleSettings
    {
        get => changingModuleSettings;
        set => SetProperty(ref changingModuleSettings, value);
    }

    public bool SupportsTemperature
    {
        get => supportsTemperature;
        private set => SetProperty(ref supportsTemperature, value);
    }

    protected override bool ModuleOperationInProgress
    {
        get => moduleOperationInProgress;
        set
        {
            // The editor is told on every change; OperationInProgress is notified because it
            // derives from this flag.
            SetProperty(ref moduleOperationInProgress, value);

            newSettings.UpdateModuleOperationInProgress(ModuleOperationInProgress);

            OnPropertyChanged("OperationInProgress");
        }
    }

    /// <summary>
    /// Combined busy flag, true during a module operation or a refresh.
    /// </summary>
    public bool OperationInProgress => ModuleOperationInProgress || refreshOperationInProgress;

    public AsyncRelayCommand ToggleCommand => toggleCommand ??= new AsyncRelayCommand(async () =>
    {
        // Sending the started message also reaches this instance's own handler, which sets the
        // same flag.
        Messenger.Send(new ModuleOperationStartedMessage(sourceSubModule, EModuleOperation.ToggleSource));
        ModuleOperationInProgress = true;

        await hardwareLock.WaitAsync();
        try
        {
            // Requests the opposite of the last shown state, then reads the state back so Enabled
            // reflects the hardware rather than the request.
            await Toggle(!Enabled);
            Enabled = await GetSourceStateAsync();

            Messenger.Send(new ModuleOperationFinishedMessage(sourceSubModule, EModuleOperation.ToggleSource));
        }
        catch (Exception ex)
        {
            Messenger.Send(new ModuleOperationErrorMessage(sourceSubModule, EModuleOperation.ToggleSource, ex));

            // The exception's own message is shown to the user.
            await dialogService.ShowErrorAsync(ex.Message, "Error");
        }
        finally
        {
            hardwareLock.Release();
            // Clearing in finally leaves the flag false after success and failure alike, in
            // addition to what the finished or error handler does.
            ModuleOperationInProgress = false;
        }
    });

    public RelayCommand ChangeSettingsCommand => changeSettingsCommand ??= new RelayCommand(() =>
    {
        // Seeds the editor with the shown power level and temperature; a null temperature is
        // passed on as null.
        NewSettings.LoadSettings(new SourceSubModuleSettings(PowerLevel, Temperature));
    }, () => !ModuleOperationInProgress || refreshOperationInProgress);

    #region Methods

    public async Task Toggle(bool enable)
    {
        if (enable)
            await sourceSubModule.TurnOnSourceAsync();
        else
            await sourceSubModule.TurnOffSourceAsync();
    }

    public override async Task RefreshAsync()
    {
        Enabled = await GetSourceStateAsync();
        // For XallXTMContinuous modules the percentage is not read, which matches the editor's
        // absolute-power mode for that type; PowerLevel then keeps its previous value. Temperature
        // is not read here at all.
        if (parentModule.Type != ESourceModuleType.XallXTMContinuous)
        {
            PowerLevel = await sourceSubModule.GetPowerLevelAsync();
        }

        AbsolutePower = await sourceSubModule.GetAbsolutePowerAsync();
    }

    public override void RefreshCommands()
    {
        ToggleCommand.NotifyCanExecuteChanged();
        ChangeSettingsCommand.NotifyCanExecuteChanged();
    }

    #endregion

    public async Task<bool> GetSourceStateAsync()
    {
        var state = await sourceSubModule.GetSourceStateAsync();
        // Any state other than On counts as disabled.
        return state.Equals(ESourceState.On);
    }

    public override void UpdateState(IModuleStateUpdate stateUpdate)
    {
        // Polled values are dropped while busy so they do not overwrite state that a running
        // operation or refresh is setting; the cast throws InvalidCastException for any other
        // update type.
        if (refreshOperationInProgress || ModuleOperationInProgress) return;
        var sourceStateUpdate = (SourceSubModuleStateUpdate)stateUpdate;
        PowerLevel = sourceStateUpdate.PowerLevel;
        // A missing absolute power or temperature leaves the last shown value in place, while
        // PowerLevel is always overwritten.
        if (sourceStateUpdate.AbsolutePower.HasValue)
        {
            AbsolutePower = (double)sourceStateUpdate.AbsolutePower;
        }
        if (sourceStateUpdate.Temperature.HasValue)
        {
            Temperature = sourceStateUpdate.Temperature;
        }

        Enabled = sourceStateUpdate.State == ESourceState.On;
    }

    #region Module Operations

    private void HandleModuleOperationStartedMessage(ModuleOperationStartedMessage message)
    {
        // Matching the parent as well means an operation on the whole source module marks this
        // submodule busy; operations on sibling submodules carry their own submodule reference and
        // do not match.
        if ((message.Module == parentModule) || (message.Module == sourceSubModule))
        {
            ModuleOperationInProgress = true;
        }
    }

    private void HandleModuleOperationFinishedMessage(ModuleOperationFinishedMessage message)
    {
        if ((message.Module == parentModule) || (message.Module == sourceSubModule))
        {
            ModuleOperationInProgress = false;
        }
    }

    private void HandleModuleOperationErrorMessage(ModuleOperationErrorMessage message)
    {
        if ((message.Module == parentModule) || (message.Module == sourceSubModule))
        {
            ModuleOperationInProgress = false;
        }
    }

    #endregion

    #region New Settings

    private void HandleNewModuleSettingsMessage(NewModuleSettingsMessage message)
    {
        // Only settings for this exact submodule are taken; power and temperature get the applied
        // values without a hardware read.
        if (message.Module == sourceSubModule)
        {
            ChangingModuleSettings = false;

            var settings = message.Settings as SourceSubModuleSettings;
            PowerLevel = settings.Power;
            Temperature = settings.Temperature;
        }
    }

    #endregion
}
