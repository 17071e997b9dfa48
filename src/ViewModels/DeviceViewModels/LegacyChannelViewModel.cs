using Cybevel.Core.ViewModel;
using System;
using XNDashboard.ViewModels.DeviceViewModels.Modules;

namespace XNDashboard.ViewModels.DeviceViewModels
{
    /// <summary>
    /// Represents the channels of the switch module as seen on the dashboard.
    /// </summary>
    /// <remarks>
    /// This constructor takes in a parent module view model as well as its channel number.
    /// </remarks>
    internal class LegacyChannelViewModel : ViewModelBase, IDisposable
    {
        #region Fields 
        /// <summary>
        /// The module the channel belongs to.
        /// </summary>
        private LegacySwitchModuleViewModel module;
        private int channel;
        private bool isActive;

        #endregion

        #region Constructors
        /// <summary>
        /// Subscribes to the parent's PropertyChanged, so Dispose must be called to drop the
        /// parent's reference to this instance.
        /// </summary>
        public LegacyChannelViewModel(LegacySwitchModuleViewModel module, int channel)
        {
            this.module = module;
            this.Channel = channel;
            this.module.PropertyChanged += this.Module_PropertyChanged;
        }
        #endregion

        #region Public Properties

        #region Channel 
        /// <summary>
        /// The channel of the switch module.
        /// </summary>
        public int Channel
        {
            get => channel;
            private set => channel = value;
        }
        #endregion

        #region Module
        /// <summary>
        /// The thing that channel belongs to.
        /// </summary>
        public LegacySwitchModuleViewModel Parent
        {
            get => module;
        }
        #endregion

        #region IsActiveChannel
        public bool IsActiveChannel
        {
            get => isActive;
            private set
            {
                // When the value is unchanged a notification is still raised, so the view
                // refreshes even without a change.
                if (IsActiveChannel == value)
                {
                    NotifyPropertyChanged(nameof(IsActiveChannel));
                }
                else
                {
                    _ = SetProperty(ref isActive, value);
                }
            }
        }
        #endregion

        #region Name
        public override string Name => throw new NotImplementedException();
        #endregion

        #endregion

        #region Public Methods
        public void Dispose()
        {
            if (module != null)
            {
                // Unsubscribe before clearing the field; once the field is null the handler can no
                // longer be removed.
                module.PropertyChanged -= this.Module_PropertyChanged;
                module = null;
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Only ActiveChannel changes matter; the flag is true just when this channel number equals
        /// the parent's active channel.
        /// </summary>
        private void Module_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LegacySwitchModuleViewModel.ActiveChannel))
            {
                if (Channel == module.ActiveChannel)
                {
                    IsActiveChannel = true;
                }
                else
                {
                    IsActiveChannel = false;
                }
            }
        }
        #endregion
    }
}
