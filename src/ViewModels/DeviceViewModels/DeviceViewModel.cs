/*
 * Base view model for one hardware device: it wraps an IDevice and exposes connect, disconnect,
 * refresh, pop-out and embed commands along with bindable state derived from the device. Connect
 * initializes the device and then calls the abstract RefreshAsync. Disconnect first runs the
 * UninitializeAsync hook that subclasses override, then uninitializes the device off the UI
 * thread. The connect, disconnect and refresh commands share the IsBusy flag: each sets it while
 * it runs, and each is disabled while it is true. Connection state is read live from the device,
 * so the commands raise its change notifications themselves when they finish.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Cybevel.Core.Presentation;
using Cybevel.Core.ViewModel;
using Cybevel.Hardware.Devices.General;
using System;
using System.Net;
using System.Threading.Tasks;
using XNDashboard.Messages;
using XNDashboard.Services;

namespace XNDashboard.ViewModels.DeviceViewModels
{
    internal abstract class DeviceViewModel : ViewModelBase
    {
        #region Fields
        private IPopOutManagerService popOutService;
        /// <summary>
        /// Protected so that derived command handlers can show their own error dialogs.
        /// </summary>
        protected IDialogService dialogService;

        private RelayCommand connectCommand;
        private RelayCommand disconnectCommand;
        private RelayCommand popOutCommand;
        private RelayCommand embedCommand;
        private AsyncRelayCommand refreshCommand;

        private bool isBusy;
        private bool isPoppedOut;
        private bool isRefreshing;

        private string ipAddress;
        #endregion

        #region Properties

        public IDevice Device { get; private set; }

        /// <summary>
        /// Used in every error dialog text; for a device named A with serial 7 it reads "A- 7".
        /// </summary>
        public override string Name => Device.Name + "- " + Device.SerialNumber;
        public string LongName => Name + " (" + Device.Address + ")";
        public string SerialNumber => Device.SerialNumber;
        public string IPAddress
        {
            get => ipAddress;
            protected set => SetProperty(ref ipAddress, value);
        }
        public string Address => Device.Address;

        /// <summary>
        /// Both connection flags read Device.IsInitialized directly and raise no notification of
        /// their own. ConnectCommand, DisconnectCommand and derived constructors raise them by
        /// name.
        /// </summary>
        public bool IsNotConnected => !Device.IsInitialized;
        public bool IsConnected => Device.IsInitialized;
        public virtual bool IsBusy
        {
            get => isBusy;
            protected set
            {
                // Unchanged values are skipped so commands are not re-queried for nothing. On a
                // change, the three commands whose CanExecute is !IsBusy re-evaluate, which greys
                // them out for the whole operation.
                if (IsBusy != value)
                {
                    SetProperty(ref isBusy, value);                    

                    DisconnectCommand.NotifyCanExecuteChanged();
                    ConnectCommand.NotifyCanExecuteChanged();
                    RefreshCommand.NotifyCanExecuteChanged();                    
                }
            }
        }
        public bool IsRefreshing
        {
            get => isRefreshing;
            private set => SetProperty(ref isRefreshing, value);
        }
        public bool IsPoppedOut
        {
            get => isPoppedOut;
            protected set
            {
                SetProperty(ref isPoppedOut, value);
                // IsNotPoppedOut is computed from IsPoppedOut, so its notification is raised here
                // on every set.
                NotifyPropertyChanged(nameof(IsNotPoppedOut));
            }
        }
        public bool IsNotPoppedOut => !IsPoppedOut;
        #endregion

        #region Constructors
        public DeviceViewModel(IDevice device, IPopOutManagerService popOutService, IDialogService dialogService)
        {
            Device = device;
            this.popOutService = popOutService;
            this.dialogService = dialogService;

            // Initialize PoppedOut to false
            this.IsPoppedOut = false;
        }

        /// <summary>
        /// Runs when the object is collected and uninitializes the device only if it is still
        /// initialized.
        /// </summary>
        ~DeviceViewModel()
        {
            if (Device.IsInitialized)
            {
                Device.Uninitialize();
            }
        }
        #endregion

        #region Commands
        public RelayCommand ConnectCommand
        {
            get
            {
                // Created on first access and then reused, so every binding holds the same
                // instance that later CanExecute notifications reach.
                if (connectCommand is null)
                    connectCommand = new RelayCommand(async () =>
                    {
                        IsBusy = true;
                        try
                        {
                            // Refresh is called directly rather than through RefreshCommand, so
                            // IsRefreshing stays false during a connect; a failure in either step
                            // ends in the same dialog.
                            await Device.InitializeAsync();
                            await RefreshAsync();
                        }
                        catch (Exception)
                        {
                            await dialogService.ShowErrorAsync($"An error occurred establishing a connection with {Name} or with initializing the device.");
                        }

                        // Checked after the try block, so a refresh failure on an initialized
                        // device still announces the connection, while a failed initialization
                        // sends nothing.
                        if (this.IsConnected)
                        {
                            Messenger.Send(new DeviceConnectedMessage(Device));
                        }

                        IsBusy = false;
                        NotifyPropertyChanged(nameof(IsConnected));
                        NotifyPropertyChanged(nameof(IsNotConnected));
                        NotifyPropertyChanged(nameof(IPAddress));
                    },
                    () => !IsBusy);

                return connectCommand;
            }
        }

        public RelayCommand PopOutCommand
        {
            get
            {
                if (popOutCommand is null)
                    popOutCommand = new RelayCommand(() =>
                    {
                        // If not currently popped out, pop out, otherwise do nothing
                        if (!IsPoppedOut)
                        {
                            // PopOut is called only when the view is not already popped out, so
                            // repeated presses never hand this view model to the service twice.
                            this.popOutService.PopOut(this);
                            this.IsPoppedOut = true;
                        }
                    },
                    () => true);

                return popOutCommand;
            }
        }

        public RelayCommand EmbedCommand
        {
            get
            {
                if (embedCommand is null)
                    embedCommand = new RelayCommand(() =>
                    {
                        // If currently popped out, pop in, otherwise do nothing
                        if (IsPoppedOut)
                        {
                            // PopIn is called only while the view is popped out; the flag is
                            // cleared after the service call.
                            this.popOutService.PopIn(this);
                            this.IsPoppedOut = false;
                        }
                    },
                    () => true);

                return embedCommand;
            }
        }

        public RelayCommand DisconnectCommand
        {
            get
            {
                if (disconnectCommand is null)
                    disconnectCommand = new RelayCommand(async () =>
                    {
                        IsBusy = true;
                        try
                        {
                            // The subclass hook runs first (SwitchViewModel stops its monitoring
                            // task there), then the device is uninitialized on a thread-pool
                            // thread.
                            await UninitializeAsync();
                            await Task.Run(() => Device.Uninitialize());
                        }
                        catch (Exception)
                        {
                            await dialogService.ShowErrorAsync($"An error occurred disconnecting {Name}.");
                        }

                        // Only a device that actually left the initialized state is announced as
                        // disconnected.
                        if (!this.IsConnected)
                        {
                            Messenger.Send(new DeviceDisconnectedMessage(Device));
                        }

                        IsBusy = false;
                        NotifyPropertyChanged(nameof(IsConnected));
                        NotifyPropertyChanged(nameof(IsNotConnected));
                    },
                    () => !IsBusy);

                return disconnectCommand;
            }
        }

        public AsyncRelayCommand RefreshCommand
        {
            get
            {
                if (refreshCommand is null)
                    refreshCommand = new AsyncRelayCommand(async () =>
                    {
                        // IsBusy disables connect and disconnect, and IsRefreshing lets the view
                        // show progress. Both are cleared even when RefreshAsync throws, because
                        // the exception is caught.
                        IsBusy = true;
                        IsRefreshing = true;

                        try
                        {
                            await RefreshAsync();
                        }
                        catch (Exception)
                        {
                            await dialogService.ShowErrorAsync($"Failed to refresh device information for {Name}.");
                        }
                        IsRefreshing = false;
                        IsBusy = false;
                    },
                    () => !IsBusy);

                return refreshCommand;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Each device type reads its own state here. ConnectCommand calls it after initialization
        /// and RefreshCommand calls it on demand; any exception goes to the caller's dialog.
        /// </summary>
        public abstract Task RefreshAsync();
        #endregion

        #region Protected Methods
        /// <summary>
        /// Does nothing by default; DisconnectCommand runs it before Device.Uninitialize.
        /// </summary>
        protected virtual Task UninitializeAsync() { return Task.CompletedTask; }
        #endregion
    }
}
