/*
 * Settings editor for type T: loads existing settings, applies them through an async command with
 * a busy flag, and is told when module or refresh operations start or end.
 */
using CommunityToolkit.Mvvm.Input;
using XNDashboard.Settings.Modules;

namespace XNDashboard.ViewModels.DeviceViewModels.Modules
{
    interface INewModuleSettingsViewModel<T> where T: IModuleSettings
    {
        bool ApplyingSettings { get; set; }

        AsyncRelayCommand ApplySettingsCommand { get; }

        void LoadSettings(T settings);

        void UpdateModuleOperationInProgress(bool moduleOperationInProgress);

        void UpdateRefreshOperationInProgress(bool refreshOperationInProgress);
    }
}
