using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Cybevel.Core.Presentation;
using Cybevel.Hardware.Devices.Switching;
using Cybevel.Hardware.Devices.Modular.Modules.Switching;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using XNDashboard.Messages;
using XNDashboard.Runners;
using XNDashboard.Services;
using XNDashboard.ViewModels.DeviceViewModels.Modules;

namespace XNDashboard.ViewModels.DeviceViewModels
{
    /// <summary>
    /// Base for switches. A single SemaphoreSlim, shared with OSXRunner, serialises hardware access
    /// between refreshes and the background module monitor.
    /// </summary>
    internal abstract class SwitchViewModel : DeviceViewModel
    {
        #region Fields
        private IOSX switchDevice;

        protected OSXRunner osxRunner;
        private CancellationTokenSource cancellationTokenSource;
        protected Progress<Exception> exceptionProgress;
        protected Progress<System.Collections.Generic.IReadOnlyList<ModuleStateUpdate>> moduleStatesProgress;
        private Task monitorTask;

        private SemaphoreSlim hardwareLock;

        private bool isSwitchingChannel;
        private bool isRefreshing;
        private bool isUpdating;
        private ObservableCollection<LegacySwitchModuleViewModel> modules;
        private LegacySwitchModuleViewModel selectedModule;
        private int activeModuleIndex;

        private RelayCommand refreshChannelsCommand;
        #endregion

        #region Properties
        /// <summary>
        /// Pushes busy state down to every module. isUpdating is set so the module PropertyChanged
        /// events this causes are not fed back into IsBusy.
        /// </summary>
        public override bool IsBusy
        {
            get => base.IsBusy;
            protected set
            {
                if (IsBusy != value)
                {
                    base.IsBusy = value;

                    isUpdating = true;
                    foreach (var module in Modules)
                    {
                        module.IsBusy = IsBusy;
                    }
                    isUpdating = false;
                }
            }
        }
        public bool IsSwitchingChannel
        {
            get => isSwitchingChannel;
            private set => SetProperty(ref isSwitchingChannel, value);
        }
        public int ActiveModuleIndex
        {
            get => activeModuleIndex;
            set => SetProperty(ref activeModuleIndex, value);
        }
        public ObservableCollection<LegacySwitchModuleViewModel> Modules => modules;
        /// <summary>
        /// Offset added to each module's list position to get its Index; SX8 overrides this to 1.
        /// </summary>
        protected virtual int ModuleStartIndex => 0;

        #endregion

        #region Constructors
        public SwitchViewModel(IOSX switchDevice, IPopOutManagerService popOutService, IDialogService dialogService) : base(switchDevice, popOutService, dialogService)
        {
            this.switchDevice = switchDevice;

            hardwareLock = new SemaphoreSlim(1, 1);
            // The runner gets the same lock so monitor polls and refreshes never talk to the
            // hardware at the same time.
            osxRunner = new OSXRunner(hardwareLock);
            this.modules = new ObservableCollection<LegacySwitchModuleViewModel>();

            cancellationTokenSource = new CancellationTokenSource();
            exceptionProgress = new(HandleExceptionUpdate);
            moduleStatesProgress = new(HandleMonitoringUpdate);
            // Module rebuilding hangs off the IsConnected notification, so it runs on Connect and
            // also for the notifications raised at the end of this constructor.
            PropertyChanged += SwitchViewModel_PropertyChanged;

            NotifyPropertyChanged(nameof(IsConnected));
            NotifyPropertyChanged(nameof(IsNotConnected));
        }
        #endregion

        #region Commands
        public RelayCommand RefreshChannelsCommand
        {
            get
            {
                if (refreshChannelsCommand is null)
                    refreshChannelsCommand = new RelayCommand(async () =>
                    {
                        // The short delay lets pending state changes settle before the module
                        // commands re-query their can-execute.
                        await Task.Delay(15).ConfigureAwait(true);
                        foreach (var m in Modules)
                        {
                            m.SwitchToChannelCommand.NotifyCanExecuteChanged();
                            m.SwitchToCommonCommand.NotifyCanExecuteChanged();
                        }
                    },
                    () => true);

                return refreshChannelsCommand;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// The order matters: stop the monitor, replace the token, then lock and refresh, then
        /// restart the monitor under a fresh token.
        /// </summary>
        public override async Task RefreshAsync()
        {
            // If there is a monitoring task, stop it
            if (monitorTask is not null)
            {
                // Stop Monitoring
                cancellationTokenSource.Cancel();

                // Wait for task to stop
                await monitorTask;
            }

            // monitor task should be canceled before this line is hit
            if (cancellationTokenSource.IsCancellationRequested)
            {
                // Replace cancellationTokenSource as a cancelled cancellationTokenSource cannnot be restarted
                cancellationTokenSource.Dispose();
                // A cancelled source cannot be reset, so a new one is needed or the restarted
                // monitor would stop at once.
                cancellationTokenSource = new CancellationTokenSource();
            }

            // WaitAsync sits inside the try, so if it throws, finally still calls Release on a
            // lock that was never taken.
            try
            {
                // Lock until this method finishes
                await hardwareLock.WaitAsync();

                // Get Device Information
                await switchDevice.RefreshAsync();
                // Runs while the hardware lock is held, so overrides must not take hardwareLock
                // themselves.
                await DeviceSpecificRefreshAsync();

                // Get Module Information
                foreach (var module in Modules)
                {
                    await module.RefreshAsync();
                }

                // Start Monitoring
                // Note 1: OSXRunner will also start a monitoring task that polls module statuses. So this will
                //      not poll the switch for module status unless the open commands don't lock the hardwareLock
                //      before the monitoring task.
                // Note 2: The GetStatus OSX command only closes the outstanding OPEN command if the
                //      response is an OSCS or an OSER; for OPSW and OPSC, it does not. Later when
                //      the CLOSE command is issued, this closes the previous outstanding command, but
                //      again because it is OPSW or OPSC it keeps waiting and it eventually times out.
                //      This does not cause any problems for the device, because it still processes the
                //      CLOSE command, but it may cause spurious errors in this program.
                // Note 3: Unless caught in a certain scenario, NXTEnsure may cause issues with the
                //      Connect and Refresh Commands as the connection operation will always run faster
                //      than the Monitoring task. Because both operations lock the same thing, 
                //      hardwareLock, with OSXRunner, then whatever operation is faster will happen first.
                //      In this case it is likely that Connect and Refresh will occur before the Monitoring,
                //      B/C Connect and Refresh run at button press instead at period interval
                // Note 4: This should be fine as Cybevel.Hardware's OSX* and SPM* wrappers automatically
                //      close outstanding OPEN commands when making a new query except for the OPSW and
                //      OPSC commands.
                monitorTask = osxRunner.MonitorSwitchModulesAsync(switchDevice, exceptionProgress, moduleStatesProgress, cancellationTokenSource.Token);
            }
            catch (Exception e)
            {
                // Rethrowing with "throw e" resets the stack trace; plain "throw" would keep it.
                throw e;
            }
            finally
            {
                hardwareLock.Release();
            }
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Stops monitoring before the base disconnect uninitializes the device, so the runner does
        /// not poll a closed connection.
        /// </summary>
        protected override async Task UninitializeAsync()
        {
            // If there is a monitoring task, stop it
            if (monitorTask is not null)
            {
                cancellationTokenSource.Cancel();
                await monitorTask;
            }

            // monitor task should be canceled before this line is hit
            if (cancellationTokenSource.IsCancellationRequested)
            {
                // Replace cancellationTokenSource as a cancelled cancellationTokenSource cannnot be restarted
                cancellationTokenSource.Dispose();
                // The token is renewed here too, so a later reconnect can start monitoring again.
                cancellationTokenSource = new CancellationTokenSource();
            }
        }


        protected abstract Task DeviceSpecificRefreshAsync();
        #endregion

        #region Private Methods
        private void HandleExceptionUpdate(Exception value)
        {
            Messenger.Send(new ErrorMessage(value));
        }

        private void HandleMonitoringUpdate(System.Collections.Generic.IReadOnlyList<ModuleStateUpdate> moduleStates)
        {
            // Assumes moduleStates and Modules each hold at least NumberOfModules entries; fewer
            // throws an index exception.
            for (int i = 0; i < switchDevice.NumberOfModules; i++)
            {
                Modules[i].UpdateValue(moduleStates[i]);
            }
        }
        #endregion

        #region Event Implementation
        /// <summary>
        /// async void: exceptions after the first await are not observed by any caller.
        /// </summary>
        private async void SwitchViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            LegacySwitchModuleViewModel? currentModule = null;

            if (e.PropertyName == nameof(IsConnected))
            {
                this.IsBusy = true;

                if (this.IsConnected)
                {
                    // Rebuild the module list
                    modules.Clear();

                    // Modules are recreated on every connect. Handlers on the old instances are
                    // not removed, but those instances leave the collection.
                    for (int i = 0; i < switchDevice.Modules.Count(); i++)
                    {
                        // The First Module is usually the B-Module for the Main Switch, so it starts at index 1; however, for Module Switches, it starts at 0
                        modules.Add(new LegacySwitchModuleViewModel(switchDevice, switchDevice.Modules[i], ModuleStartIndex + i, dialogService));
                    }

                    // Reset because the old index may point past the end of the rebuilt list.
                    ActiveModuleIndex = 0;
                    NotifyPropertyChanged(nameof(Modules));

                    // Subscribe Modules
                    foreach (var module in Modules)
                    {
                        module.PropertyChanged += Module_PropertyChanged;
                    }

                    try
                    {
                        foreach (var module in Modules)
                        {
                            // Tracked so the error dialog can name the module whose refresh
                            // failed.
                            currentModule = module;
                            await module.RefreshAsync();
                        }
                    }
                    catch (Exception)
                    {
                        await dialogService.ShowErrorAsync($"An error occurred retrieving the current channel for {Name} module {currentModule.Index}.");
                    }
                }

                IsBusy = false;
            }

            if (e.PropertyName == nameof(IsPoppedOut))
            {
                // Reset TryAgainTimer B/C Channel Changes were aborted
                await Task.Delay(15).ConfigureAwait(true);

                foreach (var m in Modules)
                {
                    m.SwitchToChannelCommand.NotifyCanExecuteChanged();
                    m.SwitchToCommonCommand.NotifyCanExecuteChanged();
                }
            }
        }

        private void Module_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // isUpdating marks echoes of this view model's own broadcast, which are ignored to
            // avoid recursion.
            if (!isUpdating)
            {
                switch (e.PropertyName)
                {
                    // nameof(IsBusy) and nameof(IsSwitchingChannel) give the same text as the
                    // module's own property names, so the cases match module events.
                    case nameof(IsBusy):
                        // We need to append the switchModule's isBusy state, so that its visible from the MainViewModel/MainWindow
                        IsBusy = ((LegacySwitchModuleViewModel)sender).IsBusy;

                        // We need to collectively set their IsBusy as the Switch's IsBusy may have change because of a module
                        isUpdating = true;
                        foreach (var module in Modules)
                        {
                            module.IsBusy = IsBusy;
                        }
                        isUpdating = false;
                        break;
                    case nameof(IsSwitchingChannel):
                        IsSwitchingChannel = ((LegacySwitchModuleViewModel)sender).IsSwitchingChannel;

                        isUpdating = true;
                        foreach (var module in Modules)
                        {
                            module.IsSwitchingChannel = IsSwitchingChannel;
                        }
                        isUpdating = false;
                        break;
                    default:
                        break;
                }
            }
        }
        #endregion
    }
}
