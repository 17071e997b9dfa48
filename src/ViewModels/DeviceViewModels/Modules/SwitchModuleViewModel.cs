/*
 * Presents a switch module with numbered channels and commons, and tracks the active channel and
 * common that the hardware reports. Two commands change them: each sends started, finished or
 * error messages, sets IsSwitchingChannel while it runs, and holds the shared hardware semaphore
 * around the device call. Afterwards each command reads the resulting position back from the
 * module. RefreshAsync and pushed UpdateState calls also write ActiveChannel and ActiveCommon, but
 * pushed updates are skipped while a refresh or module operation is flagged.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using XNDashboard.Messages;
using XNDashboard.Runners.State;
using Cybevel.Core.ViewModel;
using Cybevel.Hardware.Devices.Modular.Modules;
using Cybevel.Hardware.Devices.Modular.Modules.Switching;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Cybevel.Core.Presentation;
using System.Threading;

namespace XNDashboard.ViewModels.DeviceViewModels.Modules
{
    internal class SwitchModuleViewModel : ModuleViewModel
    {
        public SwitchModuleViewModel(ISwitchModule switchModule, SemaphoreSlim hardwareLock, IDialogService dialogService) : base(switchModule, hardwareLock, dialogService)
        {
            // The typed interface is kept for switch calls; the base class receives the same
            // object.
            this.switchModule = switchModule;

            channels = new ObservableCollection<ChannelViewModel>();
            commons = new ObservableCollection<CommonViewModel>();

            for (int i = 0; i <= switchModule.NumberOfChannels; i++)
                channels.Add(new ChannelViewModel(this, i));

            // Commons are numbered from 1, so a module with 2 commons gets entries 1 and 2.
            for (int i = 1; i <= switchModule.NumberOfCommons; i++)
                commons.Add(new CommonViewModel(this, i));

            // True only when the module has two or more commons.
            HasMultipleCommons = switchModule.NumberOfCommons > 1;
        }

        ISwitchModule switchModule;
        ObservableCollection<ChannelViewModel> channels;
        ObservableCollection<CommonViewModel> commons;
        int activeChannel;
        int activeCommon;
        bool isSwitchingChannel;
        bool moduleOperationInProgress;

        /// <summary>
        /// Unlike SetProperty-based properties, this setter raises no change notification; it only
        /// re-evaluates both commands' can-execute.
        /// </summary>
        protected override bool ModuleOperationInProgress
        {
            get => moduleOperationInProgress;
            set
            {
                moduleOperationInProgress = value;
                RefreshCommands();
            }
        }

        public ObservableCollection<ChannelViewModel> Channels
        {
            get => channels;
        }

        public ObservableCollection<CommonViewModel> Commons
        {
            get => commons;
        }

        public bool HasMultipleCommons { get; private set; }

        public int ActiveChannel
        {
            get => activeChannel;
            private set
            {
                // When the value is unchanged it still raises PropertyChanged, so listeners
                // re-read it even when a readback returns the same channel as before.
                if (ActiveChannel == value)
                    NotifyPropertyChanged(nameof(ActiveChannel));
                else
                    SetProperty(ref activeChannel, value);
            }
        }

        /// <summary>
        /// Follows the same forced-notification rule as ActiveChannel.
        /// </summary>
        public int ActiveCommon
        {
            get => activeCommon;
            private set
            {
                if (ActiveCommon == value)
                    NotifyPropertyChanged(nameof(ActiveCommon));
                else
                    SetProperty(ref activeCommon, value);
            }
        }

        /// <summary>
        /// Both commands set this flag, including the common switch.
        /// </summary>
        public bool IsSwitchingChannel
        {
            get => isSwitchingChannel;
            set => SetProperty(ref isSwitchingChannel, value);
        }

        AsyncRelayCommand<int>? switchToChannelCommand;
        public AsyncRelayCommand<int> SwitchToChannelCommand
        {
            get
            {
                // The command is created on first access and cached, and RefreshCommands uses the
                // same instance.
                switchToChannelCommand ??= new AsyncRelayCommand<int>(async (channel) =>
                {
                    Messenger.Send(new ModuleOperationStartedMessage(switchModule, EModuleOperation.ChangingChannel));

                    // Set before waiting for the lock, so the busy state is visible while the
                    // command waits behind other hardware calls.
                    IsSwitchingChannel = true;

                    await hardwareLock.WaitAsync();
                    try
                    {
                        await switchModule.ChangeChannelAsync(channel);
                        // The active channel comes from the module's readback, not from the
                        // requested value.
                        ActiveChannel = await switchModule.GetChannelAsync();
                        Messenger.Send(new ModuleOperationFinishedMessage(switchModule, EModuleOperation.ChangingChannel));
                        // The flag is cleared separately on success and in the catch, and the
                        // catch clears it before the error dialog is awaited.
                        IsSwitchingChannel = false;
                    }
                    catch (Exception ex)
                    {
                        Messenger.Send(new ModuleOperationErrorMessage(switchModule, EModuleOperation.ChangingChannel, ex));
                        IsSwitchingChannel = false;
                        // The dialog text names the requested channel instead of the exception
                        // message.
                        await dialogService.ShowErrorAsync($"An error occurred switching {Name} to channel {channel}.", "", null);
                    }
                    finally
                    {
                        // unlock it
                        hardwareLock.Release();
                    }
                }, (channel) => (ModuleOperationInProgress == false && refreshOperationInProgress == false));
                return switchToChannelCommand;
            }
        }

        AsyncRelayCommand<int>? switchToCommonCommand;
        public AsyncRelayCommand<int> SwitchToCommonCommand
        {
            get
            {
                // Same sequence as the channel command, but it calls ChangeCommonAsync and
                // GetCommonAsync and reports ChangingCommon.
                switchToCommonCommand ??= new AsyncRelayCommand<int>(async (common) =>
                {
                    Messenger.Send(new ModuleOperationStartedMessage(switchModule, EModuleOperation.ChangingCommon));

                    IsSwitchingChannel = true;


                    await hardwareLock.WaitAsync();
                    try
                    {
                        await switchModule.ChangeCommonAsync(common);
                        ActiveCommon = await switchModule.GetCommonAsync();
                        Messenger.Send(new ModuleOperationFinishedMessage(switchModule, EModuleOperation.ChangingCommon));
                        IsSwitchingChannel = false;
                    }
                    catch (Exception ex)
                    {
                        Messenger.Send(new ModuleOperationErrorMessage(switchModule, EModuleOperation.ChangingCommon, ex));
                        IsSwitchingChannel = false;
                        await dialogService.ShowErrorAsync($"An error occurred switching {Name} to common {common}.", "", null);
                    }
                    finally
                    {
                        // unlock it
                        hardwareLock.Release();
                    }
                }, (common) => (ModuleOperationInProgress == false && refreshOperationInProgress == false));
                return switchToCommonCommand;
            }
        }

        /// <summary>
        /// Reads the channel and then the common in turn while the refresh flag is set, so
        /// UpdateState ignores pushed values meanwhile.
        /// </summary>
        public async override Task RefreshAsync()
        {
            UpdateRefreshOperationInProgress(true);
            ActiveChannel = await switchModule.GetChannelAsync();
            ActiveCommon = await switchModule.GetCommonAsync();
            UpdateRefreshOperationInProgress(false);
        }

        /// <summary>
        /// Called from the ModuleOperationInProgress setter so that both buttons re-check
        /// can-execute.
        /// </summary>
        public override void RefreshCommands()
        {
            SwitchToChannelCommand.NotifyCanExecuteChanged();
            SwitchToCommonCommand.NotifyCanExecuteChanged();
        }

        public override void UpdateState(IModuleStateUpdate stateUpdate)
        {
            var switchStateUpdate = stateUpdate as SwitchModuleStateUpdate;
            // Skipped while a refresh or module operation is flagged, so that operation's readback
            // is not overwritten.
            if (refreshOperationInProgress) return;
            if (ModuleOperationInProgress) return;
            // Writing through the setters raises notifications even when the pushed values match
            // the current ones.
            ActiveChannel = switchStateUpdate.Channel;
            ActiveCommon = switchStateUpdate.Common;
        }
    }
}
