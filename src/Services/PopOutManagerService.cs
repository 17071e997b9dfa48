using System.Collections.Generic;
using System.Windows;
using Cybevel.Core.ViewModel;
using XNDashboard.Pages;

namespace XNDashboard.Services
{
    /// <summary>
    /// Keeps one window per popped-out view model, keyed by the view model itself.
    /// </summary>
    internal class PopOutManagerService : IPopOutManagerService
    {
        private IViewLocatorService viewLocatorService;

        private Dictionary<object, Window> popOutWindowDictionary;

        public PopOutManagerService(IViewLocatorService viewLocatorService)
        {
            this.viewLocatorService = viewLocatorService;

            popOutWindowDictionary = new Dictionary<object, Window>();
        }

        /// <summary>
        /// Throws KeyNotFoundException if the view model has not been popped out.
        /// </summary>
        public void PopIn(ViewModelBase viewModel)
        {
            popOutWindowDictionary[viewModel].Close();

            popOutWindowDictionary.Remove(viewModel);
        }

        /// <summary>
        /// Adding a view model that is already popped out throws before a second window is shown.
        /// The window that was created is then never shown.
        /// </summary>
        public void PopOut(ViewModelBase viewModel)
        {
            var window = viewLocatorService.CreateAndBindWindowForViewModel(viewModel);

            popOutWindowDictionary.Add(viewModel, window);

            window.Show();
        }
    }

}
