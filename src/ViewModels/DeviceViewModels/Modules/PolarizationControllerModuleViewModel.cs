/*
 * Presents a polarization controller module to the UI. It builds one selectable entry for each
 * polarization enum value and tracks which state the hardware reports as active. A command changes
 * that state: it waits on the shared semaphore so it does not overlap other hardware calls, and
 * sends started, finished or error messages through the messenger. After a change it reads the
 * state back from the module instead of keeping the requested value, and it shows a dialog if the
 * change fails. Each entry listens to the parent's PropertyChanged and recomputes its own active
 * flag when ActiveState changes, while pushed updates are dropped during a switch or refresh.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using XNDashboard.Messages;
using XNDashboard.Runners.State;
using Cybevel.Core.Presentation;
using Cybevel.Core.ViewModel;
using Cybevel.Hardware.Devices.Modular.Modules;
using Cybevel.Hardware.Devices.Modular.Modules.Polarization;
using Cybevel.Hardware.Devices.Polarization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;

namespace XNDashboard.ViewModels.DeviceViewModels.Modules
{
    class PolarizationControllerModuleViewModel : ModuleViewModel
    {
        public PolarizationControllerModuleViewModel(IModule module, SemaphoreSlim hardwareLock, IDialogService dialogService) : base(module, hardwareLock, dialogService)
        {
            // The cast throws InvalidCastException if the module does not implement
            // IPolarizationControllerModule; by then the base constructor has already received it.
            this.module = (IPolarizationControllerModule)module;
            Index = module.Index;
            waveplates = new List<double>();
            states = new ObservableCollection<PolarizationStateViewModel>();
            // Entries follow the enum's declaration order, and each one subscribes to this view
            // model while it is being built, so it sees every later ActiveState change.
            foreach (EPolarizationState state in Enum.GetValues(typeof(EPolarizationState)))
            {
                states.Add(new PolarizationStateViewModel(this, state));
            }
        }

        IPolarizationControllerModule module;
        ObservableCollection<PolarizationStateViewModel> states;
        bool moduleOperationInProgress;
        int index;
        EPolarizationState? activeState;
        List<double> waveplates;

        
        /// <summary>
        /// Besides its own notification, the setter raises OperationOrRefreshInProgress and
        /// re-evaluates can-execute, so the busy indicator and the state buttons change together.
        /// </summary>
        protected override bool ModuleOperationInProgress
        {
            get => moduleOperationInProgress;
            set
            {
                SetProperty(ref moduleOperationInProgress, value);
                OnPropertyChanged(nameof(OperationOrRefreshInProgress));
                RefreshCommands();
            }
        }

        /// <summary>
        /// This is derived with no backing field of its own, so both the ModuleOperationInProgress
        /// setter and UpdateRefreshOperationInProgress raise its change explicitly.
        /// </summary>
        public bool OperationOrRefreshInProgress => moduleOperationInProgress || refreshOperationInProgress;

        public int Index
        {
            get => index;
            private set => SetProperty(ref index, value);
        }

        public EPolarizationState? ActiveState
        {
            get => activeState;
            private set => SetProperty(ref activeState, value);
        }

        public ObservableCollection<PolarizationStateViewModel> States
        {
            get => states;
        }

        public List<double> Waveplates => waveplates;

        AsyncRelayCommand<EPolarizationState>? switchToStateCommand;
        public AsyncRelayCommand<EPolarizationState> SwitchToStateCommand
        {
            get
            {
                // The command is created on first access and cached; RefreshCommands also reaches
                // it through this getter.
                switchToStateCommand ??= new AsyncRelayCommand<EPolarizationState>(async (newState) =>
                {
                    Messenger.Send(new ModuleOperationStartedMessage(module, EModuleOperation.SwitchToPolarizationState));
                    // The flag is set before waiting for the lock, so can-execute is already false
                    // while the command is queued behind other hardware calls.
                    ModuleOperationInProgress = true;
                    await hardwareLock.WaitAsync();
                    try
                    {
                        await module.SetPolarizationStateAsync(newState);
                        // ActiveState comes from the readback rather than from newState, so the UI
                        // shows whatever state the device reports after the set.
                        ActiveState = await module.GetPolarizationStateAsync();
                        Messenger.Send(new ModuleOperationFinishedMessage(module, EModuleOperation.SwitchToPolarizationState));
                    }
                    catch (Exception ex)
                    {
                        Messenger.Send(new ModuleOperationErrorMessage(module, EModuleOperation.SwitchToPolarizationState, ex));
                        await dialogService.ShowErrorAsync(ex.Message, "Error", null);
                    }
                    finally
                    {
                        // unlock it
                        hardwareLock.Release();

                        // This runs after the catch, so the busy flag stays set until the awaited
                        // error dialog call returns, and it is cleared on both success and
                        // failure.
                        ModuleOperationInProgress = false;
                    }
                }, (newState) => (ModuleOperationInProgress == false && refreshOperationInProgress == false));
                return switchToStateCommand;
            }
        }

        /// <summary>
        /// The base call stores the flag; this override adds the notification for the combined
        /// property, which depends on that flag.
        /// </summary>
        public override void UpdateRefreshOperationInProgress(bool refreshOperationInProgress)
        {
            base.UpdateRefreshOperationInProgress(refreshOperationInProgress);
            OnPropertyChanged(nameof(OperationOrRefreshInProgress));
        }

        public async override Task RefreshAsync()
        {
            // The refresh flag brackets the readback so that UpdateState ignores pushed updates
            // meanwhile.
            UpdateRefreshOperationInProgress(true);
            ActiveState = await module.GetPolarizationStateAsync();
            UpdateRefreshOperationInProgress(false);
        }

        public override void RefreshCommands()
        {
            SwitchToStateCommand.NotifyCanExecuteChanged();
        }

        public override void UpdateState(IModuleStateUpdate stateUpdate)
        {
            // A pushed update arriving during a switch or refresh is discarded, so it cannot
            // overwrite that operation's readback.
            if (ModuleOperationInProgress) return;
            if (refreshOperationInProgress) return;

            // This is a direct cast, so any other IModuleStateUpdate type throws
            // InvalidCastException here.
            ActiveState = ((PolarizationModuleStateUpdate)stateUpdate).ActiveState;
        }
    }

    /// <summary>
    /// Represents one selectable polarization state and mirrors whether it is the parent's active
    /// state.
    /// </summary>
    class PolarizationStateViewModel : ViewModelBase, IDisposable
    {
        string name;
        PolarizationControllerModuleViewModel? parent;
        EPolarizationState state;
        string? icon = null;
        string? header = null;
        bool isActive;

        public PolarizationStateViewModel(PolarizationControllerModuleViewModel module, EPolarizationState? state)
        {
            State = state!.Value;
            parent = module;
            // The parent's event keeps a reference to this entry until Dispose removes the
            // handler.
            parent.PropertyChanged += Module_PropertyChanged;

            if (state != null)
            {
                // Maps each state to its display text and throws for any other value, so a new
                // enum member needs a case here, because the parent builds an entry for every
                // member.
                switch (state)
                {
                    case EPolarizationState.RHC:
                        header = "Right Hand Circular";
                        break;
                    case EPolarizationState.LHC:
                        header = "Left Hand Circular";
                        break;
                    case EPolarizationState.H:
                        header = "Horizontal";
                        break;
                    case EPolarizationState.V:
                        header = "Vertical";
                        break;
                    case EPolarizationState.P45:
                        header = "+45°";
                        break;
                    case EPolarizationState.M45:
                        header = "-45°";
                        break;
                    default:
                        throw new NotImplementedException("Unidentified polarization state detected");
                }
            }
            // Name is the enum identifier, for example "P45", while Header holds the display text,
            // for example "+45°".
            name = state.ToString()!;

        }

        void Module_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PolarizationControllerModuleViewModel.ActiveState))
            {
                // This is a nullable comparison: when ActiveState is null, every entry becomes
                // inactive.
                IsActiveState = parent!.ActiveState == State;
            }
        }

        public override string Name => name;

        public EPolarizationState State
        {
            get => state;
            private set
            {
                SetProperty(ref state, value);
            }
        }

        public PolarizationControllerModuleViewModel? Parent => parent;

        public string? Header => header;

        public string? Icon
        {
            get => icon;
            set => SetProperty(ref icon, value);
        }

        public bool IsActiveState
        {
            get => isActive;
            private set
            {
                if (IsActiveState == value)
                    NotifyPropertyChanged("IsActive");
                else
                    SetProperty(ref isActive, value);
            }
        }

        /// <summary>
        /// Detaches from the parent and clears the reference; a second call finds parent null and
        /// does nothing.
        /// </summary>
        public void Dispose()
        {
            if (parent != null)
            {
                parent.PropertyChanged -= Module_PropertyChanged;
                parent = null;
            }
        }
    }
}
