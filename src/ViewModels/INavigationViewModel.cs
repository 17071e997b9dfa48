using CommunityToolkit.Mvvm.Input;

namespace XNDashboard.ViewModels
{
    interface INavigationViewModel
    {
        // Execute any OnNavigatedTo code
        void OnNavigatedTo(object parameter = null);

        // Execute any onNavigatedFrom code
        void OnNavigatedFrom();

        // Command to go back a view in the navigation history
        AsyncRelayCommand BackCommand { get; }
    }
}
