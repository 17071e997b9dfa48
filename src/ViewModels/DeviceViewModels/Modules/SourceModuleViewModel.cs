/*
 * Shows a source module as a list of sub-module view models, one per source, with enable-all and
 * disable-all commands and an optional case temperature. The ModuleOperationInProgress flag is set
 * by this view model's own commands and by started, finished and error messages about the same
 * module from any sender. While that flag or the refresh flag is set, pushed state updates are
 * ignored. The hardware lock is shared with each sub-module, and RefreshCommands is passed on to
 * every sub-module.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Cybevel.Core.Presentation;
using Cybevel.Hardware.Devices.Modular.Modules.Source;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using XNDashboard.Messages;
using XNDashboard.Runners.State;

namespace XNDashboard.ViewModels.DeviceViewModels.Modules
{
    internal class SourceModuleViewModel : ModuleViewModel
    {
        private ISourceModule sourceModule;
        private string name;
        private bool moduleOperationInProgress;
        private ObservableCollection<SourceSubModuleViewModel> subModules;
        private AsyncRelayCommand enableAllCommand;
        private AsyncRelayCommand disableAllCommand;

        private bool supportsTemperature;
        private bool supportsEnableAllCommands;
        /// <summary>
        /// Only finite readings are ever stored here; see the setter.
        /// </summary>
        private double caseTemperature;

        public SourceModuleViewModel(ISourceModule module, SemaphoreSlim hardwareLock, IDialogService dialogService)
            : base(module, hardwareLock, dialogService)
        {
            this.sourceModule = module;
            this.subModules = new ObservableCollection<SourceSubModuleViewModel>();
            // Takes the sources by position, from 0 to NumberOfSources - 1, from Sources.
            for (int i = 0; i < this.sourceModule.NumberOfSources; i++)
            {
                // Each sub-module receives this view model, the module and the same shared lock.
                this.subModules.Add(new SourceSubModuleViewModel(this, module, this.sourceModule.Sources[i], hardwareLock, dialogService));
            }

            // Each handler reaches this instance through the recipient argument r instead of
            // capturing this, and acts only when the message names this module.
            this.Messenger.Register<ModuleOperationStartedMessage>(this, (r, m) => ((SourceModuleViewModel)r).HandleModuleOperationStartedMessage(m));
            this.Messenger.Register<ModuleOperationFinishedMessage>(this, (r, m) => ((SourceModuleViewModel)r).HandleModuleOperationFinishedMessage(m));
            this.Messenger.Register<ModuleOperationErrorMessage>(this, (r, m) => ((SourceModuleViewModel)r).HandleModuleOperationErrorMessage(m));
            // Goes through the property so the OperationInProgress notification is also raised at
            // construction.
            this.ModuleOperationInProgress = false;

            // Temperature support is decided once, by whether the module is a
            // SourceModuleWithCaseTemperature instance.
            if (this.sourceModule is SourceModuleWithCaseTemperature sourceTemperature)
            {
                this.SupportsTemperature = true;
                this.CaseTemperature = double.NaN;
            }
            else
            {
                this.SupportsTemperature = false;
            }

            this.SupportsEnableAllCommands = true;
            this.name = $"XCS Source Module {this.sourceModule.Index}";
        }

        /// <summary>
        /// Stores a value only when it differs from the current one and is finite. For example,
        /// after 35.2 is stored, a NaN or infinite value leaves 35.2 in place.
        /// </summary>
        public double CaseTemperature
        {
            get => this.caseTemperature;
            set
            {
                if (value != this.caseTemperature)
                {
                    if (!double.IsNaN(value) && !double.IsInfinity(value))
                        this.SetProperty(ref this.caseTemperature, value);
                }
            }
        }

        public bool SupportsTemperature
        {
            get => this.supportsTemperature;
            set => this.SetProperty(ref this.supportsTemperature, value);
        }

        public bool SupportsEnableAllCommands
        {
            get => this.supportsEnableAllCommands;
            set => this.SetProperty(ref this.supportsEnableAllCommands, value);
        }

        public ObservableCollection<SourceSubModuleViewModel> SubModules { get => this.subModules; }

        /// <summary>
        /// Also raises OperationInProgress, because that public read-only property mirrors this
        /// protected flag for binding.
        /// </summary>
        protected override bool ModuleOperationInProgress
        {
            get => this.moduleOperationInProgress;
            set
            {
                this.SetProperty(ref this.moduleOperationInProgress, value);
                this.OnPropertyChanged("OperationInProgress");
            }
        }

        public bool OperationInProgress { get => this.ModuleOperationInProgress; }

        /// <summary>
        /// Created on first access with no canExecute predicate. The started message is sent before
        /// the lock is taken; this view model also receives that message and sets its busy flag
        /// through its own handler.
        /// </summary>
        public AsyncRelayCommand EnableAllCommand
        {
            get
            {
                if (this.enableAllCommand is null)
                {
                    this.enableAllCommand = new AsyncRelayCommand(async () =>
                    {
                        this.Messenger.Send(new ModuleOperationStartedMessage(this.sourceModule, EModuleOperation.ToggleOnAllSources));
                        this.ModuleOperationInProgress = true;
                        await this.hardwareLock.WaitAsync();
                        try
                        {
                            await this.sourceModule.TurnOnAllSourcesAsync();
                            // The finished message is sent only on success, and the error message
                            // is sent on failure. Either one clears the flag through the handlers,
                            // and finally clears it again.
                            this.Messenger.Send(new ModuleOperationFinishedMessage(this.sourceModule, EModuleOperation.ToggleOnAllSources));
                        }
                        catch (Exception ex)
                        {
                            this.Messenger.Send(new ModuleOperationErrorMessage(this.sourceModule, EModuleOperation.ToggleOnAllSources, ex));
                            await this.dialogService.ShowErrorAsync(ex.Message, "Error");
                        }
                        finally
                        {
                            // In every path the lock is released first and then the busy flag is
                            // cleared, including when the error dialog throws.
                            this.hardwareLock.Release();
                            this.ModuleOperationInProgress = false;
                        }
                    });
                }
                return this.enableAllCommand;
            }
        }

        /// <summary>
        /// Mirrors EnableAllCommand but turns all sources off and reports ToggleOffAllSources.
        /// </summary>
        public AsyncRelayCommand DisableAllCommand
        {
            get
            {
                if (this.disableAllCommand is null)
                {
                    this.disableAllCommand = new AsyncRelayCommand(async () =>
                    {
                        this.Messenger.Send(new ModuleOperationStartedMessage(this.sourceModule, EModuleOperation.ToggleOffAllSources));
                        this.ModuleOperationInProgress = true;
                        await this.hardwareLock.WaitAsync();
                        try
                        {
                            await this.sourceModule.TurnOffAllSourcesAsync();
                            this.Messenger.Send(new ModuleOperationFinishedMessage(this.sourceModule, EModuleOperation.ToggleOffAllSources));
                        }
                        catch (Exception ex)
                        {
                            this.Messenger.Send(new ModuleOperationErrorMessage(this.sourceModule, EModuleOperation.ToggleOffAllSources, ex));
                            await this.dialogService.ShowErrorAsync(ex.Message, "Error");
                        }
                        finally
                        {
                            this.hardwareLock.Release();
                            this.ModuleOperationInProgress = false;
                        }
                    });
                }
                return this.disableAllCommand;
            }
        }

        /// <summary>
        /// Raising the refresh flag goes through the base class, which calls RefreshCommands on
        /// each sub-module. The sub-modules are then refreshed one at a time, in list order, before
        /// the flag is cleared.
        /// </summary>
        public override async Task RefreshAsync()
        {
            this.UpdateRefreshOperationInProgress(true);
            foreach (var subModule in this.SubModules)
            {
                await subModule.RefreshAsync();
            }
            this.UpdateRefreshOperationInProgress(false);
        }

        public override void RefreshCommands()
        {
            foreach (var subModule in this.SubModules)
            {
                subModule.RefreshCommands();
            }
        }

        /// <summary>
        /// Pushed updates are dropped while a module operation or a refresh is in progress.
        /// </summary>
        public override void UpdateState(IModuleStateUpdate stateUpdate)
        {
            if (this.ModuleOperationInProgress || this.refreshOperationInProgress)
                return;

            // The cast throws InvalidCastException for any other update type.
            SourceModuleStateUpdate sourceModuleStateUpdate = (SourceModuleStateUpdate)stateUpdate;

            // A NaN reading leaves the previous temperature in place.
            if (!double.IsNaN(sourceModuleStateUpdate.CaseTemperature))
                this.CaseTemperature = sourceModuleStateUpdate.CaseTemperature;

            foreach (var submoduleUpdate in sourceModuleStateUpdate.SubModuleStates)
            {
                // Matches each sub-module update by Index; First throws InvalidOperationException
                // when no sub-module has that index.
                var subModule = this.SubModules.First(subModule => subModule.Index == submoduleUpdate.Index);
                subModule.UpdateState(submoduleUpdate);
            }
        }

        /// <summary>
        /// Compares by reference with this view model's module, so messages from any sender about
        /// the same module, such as a settings apply, also mark it busy.
        /// </summary>
        private void HandleModuleOperationStartedMessage(ModuleOperationStartedMessage message)
        {
            if (message.Module == this.sourceModule)
            {
                this.ModuleOperationInProgress = true;
            }
        }

        private void HandleModuleOperationFinishedMessage(ModuleOperationFinishedMessage message)
        {
            if (message.Module == this.sourceModule)
            {
                this.ModuleOperationInProgress = false;
            }
        }

        /// <summary>
        /// A failed operation clears the busy flag just as a finished one does.
        /// </summary>
        private void HandleModuleOperationErrorMessage(ModuleOperationErrorMessage message)
        {
            if (message.Module == this.sourceModule)
            {
                this.ModuleOperationInProgress = false;
            }
        }
    }
}
