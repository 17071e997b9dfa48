/*
 * Main navigation view model. It creates and owns a HardwareViewModel from the injected services
 * and exposes the remember-devices setting. Reaching this view through OnNavigatedTo, or through a
 * NavigatedMessage that names it as the destination, rebuilds the device list.
 */
using CommunityToolkit.Mvvm.Messaging;
using Cybevel.Core.Messages;
using Cybevel.Core.Navigation;
using Cybevel.Core.Presentation;
using System;
using XNDashboard.Services;
using XNDashboard.Settings.Application;
using XNDashboard.ViewModels.DeviceViewModels;

namespace XNDashboard.ViewModels
{
    using Settings = XNDashboard.Settings.Application.Settings;

    internal class MainViewModel : NavigationViewModelBase
    {
        private HardwareViewModel hardwareViewModel;
        private Settings settings;

        public MainViewModel(
            Settings settings,
            StationSettings stationSettings,
            INavigationService navigationService,
            IHardwareManagerService hardwareManagerService,
            IPopOutManagerService popOutService,
            IDialogService dialogService) : base(navigationService)
        {
            this.settings = settings;
            // Created here instead of resolved from the container, so this view model has its own
            // instance.
            this.hardwareViewModel = new HardwareViewModel(stationSettings, hardwareManagerService, popOutService, dialogService);

            // Messenger
            Messenger.Register<NavigatedMessage>(this, (r, m) =>
            {
                ((MainViewModel)r).HandleNavigatedMessage(m);
            });
        }

        public HardwareViewModel Hardware => hardwareViewModel;

        public bool ShowManualAddByIP => true;

        public bool RememberDevices
        {
            // Reads and writes the settings object directly; only this property's change is
            // raised.
            get => settings.RememberDevices;
            set
            {
                settings.RememberDevices = value;
                NotifyPropertyChanged(nameof(RememberDevices));
            }
        }

        public override string Name => nameof(MainViewModel);

        public override void OnNavigatedFrom()
        {
        }

        /// <summary>
        /// Because this is async void, the caller cannot observe exceptions from the rebuild.
        /// </summary>
        public override async void OnNavigatedTo(object parameter = null)
        {
            await hardwareViewModel.InitializeDeviceViewModelsAsync();
        }

        private async void HandleNavigatedMessage(NavigatedMessage message)
        {
            // Messages for other destinations are ignored.
            if (message.Destination == this)
            {
                await hardwareViewModel.InitializeDeviceViewModelsAsync();
            }
        }
    }
}
