/*
 * Creates the page or window for a view model by looking up its runtime type in one of two fixed
 * tables, building the view with its parameterless constructor and setting the view model as its
 * DataContext. Every view model mapped to a window opens a DeviceWindow.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using Cybevel.Core.ViewModel;
using XNDashboard.ViewModels;
using XNDashboard.ViewModels.DeviceViewModels;
using XNDashboard.Windows;

namespace XNDashboard.Pages
{
    class ViewLocatorService : IViewLocatorService
    {
        private Dictionary<Type, Type> viewModelPageDictionary;
        private Dictionary<Type, Type> viewModelWindowDictionary;


        public ViewLocatorService()
        {
            viewModelPageDictionary = new Dictionary<Type, Type>();
            viewModelWindowDictionary = new Dictionary<Type, Type>();

            viewModelPageDictionary.Add(typeof(MainViewModel), typeof(MainPage));

            viewModelWindowDictionary.Add(typeof(DeviceViewModel), typeof(DeviceWindow));
            viewModelWindowDictionary.Add(typeof(SwitchViewModel), typeof(DeviceWindow));            
            viewModelWindowDictionary.Add(typeof(RL1ViewModel), typeof(DeviceWindow));
            viewModelWindowDictionary.Add(typeof(SX8ViewModel), typeof(DeviceWindow));
            viewModelWindowDictionary.Add(typeof(ModuleControllerViewModel), typeof(DeviceWindow));
        }


        public Page CreateAndBindPageForViewModel(INavigationViewModel viewModel)
        {
            // The lookup uses the exact runtime type, so an unregistered view model, including a
            // subclass of a registered one, throws KeyNotFoundException.
            var page = (Page)Activator.CreateInstance(viewModelPageDictionary[viewModel.GetType()]);
            page.DataContext = viewModel;
            return page;
        }

        public Window CreateAndBindWindowForViewModel(ViewModelBase viewModel)
        {
            // Window types need a public parameterless constructor for Activator.CreateInstance to
            // build them.
            var window = (Window)Activator.CreateInstance(viewModelWindowDictionary[viewModel.GetType()]);
            window.DataContext = viewModel;
            return window;
        }
    }
}
