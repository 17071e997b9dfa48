/*
 * Declares navigation hooks for pages and a service that creates a Page for a navigation view
 * model, or a Window for any view model, bound to it.
 */
using System.Windows.Controls;
using System.Windows;
using Cybevel.Core.ViewModel;
using XNDashboard.ViewModels;

namespace XNDashboard.Pages
{
    interface INavigationPage
    {
        void OnNavigatedTo();
        void OnNavigatedFrom();
    }

    interface IViewLocatorService
    {
        Page CreateAndBindPageForViewModel(INavigationViewModel viewModel);
        Window CreateAndBindWindowForViewModel(ViewModelBase viewModel);
    }
}
