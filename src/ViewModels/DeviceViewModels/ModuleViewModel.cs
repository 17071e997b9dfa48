/*
 * Presents one module of a switching device: selectable channel and common entries, plus the
 * channel and common the device currently reports as active. Both switch commands send the change
 * to the device and then read the state back, so the view shows what the device reports rather
 * than what was requested. A shared IsBusy flag disables both commands while either is running.
 * When a SelectedDeviceChangedMessage names this module's device, the commands' enabled state is
 * re-evaluated. Dispose disposes and clears the child entries and marks both active values as
 * unknown.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Cybevel.Hardware.Devices.Switching;
using Cybevel.Core.ViewModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using XNDashboard.Messages;
using Cybevel.Core.Presentation;

namespace XNDashboard.ViewModels.DeviceViewModels
{
    class ModuleViewModel : ViewModelBase, IDisposable
    {
        #region Private Fields

        IOSX switchDevice;
        SwitchModule module;
        int index;

        /// <summary>
        /// Set to -1 after a failed switch and by Dispose, so -1 marks a channel or common state
        /// that is not known.
        /// </summary>
        int activeChannel;
        int activeCommon;

        /// <summary>
        /// Raised by both the channel and the common command, not only by channel switches.
        /// </summary>
        bool isSwitchingChannel;

        bool isBusy;

        AsyncRelayCommand<int>? switchToChannelCommand;
        AsyncRelayCommand<int>? switchToCommonCommand;
        ObservableCollection<ChannelViewModel> channels;
        ObservableCollection<CommonViewModel> commons;

        #endregion // Private Fields
        #region Private Services

        IDialogService dialogService;

        #endregion // Private Services

        #region Constructor

        public ModuleViewModel(IOSX switchDevice, SwitchModule module, int index, IDialogService dialogService)
        {
            this.switchDevice = switchDevice;
            this.module = module;
            this.index = index;

            this.dialogService = dialogService;

            this.channels = new ObservableCollection<ChannelViewModel>();
            this.commons = new ObservableCollection<CommonViewModel>();

            // The loop includes both ends, so it creates NumberOfChannels + 1 entries; with
            // NumberOfChannels = 4 the entries are channels 0 to 4.
            for (int channel = 0; channel <= module.NumberOfChannels; channel++)
            {
                channels.Add(new ChannelViewModel(this, channel));
            }
            // Commons are numbered from 1, so NumberOfCommons = 2 gives commons 1 and 2.
            for (int common = 1; common <= module.NumberOfCommons; common++)
            {
                commons.Add(new CommonViewModel(this, common));
            }

            HasMultipleCommons = module.NumberOfCommons > 1;

            // The handler works on the recipient argument instead of capturing this.
            Messenger.Register<SelectedDeviceChangedMessage>(this, delegate (object recipient, SelectedDeviceChangedMessage message)
            {
                ((ModuleViewModel)recipient).HandleSelectedDeviceChangedMessage(message);
            });
        }

        /// <summary>
        /// Removes this instance's registration when the object is finalized.
        /// </summary>
        ~ModuleViewModel()
        {
            Messenger.Unregister<SelectedDeviceChangedMessage>(this);
        }

        #endregion // Constructor

        #region Public Properties

        public override string Name => $"Module {Index}";

        public ObservableCollection<ChannelViewModel> Channels => channels;
        public ObservableCollection<CommonViewModel> Commons => commons;

        public int Index => index;

        public int ActiveChannel
        {
            get => activeChannel;
            private set
            {
                // SetProperty raises no notification for an unchanged value, so this raises it
                // explicitly; bound controls re-read the value even when the device reports the
                // same channel again.
                if (ActiveChannel == value)
                {
                    // Force Active Channel Notify
                    NotifyPropertyChanged(nameof(ActiveChannel));

                    return;
                }

                SetProperty(ref activeChannel, value);
            }
        }

        public int ActiveCommon
        {
            get => activeCommon;
            private set
            {
                if (ActiveCommon == value)
                {
                    // Force Active Common Notify
                    NotifyPropertyChanged(nameof(ActiveCommon));

                    return;
                }

                SetProperty(ref activeCommon, value);
            }
        }

        /// <summary>
        /// Both commands enable only while IsBusy is false, so every change to IsBusy re-evaluates
        /// them; reading the command properties here also creates them if they don't exist yet.
        /// </summary>
        public bool IsBusy { get => isBusy; set { SetProperty(ref isBusy, value); SwitchToChannelCommand.NotifyCanExecuteChanged(); SwitchToCommonCommand.NotifyCanExecuteChanged(); } }
        public bool IsSwitchingChannel { get => isSwitchingChannel; set { SetProperty(ref isSwitchingChannel, value); } }

        public bool HasMultipleCommons { get; private set; }

        /// <summary>
        /// Created on first access and cached in switchToChannelCommand, so every binding shares
        /// one instance.
        /// </summary>
        public AsyncRelayCommand<int> SwitchToChannelCommand => switchToChannelCommand ?? (switchToChannelCommand = new AsyncRelayCommand<int>(async (int channel) =>
        {
            IsBusy = true;

            IsSwitchingChannel = true;

            try
            {
                await switchDevice.ChangeModuleChannelAsync(Index, channel, CancellationToken.None);
                // Reads the channel back from the device instead of assigning the requested
                // number.
                ActiveChannel = await switchDevice.GetModuleChannelAsync(Index, CancellationToken.None);
            }
            catch (Exception)
            {
                // Any exception from the change or the read-back leaves the channel as -1 and
                // shows an error dialog naming the requested channel.
                ActiveChannel = -1;

                await dialogService.ShowErrorAsync($"Failed to switch to channel {channel}.");
            }

            // Runs after both the success path and the catch path.
            IsSwitchingChannel = false;

            IsBusy = false;
        }, (int channel) => !IsBusy));

        /// <summary>
        /// Works like SwitchToChannelCommand but changes and reads the module's common and updates
        /// ActiveCommon.
        /// </summary>
        public AsyncRelayCommand<int> SwitchToCommonCommand => switchToCommonCommand ?? (switchToCommonCommand = new AsyncRelayCommand<int>(async (int common) =>
        {
            IsBusy = true;

            IsSwitchingChannel = true;

            try
            {
                await switchDevice.ChangeModuleCommonAsync(Index, common, CancellationToken.None);
                ActiveCommon = await switchDevice.GetModuleCommonAsync(Index, CancellationToken.None);
            }
            catch (Exception)
            {
                ActiveCommon = -1;

                await dialogService.ShowErrorAsync($"Failed to switch to common {common}.");
            }

            IsSwitchingChannel = false;

            IsBusy = false;
        }, (int common) => !IsBusy));

        #endregion // Public Properties

        #region Public Methods

        /// <summary>
        /// No exception is caught here, so a failed device read reaches the caller; if the channel
        /// read fails, ActiveCommon is not updated.
        /// </summary>
        public async Task RefreshAsync()
        {
            ActiveChannel = await switchDevice.GetModuleChannelAsync(Index, CancellationToken.None);

            ActiveCommon = await switchDevice.GetModuleCommonAsync(Index, CancellationToken.None);
        }

        /// <summary>
        /// Leaves both collections empty and both active values at -1.
        /// </summary>
        public void Dispose()
        {
            foreach (ChannelViewModel channel in Channels)
            {
                channel.Dispose();
            }
            channels.Clear();
            ActiveChannel = -1;

            foreach (CommonViewModel common in Commons)
            {
                common.Dispose();
            }
            commons.Clear();
            ActiveCommon = -1;
        }

        #endregion // Public Methods

        #region Private Methods

        /// <summary>
        /// Only messages whose Device equals this module's switchDevice do anything. As an async
        /// void method, it gives the sender nothing to await.
        /// </summary>
        private async void HandleSelectedDeviceChangedMessage(SelectedDeviceChangedMessage message)
        {
            if (message.Device == switchDevice)
            {
                // ConfigureAwait(true) resumes on the captured context, so the CanExecuteChanged
                // notifications below are raised there.
                await Task.Delay(15).ConfigureAwait(true);

                SwitchToChannelCommand.NotifyCanExecuteChanged();
                SwitchToCommonCommand.NotifyCanExecuteChanged();
            }
        }

        #endregion // Private Methods
    }
}
