/*
 * Presents one detector of an optical power meter: it keeps the detector's last reading with a
 * running minimum and maximum, its settings, and commands to reference, dark or edit it. Readings
 * arrive through UpdateValue. In watt mode they are scaled to a milliwatt, microwatt or nanowatt
 * unit. They are ignored while a refresh or a module operation runs. Module operations are
 * coordinated through messenger messages filtered by OPM instance and index, so every module view
 * model and the parent see the same start, finish and error events. Device calls share a
 * SemaphoreSlim passed in by the owner; RefreshAsync does not take it, so its callers hold it.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Cybevel.Core.Presentation;
using Cybevel.Core.ViewModel;
using Cybevel.Hardware.Devices.General;
using Cybevel.Hardware.Devices.Power;
using System;
using System.Threading;
using System.Threading.Tasks;
using XNDashboard.Messages;

namespace XNDashboard.ViewModels.DeviceViewModels
{
    internal class OPMModuleViewModel : ViewModelBase
    {
        /// <summary>
        /// Settings count as being changed until a NewOPMModuleSettingsMessage for this detector
        /// arrives. The opm must also implement IDetectorDevice, and the detector at index must be
        /// an OPMDetector, or the casts below throw InvalidCastException.
        /// </summary>
        public OPMModuleViewModel( IOPM opm, int index, SemaphoreSlim hardwareLock, IDialogService dialogService )
        {
            this.opm = opm;
            this.hardwareLock = hardwareLock;
            Index = index;
            this.dialogService = dialogService;
            ChangingDetectorSettings = true;

            newSettings = new NewOPMModuleSettingsViewModel( opm, index, hardwareLock, dialogService );
            // Each handler gets the recipient back as r instead of capturing this. The messages
            // are broadcast, so every handler filters by OPM instance and Index.
            Messenger.Register<NewOPMModuleSettingsMessage>( this, ( r, m ) => ( ( OPMModuleViewModel )r ).HandleNewOPMModuleSettingsMessage( m ) );
            Messenger.Register<OPMModuleOperationStartedMessage>( this, ( r, m ) => ( ( OPMModuleViewModel )r ).HandleOPMModuleOperationStartedMessage( m ) );
            Messenger.Register<OPMModuleOperationFinishedMessage>( this, ( r, m ) => ( ( OPMModuleViewModel )r ).HandleOPMModuleOperationFinishedMessage( m ) );
            Messenger.Register<OPMModuleOperationErrorMessage>( this, ( r, m ) => ( ( OPMModuleViewModel )r ).HandleOPMModuleOperationErrorMessage( m ) );

            // The wavelength limits are read once here; this class never sets them again.
            MinimumWavelength = ( ( OPMDetector )( ( IDetectorDevice )opm ).Detectors[ index ] ).MinimumWavelength;
            MaximumWavelength = ( ( OPMDetector )( ( IDetectorDevice )opm ).Detectors[ index ] ).MaximumWavelength;
        }

        /// <summary>
        /// Index is zero-based, so index 0 displays as Detector 1.
        /// </summary>
        public override string Name => "Detector " + ( Index + 1 );

        public int Index { get; private set; }

        public double? CurrentValue
        {
            get => currentValue;
            private set => SetProperty( ref currentValue, value );
        }

        public double? CurrentMinimumValue
        {
            get => currentMinimumValue;
            private set => SetProperty( ref currentMinimumValue, value );
        }

        public double? CurrentMaximumValue
        {
            get => currentMaximumValue;
            private set => SetProperty( ref currentMaximumValue, value );
        }

        public EReadingMode ReadingMode
        {
            get => readingMode;
            private set
            {
                SetProperty( ref readingMode, value );
                // The three unit strings depend on the reading mode, so they are re-raised
                // whenever it is set.
                NotifyPropertyChanged( nameof( ReadingModeUnit ) );
                NotifyPropertyChanged( nameof( MinimumValueReadingModeUnit ) );
                NotifyPropertyChanged( nameof( MaximumValueReadingModeUnit ) );
            }
        }

        public EResolution Resolution
        {
            get => resolution;
            private set => SetProperty( ref resolution, value );
        }

        public int Wavelength
        {
            get => wavelength;
            private set => SetProperty( ref wavelength, value );
        }

        public int MinimumWavelength
        {
            get => minimumWavelength;
            private set => SetProperty( ref minimumWavelength, value );
        }

        public int MaximumWavelength
        {
            get => maximumWavelength;
            private set => SetProperty( ref maximumWavelength, value );
        }

        public double AveragingTime
        {
            get => averagingTime;
            private set => SetProperty( ref averagingTime, value );
        }

        /// <summary>
        /// In watt mode the unit comes from wattUnit, which UpdateValue picks for the current
        /// reading. Any mode or unit not matched here falls through to the NotImplementedException.
        /// </summary>
        public string ReadingModeUnit
        {
            get
            {
                switch( ReadingMode )
                {
                    case EReadingMode.Absolute_dBm:
                        return "dBm";
                    case EReadingMode.Absolute_W:
                        switch( wattUnit )
                        {
                            case EWattUnit.Milliwatt:
                                return "mW";
                            case EWattUnit.Microwatt:
                                return "µW";
                            case EWattUnit.Nanowatt:
                                return "nW";
                        }
                        break;
                    case EReadingMode.Relative_dB:
                        return "dB";
                }

                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Same mapping as ReadingModeUnit, but it uses the unit recorded when the minimum was
        /// stored, since the minimum and the current value can sit in different watt units.
        /// </summary>
        public string MinimumValueReadingModeUnit
        {
            get
            {
                switch( ReadingMode )
                {
                    case EReadingMode.Absolute_dBm:
                        return "dBm";
                    case EReadingMode.Absolute_W:
                        switch( minimumValueWattUnit )
                        {
                            case EWattUnit.Milliwatt:
                                return "mW";
                            case EWattUnit.Microwatt:
                                return "µW";
                            case EWattUnit.Nanowatt:
                                return "nW";
                        }
                        break;
                    case EReadingMode.Relative_dB:
                        return "dB";
                }

                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Uses the unit recorded with the maximum, which can differ from both the current and the
        /// minimum unit.
        /// </summary>
        public string MaximumValueReadingModeUnit
        {
            get
            {
                switch( ReadingMode )
                {
                    case EReadingMode.Absolute_dBm:
                        return "dBm";
                    case EReadingMode.Absolute_W:
                        switch( maximumValueWattUnit )
                        {
                            case EWattUnit.Milliwatt:
                                return "mW";
                            case EWattUnit.Microwatt:
                                return "µW";
                            case EWattUnit.Nanowatt:
                                return "nW";
                        }
                        break;
                    case EReadingMode.Relative_dB:
                        return "dB";
                }

                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// True from construction until this detector's first NewOPMModuleSettingsMessage; this
        /// class itself only ever sets it to false after that.
        /// </summary>
        public bool ChangingDetectorSettings
        {
            get => changingDetectorSettings;
            set => SetProperty( ref changingDetectorSettings, value );
        }

        public NewOPMModuleSettingsViewModel NewSettings => newSettings;

        public RelayCommand ChangeSettingsCommand
        {
            get
            {
                // Always executable; it copies the displayed settings into NewSettings as the
                // starting point for editing.
                changeSettingsCommand = changeSettingsCommand ?? new RelayCommand( () => NewSettings.LoadSettings( Wavelength, ReadingMode, Resolution, AveragingTime ), () => true );
                return changeSettingsCommand;
            }
        }

        public AsyncRelayCommand ReferenceDetectorCommand
        {
            get
            {
                // Created once on first access. It can run only when no module operation or
                // refresh is in progress, and the handlers below call NotifyCanExecuteChanged when
                // those flags change.
                referenceDetectorCommand = referenceDetectorCommand ?? new AsyncRelayCommand( async () =>
                {
                    // The started message goes out before waiting on the lock, so the module drops
                    // readings and the commands disable even while another holder still has the
                    // lock.
                    Messenger.Send( new OPMModuleOperationStartedMessage( opm, Index, Messages.EOperation.Reference ) );
                    NewSettings.UpdateModuleOperationInProgress( true );

                    // hardwareLock is shared with the parent, its OPMRunner and the other modules,
                    // so referencing waits for any device call already in progress.
                    await hardwareLock.WaitAsync();
                    try
                    {
                        // After referencing at the current wavelength the detector is switched to
                        // relative dB. ReadingMode is set locally so the units follow without a
                        // refresh.
                        await opm.ReferenceILAsync( Index, Wavelength );
                        await opm.SetDetectorReadingModeAsync( Index, EReadingMode.Relative_dB );
                        ReadingMode = EReadingMode.Relative_dB;

                        Messenger.Send( new OPMModuleOperationFinishedMessage( opm, Index, Messages.EOperation.Reference ) );
                        NewSettings.UpdateModuleOperationInProgress( false );
                    }
                    catch( Exception exception )
                    {
                        // An error message instead of a finished message still clears
                        // moduleOperationInProgress here and in the parent. The dialog is awaited
                        // before finally runs, so the lock is released only after the dialog
                        // returns.
                        Messenger.Send( new OPMModuleOperationErrorMessage( opm, Index, Messages.EOperation.Reference, exception ) );
                        NewSettings.UpdateModuleOperationInProgress( false );

                        await dialogService.ShowErrorAsync( $"An error occurred referencing {Name}." );
                    }
                    finally
                    {
                        hardwareLock.Release();
                    }
                }, () => !moduleOperationInProgress && !refreshOperationInProgress );
                return referenceDetectorCommand;
            }
        }

        public AsyncRelayCommand DarkDetectorCommand
        {
            get
            {
                darkDetectorCommand = darkDetectorCommand ?? new AsyncRelayCommand( async () =>
                {
                    Messenger.Send( new OPMModuleOperationStartedMessage( opm, Index, Messages.EOperation.Dark ) );
                    NewSettings.UpdateModuleOperationInProgress( true );

                    await hardwareLock.WaitAsync();
                    try
                    {
                        // The cast throws InvalidCastException inside the try when opm does not
                        // implement darking, which ends in the error path below.
                        await ( ( IDetectorDeviceWithDarking )opm ).DarkDetectorAsync( Index );

                        Messenger.Send( new OPMModuleOperationFinishedMessage( opm, Index, Messages.EOperation.Dark ) );
                        NewSettings.UpdateModuleOperationInProgress( false );
                    }
                    catch( Exception exception )
                    {
                        Messenger.Send( new OPMModuleOperationErrorMessage( opm, Index, Messages.EOperation.Dark, exception ) );
                        NewSettings.UpdateModuleOperationInProgress( false );

                        await dialogService.ShowErrorAsync( $"An error occurred darking {Name}." );
                    }
                    finally
                    {
                        hardwareLock.Release();
                    }
                }, () => !moduleOperationInProgress && !refreshOperationInProgress );
                return darkDetectorCommand;
            }
        }

        public RelayCommand ClearMinMaxCommand
        {
            get
            {
                // Blocked during operations and refreshes, which clear the values themselves.
                clearMinMaxCommand = clearMinMaxCommand ?? new RelayCommand( () => ClearMinMaxValues(), () => !moduleOperationInProgress && !refreshOperationInProgress );
                return clearMinMaxCommand;
            }
        }

        /// <summary>
        /// Readings are dropped entirely while a refresh or module operation is in progress, so
        /// values taken before a settings change never mix with new extremes.
        /// </summary>
        public void UpdateValue( double value )
        {
            if( refreshOperationInProgress || moduleOperationInProgress )
            {
                return;
            }

            if( ReadingMode == EReadingMode.Absolute_W )
            {
                double watts = value;
                // Scales the watt reading up by 1000 per step until it reaches at least 0.1,
                // stopping at nanowatts. For 0.0005 W the first step gives 0.5 mW. For 2e-8 W the
                // steps give 0.00002 mW, 0.02 µW, then 20 nW. A value still below 0.1 after three
                // steps, zero included, stays in nanowatts.
                for( int i = 0; i <= ( int )EWattUnit.Nanowatt; ++i )
                {
                    wattUnit = ( EWattUnit )i;

                    watts *= 1000;
                    if( watts >= 0.1 )
                    {
                        break;
                    }
                }

                CurrentValue = watts;
                NotifyPropertyChanged( nameof( ReadingModeUnit ) );

                // Extremes are compared by unit first. The enum runs from the largest unit to the
                // smallest, so a stored minimum in a larger unit (lower enum value) is replaced by
                // any reading in a smaller one. With a stored 0.5 mW and a new 20 nW, Milliwatt <
                // Nanowatt, so 20 nW becomes the minimum. Within one unit the numbers are compared
                // directly.
                if( CurrentMinimumValue == null || ( minimumValueWattUnit < wattUnit ) || ( minimumValueWattUnit == wattUnit && CurrentValue < CurrentMinimumValue ) )
                {
                    minimumValueWattUnit = wattUnit;
                    CurrentMinimumValue = CurrentValue;
                    NotifyPropertyChanged( nameof( MinimumValueReadingModeUnit ) );
                }

                // Mirror of the minimum rule: a stored maximum in a smaller unit (higher enum
                // value) gives way to any reading in a larger one, for example 20 nW replaced by
                // 0.5 mW.
                if( CurrentMaximumValue == null || ( maximumValueWattUnit > wattUnit ) || ( maximumValueWattUnit == wattUnit && CurrentValue > CurrentMaximumValue ) )
                {
                    maximumValueWattUnit = wattUnit;
                    CurrentMaximumValue = CurrentValue;
                    NotifyPropertyChanged( nameof( MaximumValueReadingModeUnit ) );
                }
            }
            else
            {
                // dBm and dB readings are stored unscaled and compared directly.
                CurrentValue = value;

                if( CurrentMinimumValue == null || CurrentValue < CurrentMinimumValue )
                {
                    CurrentMinimumValue = CurrentValue;
                }

                if( CurrentMaximumValue == null || CurrentValue > CurrentMaximumValue )
                {
                    CurrentMaximumValue = CurrentValue;
                }
            }
        }

        /// <summary>
        /// Called by the parent at the start and end of its refresh. Starting a refresh blanks the
        /// reading and the extremes, so the next readings build new ones after settings may have
        /// changed. The flag is also passed to NewSettings, and the three commands are
        /// re-evaluated.
        /// </summary>
        public void UpdateRefreshOperationInProgress( bool refreshOperationInProgress )
        {
            this.refreshOperationInProgress = refreshOperationInProgress;

            if( refreshOperationInProgress )
            {
                CurrentValue = null;
                ClearMinMaxValues();
            }

            NewSettings.UpdateRefreshOperationInProgress( refreshOperationInProgress );

            ClearMinMaxCommand.NotifyCanExecuteChanged();
            ReferenceDetectorCommand.NotifyCanExecuteChanged();
            DarkDetectorCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Reads the four settings one after another from the device. It does not take
        /// hardwareLock; the callers in OPMViewModel hold it around their loops.
        /// </summary>
        public async Task RefreshAsync()
        {
            ReadingMode = await opm.GetDetectorReadingModeAsync( Index );
            Wavelength = await opm.GetDetectorWavelengthAsync( Index );
            AveragingTime = await opm.GetDetectorAveragingTimeAsync( Index );
            Resolution = await opm.GetDetectorResolutionAsync( Index );
        }

        private void ClearMinMaxValues()
        {
            CurrentMinimumValue = null;
            CurrentMaximumValue = null;
        }

        /// <summary>
        /// Applies settings confirmed for this detector, matched by OPM reference and index, and
        /// marks its settings as no longer being changed.
        /// </summary>
        private void HandleNewOPMModuleSettingsMessage( NewOPMModuleSettingsMessage message )
        {
            if( message.OPM == opm && message.Index == Index )
            {
                ChangingDetectorSettings = false;

                Wavelength = message.Wavelength;
                ReadingMode = message.ReadingMode;
                AveragingTime = message.AveragingTime;
                Resolution = message.Resolution;
            }
        }

        /// <summary>
        /// Reached for operations started by this detector's own commands. It blanks the reading
        /// and extremes and disables the commands until a finished or error message arrives.
        /// </summary>
        private void HandleOPMModuleOperationStartedMessage( OPMModuleOperationStartedMessage message )
        {
            if( message.OPM == opm && message.Index == Index )
            {
                moduleOperationInProgress = true;

                CurrentValue = null;
                ClearMinMaxValues();

                ReferenceDetectorCommand.NotifyCanExecuteChanged();
                DarkDetectorCommand.NotifyCanExecuteChanged();
                ClearMinMaxCommand.NotifyCanExecuteChanged();
            }
        }

        private void HandleOPMModuleOperationFinishedMessage( OPMModuleOperationFinishedMessage message )
        {
            if( message.OPM == opm && message.Index == Index )
            {
                moduleOperationInProgress = false;

                ReferenceDetectorCommand.NotifyCanExecuteChanged();
                DarkDetectorCommand.NotifyCanExecuteChanged();
                ClearMinMaxCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// An error ends the operation the same way as finishing and re-enables the commands.
        /// </summary>
        private void HandleOPMModuleOperationErrorMessage( OPMModuleOperationErrorMessage message )
        {
            if( message.OPM == opm && message.Index == Index )
            {
                moduleOperationInProgress = false;

                ReferenceDetectorCommand.NotifyCanExecuteChanged();
                DarkDetectorCommand.NotifyCanExecuteChanged();
                ClearMinMaxCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Order matters: UpdateValue iterates these by integer value and compares them with &lt;
        /// and &gt;, so they must run from the largest unit to the smallest.
        /// </summary>
        private enum EWattUnit
        {
            Milliwatt,
            Microwatt,
            Nanowatt
        }

        private IOPM opm;
        private IDialogService dialogService;
        private double? currentValue;
        private EReadingMode readingMode;
        /// <summary>
        /// Unit of CurrentValue in watt mode; the minimum and maximum keep their own units below.
        /// </summary>
        private EWattUnit wattUnit;
        private EResolution resolution;
        private int minimumWavelength;
        private int maximumWavelength;
        private int wavelength;
        private double averagingTime;
        private double? currentMinimumValue;
        private double? currentMaximumValue;
        private EWattUnit minimumValueWattUnit;
        private EWattUnit maximumValueWattUnit;
        private bool changingDetectorSettings;
        /// <summary>
        /// Set and cleared only by the operation messages; it suppresses readings and disables the
        /// commands.
        /// </summary>
        private bool moduleOperationInProgress;
        /// <summary>
        /// Set by UpdateRefreshOperationInProgress during the parent's refresh.
        /// </summary>
        private bool refreshOperationInProgress;
        /// <summary>
        /// Created by OPMViewModel and shared with all its modules.
        /// </summary>
        private SemaphoreSlim hardwareLock;
        private NewOPMModuleSettingsViewModel newSettings;
        private RelayCommand changeSettingsCommand;
        private RelayCommand clearMinMaxCommand;
        private AsyncRelayCommand referenceDetectorCommand;
        private AsyncRelayCommand darkDetectorCommand;
    }
}
