using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Cybevel.Core.ModernWpf;
using Cybevel.Core.Presentation;
using Cybevel.Core.ViewModel;
using Cybevel.Hardware.Devices.General;
using Cybevel.Hardware.Devices.Modular;
using Cybevel.Hardware.Devices.Modular.Modules;
using Cybevel.Hardware.Exceptions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using XNDashboard.Messages;
using XNDashboard.Runners;
using XNDashboard.Runners.State;
using XNDashboard.Services;
using XNDashboard.ViewModels.DeviceViewModels.Modules;

namespace XNDashboard.ViewModels.DeviceViewModels
{
    /// <summary>
    /// View model that represents a device that controls modules such as SCUD or XLR.
    /// </summary>
    internal class ModuleControllerViewModel : DeviceViewModel
    {
        private IModuleController moduleController;
        private ModuleControllerRunner moduleControllerRunner;

        private CancellationTokenSource cancellationTokenSource;

        private ObservableCollection<ModuleViewModel> modules;
        private ModuleViewModel selectedModule;
        private int activeModuleIndex;

        private Progress<Exception> exceptionProgress;
        private Progress<IReadOnlyList<IModuleStateUpdate>> stateProgress;
        private Task realTimeTask;

        /// <summary>
        /// A single-slot semaphore shared with the runner and every module view model, so only one
        /// of them talks to the hardware at a time.
        /// </summary>
        private SemaphoreSlim hardwareLock;

        private ModuleViewModelFactory moduleViewModelFactory;

        // List to keep track of what modules have operations in progress
        List<IModule> modulesWithOperationInProgress = new List<IModule>();

        public ModuleControllerViewModel(IModuleController moduleController, IPopOutManagerService popOutService, IDialogService dialogService) : base(moduleController, popOutService, dialogService)
        {
            this.moduleController = moduleController;
            this.hardwareLock = new SemaphoreSlim(1, 1);

            // The runner receives the same lock, so monitoring pauses while a refresh holds it.
            this.moduleControllerRunner = new ModuleControllerRunner(this.hardwareLock);

            this.modules = new ObservableCollection<ModuleViewModel>();

            this.cancellationTokenSource = new CancellationTokenSource();

            this.moduleViewModelFactory = new ModuleViewModelFactory(this.hardwareLock, dialogService);

            // Progress<T> posts callbacks to the context captured here, so build this view model
            // on the UI thread if the handlers touch bound collections.
            this.exceptionProgress = new Progress<Exception>(this.HandleExceptionUpdate);
            this.stateProgress = new Progress<IReadOnlyList<IModuleStateUpdate>>(this.HandleNewStateUpdate);

            PropertyChanged += this.ModuleControllerViewModel_PropertyChanged;

            // Since the IsConnected and IsNotConnected property depends on the state
            // of the base device class, we need to send an update to those two properties
            // when we call initialize since that changes the state of the devices.
            NotifyPropertyChanged(nameof(IsConnected));
            // Raised in the constructor because the base constructor may already have changed
            // device state.
            NotifyPropertyChanged(nameof(IsNotConnected));

            // Register operation messages
            this.Messenger.Register<ModuleOperationStartedMessage>(this, (r, m) => ((ModuleControllerViewModel)r).HandleModuleOperationStartedMessage(m));    // Module operation started
            this.Messenger.Register<ModuleOperationFinishedMessage>(this, (r, m) => ((ModuleControllerViewModel)r).HandleModuleOperationFinishedMessage(m)); // Module operation finished
            // Registration ties this instance to the messenger; the handlers read
            // modulesWithOperationInProgress, which each successful RefreshAsync starts anew.
            this.Messenger.Register<ModuleOperationErrorMessage>(this, (r, m) => ((ModuleControllerViewModel)r).HandleModuleOperationErrorMessage(m));   // Module operation error
        }

        /// <summary>
        /// The list of modules in this module controller.
        /// </summary>
        public ObservableCollection<ModuleViewModel> Modules
        {
            get => this.modules;
        }

        /// <summary>
        /// The currently selected/active module in the module controller.
        /// </summary>
        public ModuleViewModel SelectedModule
        {
            get => this.selectedModule;
            set => SetProperty(ref this.selectedModule, value);
        }

        /// <summary>
        /// The index for the currently selected/active module in the module controller.
        /// </summary>
        public int ActiveModuleIndex
        {
            get => this.activeModuleIndex;
            set => SetProperty(ref this.activeModuleIndex, value);
        }

        public override bool IsBusy
        {
            get => base.IsBusy;
            protected set
            {
                // Writes through only on a real change, so repeated start messages do not raise
                // notifications again.
                if (IsBusy != value)
                {
                    base.IsBusy = value;
                }
            }
        }

        /// <summary>
        /// The firmware version.
        /// </summary>
        public string FirmwareVersion
        {
            // Empty until the controller is initialized, so a FirmwareVersion that is not yet set
            // is never read.
            get => this.moduleController.IsInitialized ? this.moduleController.FirmwareVersion.ToString() : string.Empty;
        }

        public override async Task RefreshAsync()
        {
            // Tell every module view model to update their refresh operation to true.
            foreach (ModuleViewModel module in this.Modules)
            {
                // Marked before the monitor is stopped, so the modules show as refreshing during
                // the whole cancel-and-reload sequence.
                module.UpdateRefreshOperationInProgress(true);
            }

            if (this.realTimeTask != null)
            {
                // Cancel the task thread to kill the realtime loop.
                this.cancellationTokenSource.Cancel();
                // The monitor loop must finish before the token is replaced and the hardware lock
                // is taken; otherwise two loops could run at once.
                await this.realTimeTask;
            }

            // If the cancellation token has been cancelled, then dispose it since we don't need to use it anymore
            if (this.cancellationTokenSource.IsCancellationRequested)
            {
                // A cancelled source cannot be reset, so it is swapped for a fresh one that the
                // next monitor loop can use.
                this.cancellationTokenSource.Dispose();

                // Instantiate a new token since we might call realtime loop again for some reason.
                this.cancellationTokenSource = new CancellationTokenSource();
            }

            // The finally releases the lock even if WaitAsync itself throws, which can free a slot
            // this call never took.
            try
            {
                await this.hardwareLock.WaitAsync();

                await this.moduleController.RefreshAsync();

                try
                {
                    // Devices that answer the address query unexpectedly show "N/A" instead of
                    // failing the whole refresh.
                    this.IPAddress = (await moduleController.GetIPAddressAsync()).ToString();
                }
                catch (UnexpectedDeviceResponseException)
                {
                    this.IPAddress = "N/A";
                }
                NotifyPropertyChanged(nameof(FirmwareVersion));

                // Rebuilds the module view models after the controller refresh, so they wrap the
                // module objects that were just reloaded.
                this.UpdateModuleList();

                foreach (ModuleViewModel module in this.Modules)
                {
                    await module.RefreshAsync();
                }

                // Reset here so operation tracking starts empty for the new module set.
                modulesWithOperationInProgress = new List<IModule>();
                // Not awaited; the loop keeps running after this method returns and is stopped
                // through the token on the next refresh or uninitialize.
                this.realTimeTask = this.moduleControllerRunner.MonitorModulesAsync(this.moduleController, this.exceptionProgress, this.stateProgress, this.cancellationTokenSource.Token);
            }
            catch (Exception e)
            {
                // The initialization failed. We need to notify the containing device manager a failed initialize
                throw e;
            }
            finally
            {
                // Released before the modules are told refreshing ended, which frees the monitor
                // loop to take the lock.
                this.hardwareLock.Release();

                // Tell every module view model to update their refresh operation to false.
                foreach (ModuleViewModel module in this.Modules)
                {
                    module.UpdateRefreshOperationInProgress(false);
                }
            }
        }

        /// <summary>
        /// Same cancel, await and replace-token order as RefreshAsync, so a later refresh starts
        /// with a usable token.
        /// </summary>
        protected override async Task UninitializeAsync()
        {
            // On Uninitialize, we must try to cancel the realtime task.
            if (this.realTimeTask != null)
            {
                // Cancel the task thread to kill the realtime loop.
                this.cancellationTokenSource.Cancel();
                await this.realTimeTask;
            }

            if (this.cancellationTokenSource.IsCancellationRequested)
            {
                this.cancellationTokenSource.Dispose();

                // Instantiate a new token since we might call realtime loop again for some reason.
                this.cancellationTokenSource = new CancellationTokenSource();
            }
        }

        #region Private Functions

        /// <summary>
        /// Place the incoming exception onto the error message to be shown on the UI.
        /// </summary>
        private void HandleExceptionUpdate(Exception value)
        {
            this.Messenger.Send(new ErrorMessage(value));
        }

        /// <summary>
        /// Relies on states being in module order and holding at least NumberOfModules entries; a
        /// short list throws ArgumentOutOfRangeException.
        /// </summary>
        private void HandleNewStateUpdate(IReadOnlyList<IModuleStateUpdate> states)
        {
            for(int i = 0; i < this.moduleController.NumberOfModules; i++)
            {
                this.Modules[i].UpdateState(states[i]);
            }
        }

        /// <summary>
        /// Update the list of modules stored inside this module controller.
        /// </summary>
        private void UpdateModuleList()
        {
            // Old count is taken first; new items are appended and then this many are removed from
            // the front, so the list is never empty while it is swapped.
            int numberOfModules = this.modules.Count();

            // We add the new modules first and then remove the old ones.
            for (int i = 0; i < this.moduleController.NumberOfModules; i++)
            {
                // Create the associated mdule viewmodel and add it to the list
                this.modules.Add(this.moduleViewModelFactory.CreateModuleViewModel(this.moduleController.Modules[i]));
            }

            // Remove the old modules from the left side (the modules that were already in the list).
            for (int i = 0; i < numberOfModules; i++)
            {
                // Removed view models are not disposed here.
                this.modules.RemoveAt(0);
            }

            NotifyPropertyChanged(nameof(this.Modules));
        }

        /// <summary>
        /// The Event Handlers for the PropertyChanged event.
        /// </summary>
        private async void ModuleControllerViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(this.IsPoppedOut))
            {
                // Need to wait for the layout to update after this view model gets popped out
                // before refreshing the module viewmodel commands.
                await Task.Delay(15);
                foreach (ModuleViewModel module in this.Modules)
                {
                    module.RefreshCommands();
                }
            }
        }
        #endregion

        #region Message Handlers

        /// <summary>
        /// Handles the ModuleOperationStartedMessage message.
        /// </summary>
        private void HandleModuleOperationStartedMessage(ModuleOperationStartedMessage message)
        {
            // Each handler checks the module belongs to this controller, because the messenger
            // delivers every module's messages to all controllers.
            if (this.moduleController.IsInitialized)
            {
                // Check if the module that sent the message is one of the modules in this controller.
                if (this.moduleController.Modules.Contains(message.Module))
                {
                    // Add the module to the list of modules that are in operation.
                    // If a new module is added that wasn't in the list before, then
                    // we set the module controller to busy
                    this.modulesWithOperationInProgress.Add(message.Module);
                    // The list can hold one module twice; Remove takes out only one copy, so busy
                    // clears only after an equal number of finish or error messages.
                    this.IsBusy = true;
                }
            }
        }

        /// <summary>
        /// Handles the ModuleOperationFinishedMessage message.
        /// </summary>
        private void HandleModuleOperationFinishedMessage(ModuleOperationFinishedMessage message)
        {
            if (this.moduleController.IsInitialized)
            {
                // Check if the module that sent the message is one of the modules in this controller.
                if (this.moduleController.Modules.Contains(message.Module))
                {
                    // Remove the module to the list of modules that are in operation.
                    this.modulesWithOperationInProgress.Remove(message.Module);

                    // If there is no more modules that have an operation in the list
                    // we notify the user that this module controller finished from being busy.
                    if (!this.modulesWithOperationInProgress.Any())
                    {
                        // Busy clears only when no module is still running an operation.
                        this.IsBusy = false;
                    }
                }
            }
        }

        /// <summary>
        /// Handles the ModuleOperationErrorMessage message.
        /// </summary>
        private void HandleModuleOperationErrorMessage(ModuleOperationErrorMessage message)
        {
            if (this.moduleController.IsInitialized)
            {
                // Check if the module that sent the message is one of the modules in this controller.
                if (this.moduleController.Modules.Contains(message.Module))
                {
                    // Remove the module to the list of modules that are in operation.
                    this.modulesWithOperationInProgress.Remove(message.Module);

                    // If there is no more modules that have an operation in the list
                    // we notify the user that this module controller finished from being busy.
                    if (!this.modulesWithOperationInProgress.Any())
                    {
                        // An error counts as the end of an operation, so busy clears the same way
                        // as after a normal finish.
                        this.IsBusy = false;
                    }
                }
            }
        }
        #endregion
    }
}
