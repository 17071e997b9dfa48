/*
 * Base class for editors that apply new settings to a module. Subclasses load settings into
 * editable fields, perform the device write and build the settings record, while this class owns
 * the apply command. Applying sends a started message, waits on the shared hardware lock, writes,
 * and then publishes the applied settings and a finished message. If the write fails, it sends an
 * error message and shows a dialog instead. The command is enabled only when there are no
 * validation errors and neither a module operation nor a refresh has been reported through the two
 * Update methods.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Cybevel.Core.Presentation;
using Cybevel.Core.ViewModel;
using Cybevel.Hardware.Devices.Modular.Modules;
using System;
using System.Threading;
using System.Threading.Tasks;
using XNDashboard.Messages;
using XNDashboard.Settings.Modules;

namespace XNDashboard.ViewModels.DeviceViewModels.Modules
{
    internal abstract class NewSettingsViewModel<T> : ViewModelBase, INewModuleSettingsViewModel<T> where T : IModuleSettings
    {
        private IModule module;
        private SemaphoreSlim hardwareLock;
        private bool applyingSettings;
        private AsyncRelayCommand applySettingsCommand;
        private IDialogService dialogService;
        private bool moduleOperationInProgress;
        private bool refreshOperationInProgress;

        public NewSettingsViewModel(IModule module, SemaphoreSlim hardwareLock, IDialogService dialogService)
        {
            this.module = module;
            this.hardwareLock = hardwareLock;
            this.dialogService = dialogService;
        }

        public bool ApplyingSettings
        {
            get => this.applyingSettings;
            set => this.SetProperty(ref this.applyingSettings, value);
        }

        public abstract void LoadSettings(T settings);

        public AsyncRelayCommand ApplySettingsCommand
        {
            get
            {
                if (this.applySettingsCommand is null)
                {
                    // Created on first access; its CanExecute combines HasErrors with the two
                    // in-progress flags set by the Update methods.
                    this.applySettingsCommand = new AsyncRelayCommand(
                        execute: async () =>
                        {
                            this.ApplyingSettings = true;
                            // The started message is sent before waiting on the lock, so listeners
                            // for this module mark it busy even while this apply is still waiting
                            // behind another hardware call.
                            this.Messenger.Send(new ModuleOperationStartedMessage(this.module, EModuleOperation.ApplySettings));
                            await this.hardwareLock.WaitAsync();
                            try
                            {
                                await this.ApplySettingsAsync();

                                // Built only after the device write succeeded, so listeners never
                                // receive settings that failed to apply.
                                var appliedSettings = this.GetAppliedModuleSettings();
                                this.Messenger.Send(new NewModuleSettingsMessage(this.module, appliedSettings));
                                this.ApplyingSettings = false;
                                this.Messenger.Send(new ModuleOperationFinishedMessage(this.module, EModuleOperation.ApplySettings));
                            }
                            catch (Exception ex)
                            {
                                // ApplyingSettings is cleared in both the success and failure
                                // paths.
                                this.ApplyingSettings = false;
                                this.Messenger.Send(new ModuleOperationErrorMessage(this.module, EModuleOperation.ApplySettings, ex));
                                await this.dialogService.ShowErrorAsync("Failed to apply new module settings.");
                            }
                            finally
                            {
                                // Released in finally, so the lock is freed even if the error
                                // dialog itself throws.
                                this.hardwareLock.Release();
                            }
                        },
                        canExecute: () => !this.HasErrors && !this.moduleOperationInProgress && !this.refreshOperationInProgress);
                }

                return this.applySettingsCommand;
            }
        }

        protected abstract Task ApplySettingsAsync();

        protected abstract T GetAppliedModuleSettings();

        /// <summary>
        /// Records the module-busy state supplied from outside and makes the apply command re-query
        /// CanExecute.
        /// </summary>
        public void UpdateModuleOperationInProgress(bool moduleOperationInProgress)
        {
            this.moduleOperationInProgress = moduleOperationInProgress;
            this.ApplySettingsCommand.NotifyCanExecuteChanged();
        }

        public void UpdateRefreshOperationInProgress(bool refreshOperationInProgress)
        {
            this.refreshOperationInProgress = refreshOperationInProgress;
            this.ApplySettingsCommand.NotifyCanExecuteChanged();
        }
    }
}
