/*
 * For module view models with editable settings: a flag for whether settings are being changed, a
 * command, and an editor for the pending settings of type T.
 */
using CommunityToolkit.Mvvm.Input;
using XNDashboard.Settings.Modules;

namespace XNDashboard.ViewModels.DeviceViewModels.Modules
{
    interface IModuleWithSettings<T> where T: IModuleSettings
    {
        bool ChangingModuleSettings { get; set; }

        RelayCommand ChangeSettingsCommand { get; }

        INewModuleSettingsViewModel<T> NewSettings { get; }
    }
}
