/*
 * Keeps a list of device view models in step with the hardware manager service and drives the
 * device panel through a full rebuild, a refresh that prunes and adds, and adding one device by IP
 * address. Each hardware device is matched to an existing view model by serial number and address,
 * and its interface type chooses the view-model class. RLM devices and unlisted types get no view
 * model. Station settings follow the connect and disconnect messages, the pruning on refresh and
 * the remember-devices toggle. A busy flag made from the refreshing and manual-add states disables
 * both commands while either one runs.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Cybevel.Core.Presentation;
using Cybevel.Core.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using XNDashboard.Hardware.Legacy;
using XNDashboard.Messages;
using XNDashboard.Services;
using XNDashboard.Settings.Application;
using XNDashboard.ViewModels.DeviceViewModels;
using Cybevel.Hardware.Devices.General;
using Cybevel.Hardware.Devices.Modular;
using Cybevel.Hardware.Devices.Switching;
using Cybevel.Hardware.Devices.Power;
using Cybevel.Hardware.Devices.Attenuation;
using Cybevel.Hardware.Devices.ReturnLoss;

namespace XNDashboard.ViewModels
{
    internal class HardwareViewModel : ViewModelBase
    {
        private IHardwareManagerService hardwareManagerService;
        private IPopOutManagerService popOutService;
        private IDialogService dialogService;
        /// <summary>
        /// This is the backing list for Devices. It is created once and only changed in place, so
        /// bindings keep the same collection.
        /// </summary>
        private ObservableCollection<DeviceViewModel> devices;
        private StationSettings stationSettings;

        /// <summary>
        /// These two make up IsBusy. Set them only through their properties so that IsBusy and the
        /// manual-add command are re-notified.
        /// </summary>
        private bool isRefreshing;
        private bool isManuallyAddingDevice;
        private string addManualDeviceIPAddress;
        private RelayCommand refreshDevicesCommand;
        private RelayCommand addDeviceManuallyCommand;
        private RelayCommand<bool> rememberDevicesToggledCommand;
        private DeviceViewModel selectedDevice;

        public HardwareViewModel(
            StationSettings stationSettings,
            IHardwareManagerService hardwareManagerService,
            IPopOutManagerService popOutService,
            IDialogService dialogService)
        {
            this.hardwareManagerService = hardwareManagerService;
            this.popOutService = popOutService;
            this.dialogService = dialogService;
            this.stationSettings = stationSettings;
            devices = new ObservableCollection<DeviceViewModel>();
            // Going through the property here also creates AddDeviceManuallyCommand, because the
            // setter touches it. The empty string splits into one part, so manual add starts
            // disabled.
            AddManualDeviceIPAddress = string.Empty;

            // Add messenger registrations
            Messenger.Register<DeviceConnectedMessage>(this, (r, m) =>
            {
                ((HardwareViewModel)r).HandleDeviceConnectedMessage(m);
            });

            // The recipient comes back as r and is cast, so neither lambda captures this.
            Messenger.Register<DeviceDisconnectedMessage>(this, (r, m) =>
            {
                ((HardwareViewModel)r).HandleDeviceDisconnectedMessage(m);
            });
        }


        public ObservableCollection<DeviceViewModel> Devices => devices;

        /// <summary>
        /// True while a refresh or a manual add is running; both commands' CanExecute return false
        /// in that time.
        /// </summary>
        public bool IsBusy => IsManuallyAddingDevice || IsRefreshing;

        public bool IsManuallyAddingDevice
        {
            get => isManuallyAddingDevice;
            // Raises IsBusy along with this property but re-queries only the manual-add command;
            // the refresh command is re-queried explicitly at the end of each operation.
            private set
            {
                SetProperty(ref isManuallyAddingDevice, value);
                NotifyPropertyChanged(nameof(IsBusy));
                AddDeviceManuallyCommand.NotifyCanExecuteChanged();
            }
        }

        public bool IsRefreshing
        {
            get => isRefreshing;
            private set
            {
                SetProperty(ref isRefreshing, value);
                NotifyPropertyChanged(nameof(IsBusy));
                AddDeviceManuallyCommand.NotifyCanExecuteChanged();
            }
        }

        public string AddManualDeviceIPAddress
        {
            get => addManualDeviceIPAddress;
            // Each edit re-evaluates the manual-add CanExecute, which parses this text.
            set
            {
                SetProperty(ref addManualDeviceIPAddress, value);
                AddDeviceManuallyCommand.NotifyCanExecuteChanged();
            }
        }

        public DeviceViewModel SelectedDevice
        {
            get => selectedDevice;
            // Every assignment sends SelectedDeviceChangedMessage, even null or the same device
            // again. The message carries the underlying device, or null when nothing is selected.
            set
            {
                SetProperty(ref selectedDevice, value);
                Messenger.Send(new SelectedDeviceChangedMessage(SelectedDevice?.Device));
            }
        }


        public RelayCommand RefreshDevicesCommand
        {
            get
            {

                // The command is built on first access and reused; its CanExecute reads IsBusy
                // each time it is queried.
                if (refreshDevicesCommand == null)
                {
                    refreshDevicesCommand = new RelayCommand(
                        async () =>
                        {
                            var lastSelectedDeviceSerialNumber = string.Empty;
                            var lastSelectedDeviceAddress = string.Empty;

                            IsRefreshing = true;

                            // The selection is kept as a serial number and address so it can be
                            // found again after the list changes.
                            if (SelectedDevice != null)
                            {
                                lastSelectedDeviceSerialNumber = SelectedDevice.SerialNumber;
                                lastSelectedDeviceAddress = SelectedDevice.Address;
                            }

                            // The service refreshes its own device list first, and the hardware
                            // list is then read from it.
                            await hardwareManagerService.RefreshAsync();
                            var hardware = hardwareManagerService.Devices;

                            // Remove existing devices that no longer exist.
                            for (var i = Devices.Count - 1; i >= 0; i--)
                            {
                                // Walks backwards so that removing entry i does not shift entries
                                // still to be visited. An entry survives only if the service still
                                // lists a device with the same serial number and the same address.
                                // The same serial at a new address is removed here and then added
                                // again as new below.
                                if (!hardware.Any(hardwareManagerDevice => hardwareManagerDevice.SerialNumber == Devices[i].SerialNumber && hardwareManagerDevice.Address == Devices[i].Address))
                                {
                                    // A pruned device is also dropped from the station settings.
                                    stationSettings.RemoveDeviceFromStation(Devices[i].SerialNumber);
                                    Devices.Remove(Devices[i]);
                                }
                            }

                            // Only hardware not already in the list gets a new view model.
                            await CreateAndInitializeDeviceViewModelsAsync(hardware);

                            // Reset the SelectedDevice if it still exists
                            var selectedDevice = Devices.FirstOrDefault(device => device.SerialNumber == lastSelectedDeviceSerialNumber && device.Address == lastSelectedDeviceAddress);

                            // With no match, SelectedDevice is not assigned here. With a match,
                            // the setter sends the selection message again.
                            if (selectedDevice != null)
                            {
                                SelectedDevice = selectedDevice;
                            }

                            IsRefreshing = false;
                            // Both commands are re-queried because the IsRefreshing setter
                            // notifies only the manual-add command.
                            RefreshDevicesCommand.NotifyCanExecuteChanged();
                            AddDeviceManuallyCommand.NotifyCanExecuteChanged();
                        },
                        () =>
                        {
                            return !IsBusy;
                        });
                }

                return refreshDevicesCommand;
            }
        }

        public RelayCommand AddDeviceManuallyCommand
        {
            get
            {
                if (addDeviceManuallyCommand == null)
                {
                    addDeviceManuallyCommand = new RelayCommand(
                        async () =>
                        {
                            DeviceViewModel deviceViewModel = null;

                            IsManuallyAddingDevice = true;
                            // The service returns Success, DeviceAlreadyExists or Failure for the
                            // address typed in.
                            var addDeviceManuallyResult = await hardwareManagerService.AddDeviceManuallyAsync(AddManualDeviceIPAddress);

                            if (addDeviceManuallyResult.Status == EAddDeviceManuallyStatus.Success)
                            {
                                var hardware = addDeviceManuallyResult.Device;

                                // On this path an SX8 gets no view model. OSX, OPM, OVA and XCS
                                // devices get a ModuleControllerViewModel, while RLM and other
                                // types get none, so nothing is added or selected.
                                if (!(typeof(ISX8).IsAssignableFrom(hardware.GetType())))
                                {
                                    if (hardware is IOSX)
                                    {
                                        deviceViewModel = new ModuleControllerViewModel((IOSX)hardware, popOutService, dialogService);
                                    }
                                    else if (!(hardware is IRLM))
                                    {
                                        if (hardware is IOPM)
                                        {
                                            deviceViewModel = new ModuleControllerViewModel((IOPM)hardware, popOutService, dialogService);
                                        }
                                        else if (hardware is IOVA)
                                        {
                                            deviceViewModel = new ModuleControllerViewModel((IModuleController)hardware, popOutService, dialogService);
                                        }
                                        else if (hardware is IXCS)
                                        {
                                            deviceViewModel = new ModuleControllerViewModel((IXCS)hardware, popOutService, dialogService);
                                        }
                                    }
                                }

                                if (deviceViewModel != null)
                                {
                                    Devices.Add(deviceViewModel);
                                }

                            }
                            else if (addDeviceManuallyResult.Status == EAddDeviceManuallyStatus.DeviceAlreadyExists)
                            {
                                // Matched by serial number only. A known device with no view model,
                                // such as an RLM, ends with nothing selected.
                                deviceViewModel = Devices.FirstOrDefault(i => i.SerialNumber == addDeviceManuallyResult.Device.SerialNumber);
                            }

                            // For Success or an existing device, a found view model is selected
                            // and connected if it is not connected yet. A null view model leads to
                            // no change.
                            if (addDeviceManuallyResult.Status != EAddDeviceManuallyStatus.Failure)
                            {
                                if (deviceViewModel != null)
                                {
                                    SelectedDevice = deviceViewModel;
                                    // Cleared before ConnectCommand starts, so the connection does
                                    // not count toward IsBusy.
                                    IsManuallyAddingDevice = false;
                                    if (deviceViewModel.IsNotConnected)
                                    {
                                        deviceViewModel.ConnectCommand.Execute(null);
                                    }
                                }
                            }
                            else
                            {
                                // The message names the address that is still in the input box.
                                await dialogService.ShowMessageAsync($"Could not add device manually. No device detected at {AddManualDeviceIPAddress}.");
                            }

                            // Every path that completes without throwing reaches this line, so the
                            // busy state is cleared afterwards.
                            IsManuallyAddingDevice = false;
                            RefreshDevicesCommand.NotifyCanExecuteChanged();
                            AddDeviceManuallyCommand.NotifyCanExecuteChanged();
                        },
                        () =>
                        {
                            return !IsBusy
                                && AddManualDeviceIPAddress != null
                                && AddManualDeviceIPAddress.Split('.').Length == 4
                                && IPAddress.TryParse(AddManualDeviceIPAddress, out IPAddress ipaddress);
                        });
                }

                return addDeviceManuallyCommand;
            }
        }

        public RelayCommand<bool> RememberDevicesToggledCommand
        {
            get
            {
                if (rememberDevicesToggledCommand == null)
                {
                    rememberDevicesToggledCommand = new RelayCommand<bool>(
                        rememberDevices =>
                        {
                            // Turning the option on stores the serial numbers of initialized
                            // devices only; turning it off clears every stored device.
                            if (rememberDevices)
                            {
                                stationSettings.AddDevicesToStation(Devices.Where(deviceViewModel => deviceViewModel.Device.IsInitialized).Select(deviceViewModel => deviceViewModel.SerialNumber));
                            }
                            else
                            {
                                stationSettings.RemoveAllDevicesFromStation();
                            }
                        },
                        rememberDevices => true);
                }

                return rememberDevicesToggledCommand;
            }
        }

        /// <summary>
        /// A full rebuild. Clearing first means every device in the service gets a fresh view
        /// model.
        /// </summary>
        public async Task InitializeDeviceViewModelsAsync()
        {
            IsRefreshing = true;

            // Clear any already created device view models.
            Devices.Clear();

            await CreateAndInitializeDeviceViewModelsAsync(hardwareManagerService.Devices);

            IsRefreshing = false;
        }

        /// <summary>
        /// Hardware already listed by serial number and address is skipped. The type checks run in
        /// order, so a device that implements several interfaces takes the first match: SX8, then
        /// OSX, then OPM, OVA or XCS. RLM and other types are skipped.
        /// </summary>
        private async Task CreateAndInitializeDeviceViewModelsAsync(List<IDevice> devices)
        {
            foreach (var hardwareManagerDevice in devices)
            {
                DeviceViewModel deviceViewModel = null;

                if (!Devices.Any(device => device.SerialNumber == hardwareManagerDevice.SerialNumber && device.Address == hardwareManagerDevice.Address))
                {
                    if (hardwareManagerDevice is ISX8)
                    {
                        deviceViewModel = new SX8ViewModel((ISX8)hardwareManagerDevice, popOutService, dialogService);
                    }
                    else if (hardwareManagerDevice is IOSX)
                    {
                        deviceViewModel = new ModuleControllerViewModel((IOSX)hardwareManagerDevice, popOutService, dialogService);
                    }
                    else if (!(hardwareManagerDevice is IRLM))
                    {
                        if (hardwareManagerDevice is IOPM)
                        {
                            deviceViewModel = new ModuleControllerViewModel((IOPM)hardwareManagerDevice, popOutService, dialogService);
                        }
                        else if (hardwareManagerDevice is IOVA)
                        {
                            deviceViewModel = new ModuleControllerViewModel((IModuleController)hardwareManagerDevice, popOutService, dialogService);
                        }
                        else if (hardwareManagerDevice is IXCS)
                        {
                            deviceViewModel = new ModuleControllerViewModel((IModuleController)hardwareManagerDevice, popOutService, dialogService);
                        }
                    }

                    if (deviceViewModel != null)
                    {
                        // Only hardware that is already initialized is refreshed, and this happens
                        // before it joins the list.
                        if (hardwareManagerDevice.IsInitialized)
                        {
                            await deviceViewModel.RefreshAsync();
                        }

                        Devices.Add(deviceViewModel);
                    }
                }
            }
        }

        public override string Name => nameof(HardwareViewModel);

        #region Message Handlers
        
        private void HandleDeviceConnectedMessage(DeviceConnectedMessage message)
        {
            // A connected device's serial number is added to the station.
            stationSettings.AddDeviceToStation(message.Device.SerialNumber);
        }

        private void HandleDeviceDisconnectedMessage(DeviceDisconnectedMessage message)
        {
            // A disconnected device's serial number is removed from the station.
            stationSettings.RemoveDeviceFromStation(message.Device.SerialNumber);
        }
        #endregion
    }
}
