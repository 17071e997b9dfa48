/*
 * Presents one attenuator module of a modular device: its wavelength, its attenuation and its beam
 * block state, with commands to step the attenuation and to toggle the beam block. The commands'
 * hardware calls wait on a SemaphoreSlim passed in by the caller, so they take turns with every
 * other holder of that lock. Each command announces itself through messenger messages. The
 * handlers below pick up messages for this same module and set ModuleOperationInProgress, which
 * disables both commands and the settings editor until the finished or error message arrives. Most
 * displayed values come from UpdateState, which is skipped while a refresh or module operation is
 * running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Cybevel.Core.Presentation;
using Cybevel.Hardware.Devices.Attenuation;
using Cybevel.Hardware.Devices.Modular.Modules.Attenuation;
using XNDashboard.Messages;
using XNDashboard.Runners.State;
using XNDashboard.Settings.Modules;

namespace XNDashboard.ViewModels.DeviceViewModels.Modules;

internal class AttenuatorModuleViewModel : ModuleViewModel, IModuleWithWavelengthRangeViewModel,
    IModuleWithSettings<AttenuatorModuleSettings>
{
    #region Fields

    private IAttenuatorModule attenuatorModule;
    /// <summary>
    /// Null means the attenuation is not known: the display then shows dashes and AttenuateCommand
    /// returns without acting.
    /// </summary>
    private double? currentAttenuation;
    private int currentWavelength;
    private bool changingModuleSettings;
    private bool moduleOperationInProgress;
    private bool isBeamBlockActive;

    private NewAttenuatorModuleSettingsViewModel newSettings;

    private RelayCommand changeSettingsCommand;
    private AsyncRelayCommand toggleBeamBlockCommand;
    private AsyncRelayCommand<double> attenuateCommand;

    #endregion

    public AttenuatorModuleViewModel(IAttenuatorModule attenuatorModule, SemaphoreSlim hardwareLock,
        IDialogService dialogService) : base(attenuatorModule, hardwareLock, dialogService)
    {
        this.attenuatorModule = attenuatorModule;
        MinimumWavelength = attenuatorModule.MinimumWavelength;
        MaximumWavelength = attenuatorModule.MaximumWavelength;
        // The settings editor shares the hardware lock and is kept in step with
        // ModuleOperationInProgress through that property's setter.
        newSettings = new NewAttenuatorModuleSettingsViewModel(attenuatorModule, hardwareLock, dialogService);

        // Each handler compares the message's module by reference with this module, so messages
        // about other modules are ignored.
        Messenger.Register<NewModuleSettingsMessage>(this, (r, m) =>
            ((AttenuatorModuleViewModel)r).HandleNewModuleSettingsMessage(m));
        Messenger.Register<ModuleOperationStartedMessage>(this, (r, m) =>
            ((AttenuatorModuleViewModel)r).HandleModuleOperationStartedMessage(m));
        Messenger.Register<ModuleOperationFinishedMessage>(this, (r, m) =>
            ((AttenuatorModuleViewModel)r).HandleModuleOperationFinishedMessage(m));
        Messenger.Register<ModuleOperationErrorMessage>(this, (r, m) =>
            ((AttenuatorModuleViewModel)r).HandleModuleOperationErrorMessage(m));
    }

    protected override bool ModuleOperationInProgress
    {
        get => moduleOperationInProgress;
        set
        {
            moduleOperationInProgress = value;

            // The editor and both commands are told on every change, so their CanExecute checks
            // re-run against the new flag value.
            newSettings.UpdateModuleOperationInProgress(ModuleOperationInProgress);

            ToggleBeamBlockCommand.NotifyCanExecuteChanged();
            AttenuateCommand.NotifyCanExecuteChanged();
        }
    }

    #region Properties

    public double? CurrentAttenuation
    {
        get => currentAttenuation;
        private set
        {
            SetProperty(ref currentAttenuation, value);
            NotifyPropertyChanged("CurrentAttenuationDisplayCharacters");
        }
    }

    public char[] CurrentAttenuationDisplayCharacters
    {
        get
        {
            // Two digits before and after the point, rounded: 3.5 gives "03.50" and 12.346 gives
            // "12.35", so values below 100 give five characters, the same length as the
            // placeholder.
            return CurrentAttenuation == null ? new[] { '-', '-', '.', '-', '-' } : CurrentAttenuation.Value.ToString("00.00").ToCharArray();
        }
    }

    public int CurrentWavelength
    {
        get => currentWavelength;
        private set => SetProperty(ref currentWavelength, value);
    }

    public int MinimumWavelength { get; private set; }

    public int MaximumWavelength { get; private set; }

    public bool ChangingModuleSettings
    {
        get => changingModuleSettings;
        set => SetProperty(ref changingModuleSettings, value);
    }

    public bool IsBeamBlockActive
    {
        get => isBeamBlockActive;
        set => SetProperty(ref isBeamBlockActive, value);
    }

    #endregion

    public INewModuleSettingsViewModel<AttenuatorModuleSettings> NewSettings => newSettings;

    public RelayCommand ChangeSettingsCommand => changeSettingsCommand ??= new RelayCommand(() =>
    {
        // Seeds the editor with the current wavelength only.
        NewSettings.LoadSettings(new AttenuatorModuleSettings(CurrentWavelength));
    }, () => true);

    public AsyncRelayCommand ToggleBeamBlockCommand => toggleBeamBlockCommand ??= new AsyncRelayCommand(async () =>
    {
        // Sending the started message also reaches this instance's own handler, which sets
        // ModuleOperationInProgress and so disables both commands before the lock is awaited.
        Messenger.Send(new ModuleOperationStartedMessage(attenuatorModule, EModuleOperation.ToggleBeamBlock));
        NewSettings.UpdateModuleOperationInProgress(true);

        await hardwareLock.WaitAsync();
        try
        {
            // Requests the opposite of the last reported state; IsBeamBlockActive is not changed
            // here and only follows once UpdateState reports the new state.
            await attenuatorModule.SetBeamBlockStateAsync(IsBeamBlockActive
                ? EBeamBlockState.Unblocked
                : EBeamBlockState.Blocked);

            Messenger.Send(new ModuleOperationFinishedMessage(attenuatorModule, EModuleOperation.ToggleBeamBlock));
            NewSettings.UpdateModuleOperationInProgress(false);
        }
        catch (Exception ex)
        {
            Messenger.Send(new ModuleOperationErrorMessage(attenuatorModule, EModuleOperation.ToggleBeamBlock, ex));
            NewSettings.UpdateModuleOperationInProgress(false);
            // The dialog is awaited inside the catch, so the hardware lock stays held until it
            // closes and the finally block runs.
            await dialogService.ShowErrorAsync($"An error occurred toggling {Name} beam block.");
        }
        finally
        {
            hardwareLock.Release();
        }
    }, () => !ModuleOperationInProgress && !refreshOperationInProgress);

    public AsyncRelayCommand<double> AttenuateCommand => attenuateCommand ??= new AsyncRelayCommand<double>(async attenuation =>
    {
        // Without a known attenuation there is no base to add the step to; returning here comes
        // before any message is sent, so there is no in-progress state to undo.
        if (currentAttenuation == null) return;

        Messenger.Send(new ModuleOperationStartedMessage(attenuatorModule, EModuleOperation.Attenuate));
        NewSettings.UpdateModuleOperationInProgress(true);

        await hardwareLock.WaitAsync();
        try
        {
            // The parameter is a relative step clamped to 0..MaximumAttenuation: with current 3
            // and a step of -5 the target -2 becomes 0; with a maximum of 30, current 28 and a
            // step of 5 the target 33 becomes 30.
            var targetAttenuation = (double)currentAttenuation + attenuation;

            if (targetAttenuation < 0)
            {
                targetAttenuation = 0;
            }
            else if (targetAttenuation > attenuatorModule.MaximumAttenuation)
            {
                targetAttenuation = attenuatorModule.MaximumAttenuation;
            }

            await attenuatorModule.ChangeAttenuationAsync(targetAttenuation);

            // Reads the attenuation back so the display shows what the module reached rather than
            // the requested target.
            CurrentAttenuation = await attenuatorModule.GetAttenuationAsync();

            Messenger.Send(new ModuleOperationFinishedMessage(attenuatorModule, EModuleOperation.Attenuate));
            NewSettings.UpdateModuleOperationInProgress(false);
        }
        catch (Exception ex)
        {
            Messenger.Send(new ModuleOperationErrorMessage(attenuatorModule, EModuleOperation.Attenuate, ex));
            NewSettings.UpdateModuleOperationInProgress(false);
            await dialogService.ShowErrorAsync($"An error occurred changing {Name} attenuation.");
        }
        finally
        {
            hardwareLock.Release();
        }
    }, attenuation => !ModuleOperationInProgress && !refreshOperationInProgress);

    public override async Task RefreshAsync()
    {
        UpdateRefreshOperationInProgress(true);

        // Only the wavelength is read here; attenuation and beam block state come in through
        // UpdateState.
        CurrentWavelength = await attenuatorModule.GetWavelengthAsync();

        UpdateRefreshOperationInProgress(false);
    }

    #region New Settings

    private void HandleNewModuleSettingsMessage(NewModuleSettingsMessage message)
    {
        if (message.Module == attenuatorModule)
        {
            // Ends the settings edit; the message carries the applied settings, and their
            // wavelength becomes the shown one without a hardware read.
            ChangingModuleSettings = false;

            var settings = message.Settings as AttenuatorModuleSettings;
            CurrentWavelength = settings!.Wavelength;
        }
    }

    #endregion

    #region Module Operations

    private void HandleModuleOperationStartedMessage(ModuleOperationStartedMessage message)
    {
        if (message.Module == attenuatorModule)
        {
            ModuleOperationInProgress = true;
        }
    }

    private void HandleModuleOperationFinishedMessage(ModuleOperationFinishedMessage message)
    {
        if (message.Module == attenuatorModule)
        {
            // Finished and error both clear the flag, so either outcome re-enables the commands.
            ModuleOperationInProgress = false;
        }
    }

    private void HandleModuleOperationErrorMessage(ModuleOperationErrorMessage message)
    {
        if (message.Module == attenuatorModule)
        {
            ModuleOperationInProgress = false;
        }
    }

    #endregion

    #region Refresh

    public override void RefreshCommands()
    {
        // Both CanExecute checks also read refreshOperationInProgress, which the
        // ModuleOperationInProgress setter does not cover, so this is how a change in it reaches
        // the commands.
        AttenuateCommand.NotifyCanExecuteChanged();
        ToggleBeamBlockCommand.NotifyCanExecuteChanged();
    }

    public override void UpdateState(IModuleStateUpdate stateUpdate)
    {
        var attenuatorModuleStateUpdate = stateUpdate as AttenuatorModuleStateUpdate;

        // Polled values are dropped during a refresh or a module operation, so they do not
        // overwrite values that the running operation is changing.
        if (refreshOperationInProgress || ModuleOperationInProgress) return;
        CurrentWavelength = attenuatorModuleStateUpdate.Wavelength;
        CurrentAttenuation = attenuatorModuleStateUpdate.Attenuation;
        // Any state other than Blocked counts as not active.
        IsBeamBlockActive = attenuatorModuleStateUpdate.BeamBlockState == EBeamBlockState.Blocked;
    }

    #endregion
}
