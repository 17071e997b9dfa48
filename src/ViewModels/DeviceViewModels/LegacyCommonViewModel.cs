using Cybevel.Core.ViewModel;
using System;
using XNDashboard.ViewModels.DeviceViewModels.Modules;

namespace XNDashboard.ViewModels.DeviceViewModels
{
    /// <summary>
    /// Represents the channels of the switch module as seen on the dashboard.
    /// </summary>
    /// <remarks>
    /// This constructor takes in a parent module view model as well as its common number.
    /// </remarks>
    internal class LegacyCommonViewModel : ViewModelBase, IDisposable
    {
        #region Fields 
        /// <summary>
        /// The module the common belongs to.
        /// </summary>
        private LegacySwitchModuleViewModel module;
        private int common;
        private bool isActive;

        #endregion

        #region Constructors
        /// <summary>
        /// Subscribes to the parent's PropertyChanged, so Dispose must be called to drop the
        /// parent's reference to this instance.
        /// </summary>
        public LegacyCommonViewModel(LegacySwitchModuleViewModel module, int common)
        {
            this.module = module;
            this.Common = common;
            this.module.PropertyChanged += this.Module_PropertyChanged;
        }
        #endregion


        #region Public Properties

        #region Common 
        /// <summary>
        /// The common of the switch module.
        /// </summary>
        public int Common
        {
            get => common;
            private set => common = value;
        }
        #endregion

        #region Module
        /// <summary>
        /// The thing that common belongs to.
        /// </summary>
        public LegacySwitchModuleViewModel Parent
        {
            get => module;
        }
        #endregion

        #region IsActiveCommon
        public bool IsActiveCommon
        {
            get => isActive;
            private set
            {
                // When the value is unchanged a notification is still raised, so the view
                // refreshes even without a change.
                if (IsActiveCommon == value)
                {
                    NotifyPropertyChanged(nameof(IsActiveCommon));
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
        /// Only ActiveCommon changes matter; the flag is true just when this common number equals
        /// the parent's active common.
        /// </summary>
        private void Module_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LegacySwitchModuleViewModel.ActiveCommon))
            {
                if (Common == module.ActiveCommon)
                {
                    IsActiveCommon = true;
                }
                else
                {
                    IsActiveCommon = false;
                }
            }
        }
        #endregion
    }
}
