/*
 * Presents an optical power meter with one child view model per detector module and streams
 * real-time readings into them. Connecting rebuilds the module list and loads each module's
 * settings. RefreshAsync stops the reading task, refreshes the device and modules, then starts a
 * new task through OPMRunner. One SemaphoreSlim created here is handed to the runner and to every
 * module. Module operation messages are tracked per index, so the device stays busy until all
 * running operations end.
 */
using CommunityToolkit.Mvvm.Messaging;
using Cybevel.Core.Presentation;
using Cybevel.Core.WPFPresentation;
using Cybevel.Hardware.Devices.General;
using Cybevel.Hardware.Devices.Power;
using Cybevel.Hardware.Exceptions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using XNDashboard.Messages;
using XNDashboard.Runners;
using XNDashboard.Services;

namespace XNDashboard.ViewModels.DeviceViewModels
{
    internal class OPMViewModel : DeviceViewModel
    {
        public OPMViewModel( IOPM opm, IPopOutManagerService popOutService, IDialogService dialogService ) : base( opm, popOutService, dialogService )
        {
            this.opm = opm;

            // A single-slot semaphore, so only one holder can pass WaitAsync at a time.
            hardwareLock = new SemaphoreSlim( 1, 1 );
            opmRunner = new OPMRunner( hardwareLock );
            modules = new ObservableCollection<OPMModuleViewModel>();
            cancellationTokenSource = new CancellationTokenSource();

            // Progress<T> posts callbacks to the SynchronizationContext captured here, if any, so
            // readings and errors from the runner reach the handlers on that context.
            exceptionProgress = new Progress<Exception>( HandleExceptionUpdate );
            readingsProgress = new Progress<List<double>>( HandleNewResultsUpdate );

            // Subscribing before raising IsConnected lets the handler build the modules at once
            // when the device is already connected.
            PropertyChanged += OPMViewModel_PropertyChanged;

            NotifyPropertyChanged( nameof( IsConnected ) );
            NotifyPropertyChanged( nameof( IsNotConnected ) );

            Messenger.Register<OPMModuleOperationStartedMessage>( this, ( r, m ) => ( ( OPMViewModel )r ).HandleOPMModuleOperationStartedMessage( m ) );
            Messenger.Register<OPMModuleOperationFinishedMessage>( this, ( r, m ) => ( ( OPMViewModel )r ).HandleOPMModuleOperationFinishedMessage( m ) );
            Messenger.Register<OPMModuleOperationErrorMessage>( this, ( r, m ) => ( ( OPMViewModel )r ).HandleOPMModuleOperationErrorMessage( m ) );
        }

        public ObservableCollection<OPMModuleViewModel> Modules => modules;

        public OPMModuleViewModel SelectedModule
        {
            get => selectedModule;
            set => SetProperty( ref selectedModule, value );
        }

        public override bool IsBusy
        {
            get => base.IsBusy;
            protected set
            {
                // Skips the base setter when the value is unchanged.
                if( IsBusy != value )
                {
                    base.IsBusy = value;
                }
            }
        }

        public int ActiveModuleIndex
        {
            get => activeModuleIndex;
            set => SetProperty( ref activeModuleIndex, value );
        }

        public string FirmwareVersion => opm.IsInitialized ? opm.FirmwareVersion.ToString() : string.Empty;

        protected override async Task RefreshAsync()
        {
            // Modules are flagged first so readings delivered while the old task winds down are
            // ignored.
            foreach( OPMModuleViewModel moduleViewModel in Modules )
            {
                moduleViewModel.UpdateRefreshOperationInProgress( true );
            }

            if( realTimeTask != null )
            {
                // Cancels and awaits the running reading task so it has stopped before the device
                // is refreshed.
                cancellationTokenSource.Cancel();
                await realTimeTask;
            }

            // A cancelled CancellationTokenSource cannot be reset, so a fresh one is made for the
            // next task.
            if( cancellationTokenSource.IsCancellationRequested )
            {
                cancellationTokenSource.Dispose();
                cancellationTokenSource = new CancellationTokenSource();
            }

            try
            {
                await hardwareLock.WaitAsync();
                await opm.RefreshAsync();

                try
                {
                    // A device that answers the IP query unexpectedly shows N/A instead of failing
                    // the refresh.
                    IPAddress = ( await opm.GetIPAddressAsync() ).ToString();
                }
                catch( UnexpectedDeviceResponseException )
                {
                    IPAddress = "N/A";
                }

                NotifyPropertyChanged( nameof( FirmwareVersion ) );

                foreach( OPMModuleViewModel moduleViewModel in Modules )
                {
                    await moduleViewModel.RefreshAsync();
                }

                // Indices left by interrupted operations are dropped, so IsBusy tracking starts
                // empty.
                modulesWithOperationInProgress = new List<int>();

                // The new reading task starts while the lock is still held; the finally block
                // releases it.
                realTimeTask = opmRunner.RunRealTimeReadings( opm, exceptionProgress, readingsProgress, cancellationTokenSource.Token );
            }
            catch( Exception exception )
            {
                throw exception;
            }
            finally
            {
                // Runs on success and failure, so modules resume accepting readings even after an
                // error.
                hardwareLock.Release();

                foreach( OPMModuleViewModel moduleViewModel in Modules )
                {
                    moduleViewModel.UpdateRefreshOperationInProgress( false );
                }
            }
        }

        protected override async Task UninitializeAsync()
        {
            if( realTimeTask != null )
            {
                cancellationTokenSource.Cancel();
                await realTimeTask;
            }

            if( cancellationTokenSource.IsCancellationRequested )
            {
                cancellationTokenSource.Dispose();
                cancellationTokenSource = new CancellationTokenSource();
            }
        }

        private void HandleExceptionUpdate( Exception value )
        {
            Messenger.Send( new ErrorMessage( value ) );
        }

        private void HandleNewResultsUpdate( List<double> values )
        {
            // values is indexed by module, so both it and Modules must hold at least
            // NumberOfModules entries.
            for( int i = 0; i < opm.NumberOfModules; ++i )
            {
                Modules[ i ].UpdateValue( values[ i ] );
            }
        }

        /// <summary>
        /// On each IsConnected change the device is marked busy. When connected, new module view
        /// models are added first and the old ones are then removed from the front: with 2 old and
        /// 4 new modules the list reaches 6, and two removals leave the 4 new ones. currentModule
        /// records which module was being refreshed, so the error names it.
        /// </summary>
        private async void OPMViewModel_PropertyChanged( object sender, PropertyChangedEventArgs e )
        {
            OPMModuleViewModel currentModule = null;

            if( e.PropertyName == nameof( IsConnected ) )
            {
                IsBusy = true;
                if( IsConnected )
                {
                    int count = modules.Count();
                    for( int i = 0; i < opm.NumberOfModules; ++i )
                    {
                        Modules.Add( new OPMModuleViewModel( opm, i, hardwareLock, dialogService ) );
                    }

                    for( int i = 0; i < count; ++i )
                    {
                        Modules.RemoveAt( 0 );
                    }
                    NotifyPropertyChanged( nameof( Modules ) );

                    await hardwareLock.WaitAsync();
                    try
                    {
                        foreach( OPMModuleViewModel moduleViewModel in Modules )
                        {
                            currentModule = moduleViewModel;
                            await moduleViewModel.RefreshAsync();
                        }
                    }
                    catch( Exception )
                    {
                        await dialogService.ShowErrorAsync( $"An error occurred retrieving the current settings for {Name} module {currentModule.Name}." );
                    }
                    finally
                    {
                        hardwareLock.Release();
                    }
                }
                // Cleared on both connect and disconnect.
                IsBusy = false;
            }
            else if( e.PropertyName == nameof( IsPoppedOut ) )
            {
                await Task.Delay( 15 );
            }
        }

        /// <summary>
        /// Indices are kept in a list, so two modules running operations keep the device busy until
        /// both report back; finished and error messages each remove one entry.
        /// </summary>
        private void HandleOPMModuleOperationStartedMessage( OPMModuleOperationStartedMessage message )
        {
            if( message.OPM == opm )
            {
                modulesWithOperationInProgress.Add( message.Index );
                IsBusy = true;
            }
        }

        private void HandleOPMModuleOperationFinishedMessage( OPMModuleOperationFinishedMessage message )
        {
            if( message.OPM == opm )
            {
                modulesWithOperationInProgress.Remove( message.Index );

                if( !modulesWithOperationInProgress.Any() )
                {
                    IsBusy = false;
                }
            }
        }

        private void HandleOPMModuleOperationErrorMessage( OPMModuleOperationErrorMessage message )
        {
            if( message.OPM == opm )
            {
                modulesWithOperationInProgress.Remove( message.Index );

                if( !modulesWithOperationInProgress.Any() )
                {
                    IsBusy = false;
                }
            }
        }

        private IOPM opm;
        private OPMRunner opmRunner;
        private CancellationTokenSource cancellationTokenSource;
        private Progress<Exception> exceptionProgress;
        private Progress<List<double>> readingsProgress;
        private ObservableCollection<OPMModuleViewModel> modules;
        private OPMModuleViewModel selectedModule;
        private int activeModuleIndex;
        private Task realTimeTask;
        private SemaphoreSlim hardwareLock;
        private List<int> modulesWithOperationInProgress = new List<int>();
    }
}
