/*
 * Switch view model for the SX1 that adds a firmware version display and refreshes both the device
 * and its IP address.
 */
using Cybevel.Core.Presentation;
using Cybevel.Core.WPFPresentation;
using Cybevel.Hardware.Devices.General;
using Cybevel.Hardware.Devices.Switching;
using Cybevel.Hardware.Exceptions;
using System;
using System.Net;
using System.Threading.Tasks;
using XNDashboard.Services;

namespace XNDashboard.ViewModels.DeviceViewModels
{
    internal class SX1ViewModel : SwitchViewModel
    {
        public SX1ViewModel( IOSX osx, IPopOutManagerService popOutService, IDialogService dialogService ) : base( osx, popOutService, dialogService )
        {
            this.osx = osx;
        }

        public string FirmwareVersion => osx.IsInitialized ? osx.FirmwareVersion.ToString() : string.Empty;

        /// <summary>
        /// Refreshes the device, then reads its IP address, showing N/A when the device answers
        /// unexpectedly. FirmwareVersion is re-raised afterwards because it reads from the
        /// refreshed device and is blank until it is initialized.
        /// </summary>
        protected override async Task RefreshAsync()
        {
            await osx.RefreshAsync();

            try
            {
                IPAddress = ( await osx.GetIPAddressAsync() ).ToString();
            }
            catch( UnexpectedDeviceResponseException )
            {
                IPAddress = "N/A";
            }

            NotifyPropertyChanged( nameof( FirmwareVersion ) );
        }

        private IOSX osx;
    }
}
