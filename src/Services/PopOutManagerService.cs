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
        /// Does nothing if the view model's window is no longer open, for example after the user
        /// closed it.
        /// </summary>
        public void PopIn(ViewModelBase viewModel)
        {
            if (popOutWindowDictionary.Remove(viewModel, out var window))
                window.Close();
        }

        /// <summary>
        /// Adding a view model that is already popped out throws before a second window is shown.
        /// The window that was created is then never shown. Closing the window drops its entry.
        /// </summary>
        public void PopOut(ViewModelBase viewModel)
        {
            var window = viewLocatorService.CreateAndBindWindowForViewModel(viewModel);

            popOutWindowDictionary.Add(viewModel, window);
            window.Closed += (sender, e) => popOutWindowDictionary.Remove(viewModel);

            window.Show();
        }
    }

}
