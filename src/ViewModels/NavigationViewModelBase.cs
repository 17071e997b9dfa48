/*
 * Base for view models reached through the navigation service. It keeps that service and offers a
 * back command that asks the service to go back.
 */
using CommunityToolkit.Mvvm.Input;
using Cybevel.Core.Navigation;
using Cybevel.Core.ViewModel;
using System.Threading.Tasks;

namespace XNDashboard.ViewModels
{
    internal abstract class NavigationViewModelBase : ViewModelBase, INavigationViewModel
    {
        protected INavigationService navigationService;
        private AsyncRelayCommand backCommand;

        public abstract void OnNavigatedFrom();

        public abstract void OnNavigatedTo(object parameter = null);

        public NavigationViewModelBase(INavigationService navigationService)
        {
            this.navigationService = navigationService;
        }

        /// <summary>
        /// The command is created on first access and reused. It can always execute, so whether
        /// going back is possible is left to the navigation service.
        /// </summary>
        public AsyncRelayCommand BackCommand
        {
            get
            {
                async Task backAction()
                {
                    await navigationService.GoBackAsync();
                }

                bool backCanExecute()
                {
                    return true;
                }
                
                if (backCommand == null)
                {
                    backCommand = new AsyncRelayCommand(backAction, backCanExecute);
                }

                return backCommand;
            }
        }
    }

    
}
