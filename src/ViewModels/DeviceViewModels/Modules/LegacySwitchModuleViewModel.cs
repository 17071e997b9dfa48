/*
 * Shows one module of a switch device as bindable state. It holds a list of channel items, a list
 * of common items, the active channel and common numbers, and two async commands that ask the
 * device to switch and then read back the position the device reports. Both commands use the
 * IsBusy flag, which disables them while either one runs. Positions are set in three ways: read
 * back after a command, polled through RefreshAsync, or pushed in through UpdateValue. The value
 * -1 marks a position that is unknown after a failed switch or after Dispose.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Cybevel.Core.Presentation;
using Cybevel.Core.ViewModel;
using Cybevel.Hardware.Devices.Modular.Modules.Switching;
using Cybevel.Hardware.Devices.Switching;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using XNDashboard.Messages;
using XNDashboard.Runners;

namespace XNDashboard.ViewModels.DeviceViewModels.Modules
{
    internal class LegacySwitchModuleViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// The device that performs each switch and position read for this module.
        /// </summary>
        private IOSX switchDevice;
        private ISwitchModule module;
        /// <summary>
        /// Module number passed to every get and change call on the device, and shown in Name.
        /// </summary>
        private int index;

        private ObservableCollection<LegacyChannelViewModel> channels;
        private ObservableCollection<LegacyCommonViewModel> commons;
        /// <summary>
        /// Last known positions as reported by the device; -1 when unknown.
        /// </summary>
        private int activeChannel;
        private int activeCommon;

        /// <summary>
        /// Set while either command runs, not only the channel command, and it has no effect on
        /// CanExecute.
        /// </summary>
        private bool isSwitchingChannel;
        private bool isBusy;

        private AsyncRelayCommand<int> switchToChannelCommand;
        private AsyncRelayCommand<int> switchToCommonCommand;

        private IDialogService dialogService;

        public LegacySwitchModuleViewModel(IOSX switchDevice, ISwitchModule module, int index, IDialogService dialogService)
        {
            this.switchDevice = switchDevice;
            this.module = module;
            this.index = index;
            this.dialogService = dialogService;
            this.channels = new ObservableCollection<LegacyChannelViewModel>();
            this.commons = new ObservableCollection<LegacyCommonViewModel>();

            // Builds NumberOfChannels + 1 items numbered from 0 to NumberOfChannels inclusive; for
            // example, 4 channels give items 0, 1, 2, 3 and 4.
            for (int i = 0; i <= module.NumberOfChannels; i++)
            {
                this.channels.Add(new LegacyChannelViewModel(this, i));
            }

            // Commons are numbered from 1, so 2 commons give items 1 and 2.
            for (int i = 1; i <= module.NumberOfCommons; i++)
            {
                this.commons.Add(new LegacyCommonViewModel(this, i));
            }

            // Set once here; it does not follow later changes to the module.
            this.HasMultipleCommons = module.NumberOfCommons > 1;

            // The handler reaches this instance through the recipient argument r instead of
            // capturing this in the lambda.
            this.Messenger.Register<SelectedDeviceChangedMessage>(this, (r, m) => ((LegacySwitchModuleViewModel)r).HandleSelectedDeviceChangedMessage(m));
        }

        /// <summary>
        /// Removes the message registration when the garbage collector finalizes this instance.
        /// </summary>
        ~LegacySwitchModuleViewModel()
        {
            this.Messenger.Unregister<SelectedDeviceChangedMessage>(this);
        }

        public override string Name
        {
            get => "Module " + this.Index.ToString();
        }

        public ObservableCollection<LegacyChannelViewModel> Channels { get => this.channels; }

        public ObservableCollection<LegacyCommonViewModel> Commons { get => this.commons; }

        public int Index { get => this.index; }

        /// <summary>
        /// When the value is unchanged, the setter still raises a change notification so bound
        /// views re-read it, because SetProperty alone raises nothing for an equal value.
        /// </summary>
        public int ActiveChannel
        {
            get => this.activeChannel;
            private set
            {
                if (this.ActiveChannel == value)
                {
                    this.NotifyPropertyChanged("ActiveChannel");
                    return;
                }

                this.SetProperty(ref this.activeChannel, value);
            }
        }

        public int ActiveCommon
        {
            get => this.activeCommon;
            private set
            {
                if (this.ActiveCommon == value)
                {
                    this.NotifyPropertyChanged("ActiveCommon");
                    return;
                }

                this.SetProperty(ref this.activeCommon, value);
            }
        }

        /// <summary>
        /// Both command predicates read IsBusy, so each change makes the commands re-query
        /// CanExecute.
        /// </summary>
        public bool IsBusy
        {
            get => this.isBusy;
            set
            {
                this.SetProperty(ref this.isBusy, value);
                this.SwitchToChannelCommand.NotifyCanExecuteChanged();
                this.SwitchToCommonCommand.NotifyCanExecuteChanged();
            }
        }

        public bool IsSwitchingChannel
        {
            get => this.isSwitchingChannel;
            set => this.SetProperty(ref this.isSwitchingChannel, value);
        }


        public bool HasMultipleCommons { get; private set; }

        /// <summary>
        /// Created on first access; the IsBusy setter also reaches this getter. CanExecute is true
        /// only while IsBusy is false, so the two commands block each other while one is running.
        /// </summary>
        public AsyncRelayCommand<int> SwitchToChannelCommand
        {
            get
            {
                if (this.switchToChannelCommand == null)
                {
                    this.switchToChannelCommand = new AsyncRelayCommand<int>(async (channel) =>
                    {
                        this.IsBusy = true;
                        this.IsSwitchingChannel = true;
                        try
                        {
                            // The position is read back from the device rather than assumed from
                            // the requested channel.
                            await this.switchDevice.ChangeModuleChannelAsync(this.Index, channel);
                            this.ActiveChannel = await this.switchDevice.GetModuleChannelAsync(this.Index);
                        }
                        catch (Exception)
                        {
                            // A failure in either the change or the read-back marks the channel as
                            // unknown and shows an error dialog; the busy flags are cleared
                            // afterwards in both paths.
                            this.ActiveChannel = -1;
                            await this.dialogService.ShowErrorAsync("Failed to switch to channel " + channel.ToString() + ".");
                        }
                        this.IsSwitchingChannel = false;
                        this.IsBusy = false;
                    }, (channel) => !this.IsBusy);
                }
                return switchToChannelCommand;
            }
        }

        /// <summary>
        /// Works like SwitchToChannelCommand but for commons, and also sets IsSwitchingChannel
        /// while it runs.
        /// </summary>
        public AsyncRelayCommand<int> SwitchToCommonCommand
        {
            get
            {
                if (this.switchToCommonCommand == null)
                {
                    this.switchToCommonCommand = new AsyncRelayCommand<int>(async (common) =>
                    {
                        this.IsBusy = true;
                        this.IsSwitchingChannel = true;
                        try
                        {
                            await this.switchDevice.ChangeModuleCommonAsync(this.Index, common);
                            this.ActiveCommon = await this.switchDevice.GetModuleCommonAsync(this.Index);
                        }
                        catch (Exception)
                        {
                            this.ActiveCommon = -1;
                            await this.dialogService.ShowErrorAsync("Failed to switch to common " + common.ToString() + ".");
                        }
                        this.IsSwitchingChannel = false;
                        this.IsBusy = false;
                    }, (common) => !this.IsBusy);
                }
                return switchToCommonCommand;
            }
        }

        /// <summary>
        /// Reads the channel first, then the common, one after the other. Nothing is caught here,
        /// so a device error reaches the caller.
        /// </summary>
        public async Task RefreshAsync()
        {
            this.ActiveChannel = await this.switchDevice.GetModuleChannelAsync(this.Index);

            this.ActiveCommon = await this.switchDevice.GetModuleCommonAsync(this.Index);
        }

        /// <summary>
        /// Applies a pushed state with no device call, setting the common first and then the
        /// channel.
        /// </summary>
        public void UpdateValue(ModuleStateUpdate state)
        {
            this.ActiveCommon = state.Common;
            this.ActiveChannel = state.Channel;
        }

        /// <summary>
        /// Disposes and removes every item, then sets both positions to -1 so the state reads as
        /// unknown.
        /// </summary>
        public void Dispose()
        {
            foreach (var channel in this.Channels)
            {
                channel.Dispose();
            }
            this.channels.Clear();
            this.ActiveChannel = -1;

            foreach (var common in this.Commons)
            {
                common.Dispose();
            }
            this.commons.Clear();
            this.ActiveCommon = -1;
        }

        /// <summary>
        /// Acts only when the selected device is this module's device. The await uses
        /// ConfigureAwait(true), so the CanExecute notifications run on the captured context after
        /// the 15 ms delay.
        /// </summary>
        private async void HandleSelectedDeviceChangedMessage(SelectedDeviceChangedMessage message)
        {
            if (message.Device == this.switchDevice)
            {
                await Task.Delay(15).ConfigureAwait(true);
                this.SwitchToChannelCommand.NotifyCanExecuteChanged();
                this.SwitchToCommonCommand.NotifyCanExecuteChanged();
            }
        }
    }
}
