/*
 * Abstract base for module view models made by the factory. It sets the display name to "Module "
 * followed by the module index and keeps the hardware lock and dialog service for subclasses.
 * Subclasses provide refreshing, command re-evaluation and state updates.
 */
using Cybevel.Core.Presentation;
using Cybevel.Core.ViewModel;
using Cybevel.Hardware.Devices.Modular.Modules;
using System;
using System.Threading;
using System.Threading.Tasks;
using XNDashboard.Runners.State;

namespace XNDashboard.ViewModels.DeviceViewModels.Modules
{
    internal abstract class ModuleViewModel : ViewModelBase
    {
        private string name;
        /// <summary>
        /// One instance supplied from outside; the factory passes the same lock to every module
        /// view model it creates.
        /// </summary>
        protected SemaphoreSlim hardwareLock;
        protected bool refreshOperationInProgress;
        protected IDialogService dialogService;

        public ModuleViewModel(IModule module, SemaphoreSlim hardwareLock, IDialogService dialogService)
        {
            this.name = $"Module {module.Index}";
            this.hardwareLock = hardwareLock;
            this.dialogService = dialogService;
        }

        public override string Name
        {
            get => this.name;
        }

        protected abstract bool ModuleOperationInProgress { get; set; }

        public abstract Task RefreshAsync();

        public abstract void RefreshCommands();

        /// <summary>
        /// Stores the flag where subclasses read it, then calls RefreshCommands so command
        /// availability reflects the new value.
        /// </summary>
        public virtual void UpdateRefreshOperationInProgress(bool refreshOperationInProgress)
        {
            this.refreshOperationInProgress = refreshOperationInProgress;
            this.RefreshCommands();
        }

        public abstract void UpdateState(IModuleStateUpdate stateUpdate);
    }
}
