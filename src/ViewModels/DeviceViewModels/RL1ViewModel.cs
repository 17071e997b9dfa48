/*
 * View model for an IRLM device: its refresh asks the device to refresh itself and then publishes
 * the device's IP address as a string.
 */
using Cybevel.Core.Presentation;
using Cybevel.Hardware.Devices.ReturnLoss;
using System.Threading.Tasks;
using XNDashboard.Services;

namespace XNDashboard.ViewModels.DeviceViewModels
{
    internal class RL1ViewModel : DeviceViewModel
    {
        private IRLM rlm;

        public RL1ViewModel(IRLM rlm, IPopOutManagerService popOutService, IDialogService dialogService) : base(rlm, popOutService, dialogService)
        {
            this.rlm = rlm;

            // Raised once so bindings show the device's current connection state.
            NotifyPropertyChanged(nameof(IsConnected));
            NotifyPropertyChanged(nameof(IsNotConnected));
        }

        public override async Task RefreshAsync()
        {
            await rlm.RefreshAsync();
            // The base class's protected setter raises the change notification.
            IPAddress = (await rlm.GetIPAddressAsync()).ToString();
        }
    }
}
