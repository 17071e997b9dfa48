/*
 * View model for an SX8 switch that adds GPIB address and command-set control to the switch
 * behaviour it inherits. NewAddress is validated on every set, and the resulting errors feed
 * HasErrors, which together with IsBusy enables ChangeAddressCommand. That command writes the
 * address, reads it back and then clears the entry. ChangeCommandSetCommand writes the chosen set
 * and stores whatever the device reports back. DeviceSpecificRefreshAsync is called from the
 * inherited RefreshAsync while the hardware lock is held; it reads the command set and GPIB
 * address and raises notifications for values read straight from the device.
 */
using CommunityToolkit.Mvvm.Input;
using Cybevel.Core.Presentation;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using XNDashboard.Hardware.Legacy;
using XNDashboard.Services;

namespace XNDashboard.ViewModels.DeviceViewModels
{
    internal class SX8ViewModel : SwitchViewModel
    {
        private ISX8 sx8;

        private string newAddress;
        private bool changingAddress;
        private bool changingCommandSet;
        private bool enteringNewAddress;
        private int gpibAddress;
        private ECommandSet commandSet;
        private List<ECommandSet> commandSets;

        private RelayCommand changeAddressCommand;
        private RelayCommand<ECommandSet> changeCommandSetCommand;


        public SX8ViewModel(ISX8 sx8, IPopOutManagerService popOutService, IDialogService dialogService) : base(sx8, popOutService, dialogService)
        {
            // The fixed choices offered to the view. ECommandSet.Unknown is not among them and
            // appears in CommandSet only after a failed change.
            this.commandSets = new List<ECommandSet>() { ECommandSet.JGR, ECommandSet.SBSC, ECommandSet.SX };

            this.sx8 = sx8;
        }
        #region Properties
        public string NewAddress
        {
            get => newAddress;
            set
            {
                // The text is stored before validation so ValidateNewAddress sees the new value.
                // The command re-evaluates afterwards, so HasErrors is current when CanExecute
                // runs.
                newAddress = value;
                NotifyPropertyChanged(nameof(NewAddress));
                ValidateNewAddress();
                ChangeAddressCommand.NotifyCanExecuteChanged();
            }
        }
        /// <summary>
        /// SwitchViewModel numbers module i as ModuleStartIndex + i, so here the first module is 1
        /// and the third is 3.
        /// </summary>
        protected override int ModuleStartIndex => 1; // Module BS-SW Module Starts at 1
        /// <summary>
        /// These read the device on every get and have no setter, so DeviceSpecificRefreshAsync
        /// raises their changes by name.
        /// </summary>
        public bool IsGPIBConnection => sx8.IsGPIBConnection;
        public bool HasCommandSetSupport => sx8.HasCommandSetSupport;
        public Cybevel.Version FirmwareVersion => sx8.FirmwareVersion;
        public bool EnteringNewAddress
        {
            get => enteringNewAddress;
            set => SetProperty(ref enteringNewAddress, value);
        }
        public bool ChangingAddress
        {
            get => changingAddress;
            private set => SetProperty(ref changingAddress, value);
        }
        public bool ChangingCommandSet
        {
            get => changingCommandSet;
            private set => SetProperty(ref changingCommandSet, value);
        }
        public override bool IsBusy
        {
            get => base.IsBusy;
            protected set
            {
                if (IsBusy != value)
                {
                    base.IsBusy = value;
                    // Chains to the switch override, which also updates the modules, then
                    // refreshes the command-set and change-address buttons.
                    ChangeCommandSetCommand.NotifyCanExecuteChanged();
                    ChangeAddressCommand.NotifyCanExecuteChanged();
                }
            }
        }
        #region SX8 Specific Properties
        public string GPIBAddressHeaderText => IsGPIBConnection ? "Address:" : "GPIB Address:";
        /// <summary>
        /// Set only from device reads, so it mirrors the address the device last reported.
        /// </summary>
        public int GPIBAddress
        {
            get => gpibAddress;
            private set
            {
                gpibAddress = value;
                NotifyPropertyChanged(nameof(GPIBAddress));
            }
        }
        public IReadOnlyList<ECommandSet> CommandSets => commandSets;
        public ECommandSet CommandSet
        {
            get => commandSet;
            private set
            {
                commandSet = value;
                NotifyPropertyChanged(nameof(CommandSet));
            }
        }
        #endregion
        #endregion

        #region Commands
        public RelayCommand ChangeAddressCommand
        {
            get
            {
                if (changeAddressCommand is null)
                    changeAddressCommand = new RelayCommand(async () =>
                    {
                        try
                        {
                            // Address entry closes and the operation is marked before the device
                            // call; IsBusy also disables command-set changes and the base
                            // commands.
                            EnteringNewAddress = false;
                            ChangingAddress = true;
                            IsBusy = true;

                            // int.Parse throws on empty text. The exception is caught, so it
                            // only shows the error dialog. Text that fails the number or 1 to 30
                            // range check disables the command.
                            await sx8.SetGPIBAddressAsync(int.Parse(NewAddress));
                            // The address is read back so GPIBAddress shows what the device
                            // accepted rather than the typed text.
                            GPIBAddress = await sx8.GetGPIBAddressAsync();
                        }
                        catch (Exception)
                        {
                            // Cleared before the dialog so the view stops showing progress while
                            // the error is displayed.
                            ChangingAddress = false;
                            await dialogService.ShowErrorAsync($"Could not change GPIB address.");
                        }

                        // Clearing the entry re-runs validation on empty text, which leaves no
                        // errors and re-enables the command once IsBusy drops.
                        NewAddress = string.Empty;
                        NotifyPropertyChanged(nameof(Address));
                        IsBusy = false;
                        ChangingAddress = false;
                    },
                    () => !IsBusy && !HasErrors);

                return changeAddressCommand;
            }
        }

        public RelayCommand<ECommandSet> ChangeCommandSetCommand
        {
            get
            {
                // CanExecute ignores the parameter; the command is enabled only when idle and when
                // the device supports command sets.
                if (changeCommandSetCommand is null)
                    changeCommandSetCommand = new RelayCommand<ECommandSet>(async commandSet =>
                    {
                        ChangingCommandSet = true;
                        IsBusy = true;

                        try
                        {
                            CommandSet = await Task.Run(() =>
                            {
                                // The synchronous set and get run together on a thread-pool thread
                                // so the UI is not blocked; CommandSet takes the reported value,
                                // not the requested one.
                                sx8.SetCommandSet(commandSet);
                                return sx8.GetCommandSet();
                            });
                        }
                        catch (Exception)
                        {
                            ChangingCommandSet = false;
                            // Unknown marks the command set as undetermined after a failure.
                            CommandSet = ECommandSet.Unknown;
                            await dialogService.ShowErrorAsync($"Failed to change command set.");
                        }

                        IsBusy = false;
                        ChangingCommandSet = false;
                    },
                    commandSet => !IsBusy && HasCommandSetSupport);

                return changeCommandSetCommand;
            }
        }
        #endregion

        #region Methods
        protected override async Task DeviceSpecificRefreshAsync()
        {
            // Devices without command-set support are never queried for one, so CommandSet keeps
            // its previous value.
            if (HasCommandSetSupport)
            {
                CommandSet = sx8.GetCommandSet();
            }

            GPIBAddress = await sx8.GetGPIBAddressAsync();

            this.NotifyPropertyChanged(nameof(Address));
            this.NotifyPropertyChanged(nameof(HasCommandSetSupport));
            this.NotifyPropertyChanged(nameof(GPIBAddress));
            this.NotifyPropertyChanged(nameof(FirmwareVersion));
        }

        private void ValidateNewAddress()
        {
            // Errors are cleared first so an earlier message does not linger; null or empty text
            // returns with no error.
            this.ClearErrors(nameof(NewAddress));

            if (this.NewAddress is null || this.NewAddress == string.Empty)
            {
                return;
            }

            // Convert Text to a Number
            if (!int.TryParse(NewAddress, out int result))
            {
                // For example, "abc" fails here.
                this.AddError(nameof(NewAddress), $"Invalid address. Address is not a number.");
                return;
            }

            // Check if result is in range [1, 30]
            if (!(result > 0 && result <= 30))
            {
                // For example, "0" and "31" fail here, while "1" and "30" pass.
                this.AddError(nameof(NewAddress), "Invalid address. Address is out of range. Address must be between 1 and 30.");
                return;
            }
        }
        #endregion
    }
}
