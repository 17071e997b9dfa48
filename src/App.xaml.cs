/*
 * Starts the WPF application in a fixed order: it prepares the VISA resolver and the dark theme,
 * builds the service container, loads settings, runs the startup work, navigates to the main view
 * model and then shows the main window. On exit it releases the locator's resources.
 */
using Cybevel.Hardware.AssemblyResolvers;
using Cybevel.Core.Navigation;
using CommunityToolkit.Mvvm.DependencyInjection;
using ModernWpf;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using XNDashboard.Messages;
using XNDashboard.Services;
using XNDashboard.Settings.Application;
using XNDashboard.ViewModels;
using XNDashboard.ViewModels.DeviceViewModels;

namespace XNDashboard
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            VisaResolver.Initialize();
            ThemeManager.Current.ApplicationTheme = ApplicationTheme.Dark;

            // The instance is discarded; it is created before any of the Ioc.Default lookups
            // below.
            new ViewModelLocator();

            var startupService = Ioc.Default.GetService<StartupService>();
            var settingsManager = Ioc.Default.GetService<SettingsManager>();
            var navigationService = Ioc.Default.GetService<INavigationService>();

            settingsManager.LoadSettings();
            await startupService.StartupAsync();
            // This is awaited before Show, so the window appears only after navigation to the main
            // view model has finished.
            await navigationService.NavigateToAsync<MainViewModel>("default", CancellationToken.None);

            Ioc.Default.GetService<MainWindow>().Show();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            ViewModelLocator.Cleanup();
        }
    }
}
