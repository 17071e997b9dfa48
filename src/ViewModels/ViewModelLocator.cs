/*
 * Builds the dependency-injection container that the rest of the application resolves from:
 * windows, view models, pages, hardware, navigation, dialog and settings services are all
 * registered as singletons, the built provider is handed to Ioc.Default, and the presenter and
 * navigation maps are then filled from that container. Because every registration is a singleton,
 * each resolve of a type returns the same instance, so the MainViewModel returned by Main is the
 * one paired with MainPage in the navigation map. AddSimulatedHardware builds a simulated SLS and
 * XCS and gives them to the detection service.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Cybevel.Core;
using Cybevel.Core.ModernWpf;
using Cybevel.Core.Navigation;
using Cybevel.Core.Presentation;
using Cybevel.Core.Utility;
using Cybevel.Hardware.Devices.General;
using Cybevel.Hardware.Devices.Modular;
using Cybevel.Hardware.Devices.Modular.Modules;
using Cybevel.Hardware.Devices.Modular.Modules.Polarization;
using Cybevel.Hardware.Devices.Modular.Modules.Source;
using Cybevel.Hardware.Services;
using System.Collections.Generic;
using XNDashboard.Pages;
using XNDashboard.Services;
using XNDashboard.Settings.Application;

namespace XNDashboard.ViewModels
{
    /// <summary>
    /// Helper class that is responsible for creating the view models and all the needed services for the Dependency Injection usage.
    /// </summary>
    internal class ViewModelLocator
    {

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ViewModelLocator"/> class.
        /// </summary>
        public ViewModelLocator()
        {
            // Instantiate the IoC
            var services = new ServiceCollection();

            //Register the windows
            services.AddSingleton<MainWindow>();
            //Register the view models
            services.AddSingleton<MainViewModel>();
            //Register the pages
            services.AddSingleton<MainPage>();
            //Register the services
            services.AddSingleton<IHardwareDetectionService, HardwareDetectionService>();
            // Registered by its concrete type, so consumers must request
            // LegacyHardwareDetectionService itself rather than an interface.
            services.AddSingleton<LegacyHardwareDetectionService>();
            services.AddSingleton<IHardwareManagerService, HardwareManagerService>();
            services.AddSingleton<IPresenterMap<WindowedControl>, PresenterMap<WindowedControl>>();
            services.AddSingleton<INavigationMap<WindowedControl>, NavigationMap<WindowedControl>>();
            services.AddSingleton<INavigationService, NavigationService<WindowedControl>>();
            services.AddSingleton<SimulatedDeviceFactory>();
            services.AddSingleton<IPopOutManagerService, PopOutManagerService>();
            services.AddSingleton<IDialogService, ModernWpfDialogService>();
            // Registered with an instance built here, so the container hands out this object
            // instead of constructing one.
            services.AddSingleton<ISaveService>(new SaveService("XN Dashboard"));
            services.AddSingleton<IViewLocatorService, ViewLocatorService>();

            //Settings
            services.AddSingleton<SettingsManager>();
            // Qualified with its namespace because, inside XNDashboard, a bare Settings would
            // resolve to the namespace rather than this class.
            services.AddSingleton<Settings.Application.Settings>();
            services.AddSingleton<StationSettings>();

            // Registered like the others, so the container creates it only when something first
            // resolves it.
            services.AddSingleton<StartupService>();

            //Configure the services engine
            Ioc.Default.ConfigureServices(services.BuildServiceProvider());

            // Both setup calls resolve from Ioc.Default, so they must run after ConfigureServices
            // or the lookups would not find these registrations.
            SetupPresenterMap();
            SetupNavigationMap();
        }
        #endregion

        #region Services

        #region Main
        /// <summary>
        /// Gets the Main view model.
        /// </summary>
        /// <value>The main.</value>
        public MainViewModel Main => Ioc.Default.GetService<MainViewModel>();
        #endregion

        #endregion

        private void AddSimulatedHardware()
        {
            // Instantiate the simulated device factory.
            var factory = Ioc.Default.GetService<SimulatedDeviceFactory>();

            // Simulated SLS.
            var module1Information = new SimulatedSourceModuleInformation()
            {
                ModuleType = ESourceModuleType.Tunable,
                SubModules = new List<ISourceSubModuleInformation>
                {
                    new DiscreteSourceSubModuleInformation(
                        wavelength: 1550,
                        fiberInformation: new FiberInformation(EFiberType.Silica, ECoreSize.Standard))
                }
            };

            // One tunable source module carrying a single discrete submodule with wavelength 1550
            // and silica standard-core fiber.
            var sls = factory.CreateSimulatedSLS(
                serialNumber: "12345678",
                modulesInfromation: new List<SimulatedSourceModuleInformation>()
                {
                    module1Information
                },
                firmwareVersion: null);

            // One polarization controller module with default information.
            var xcs = factory.CreateSimulatedXCS(
                serialNumber: "87654321", new List<IModuleInformation>()
                {
                    new SimulatedPolarizationControllerModuleInformation()
                },
                firmwareVersion: null);

            // Configure the Simulated Hardware Detection Service to return simulated instruments.
            var detectionService = (SimulatedHardwareDetectionService)Ioc.Default.GetService<IHardwareDetectionService>();
            // Hands both simulated devices to the detection service so detection reports them.
            detectionService.ConfigureDevices(new List<IDevice>()
            {
                sls,
                xcs
            });
        }

        /// <summary>
        /// Cleanup all resources.
        /// </summary>
        public static void Cleanup()
        {
        }

        private void SetupNavigationMap()
        {
            #region Setup Navigation Content
            // Same singleton navigation map that the registered NavigationService is constructed
            // with.
            var navMap = Ioc.Default.GetService<INavigationMap<WindowedControl>>();
            // Pairs the singleton MainViewModel with the singleton MainPage, so navigating to that
            // view model shows that page instance.
            navMap.Add(Ioc.Default.GetService<MainViewModel>(), Ioc.Default.GetService<MainPage>());
            #endregion
        }

        private void SetupPresenterMap()
        {
            var presenterMap = Ioc.Default.GetService<IPresenterMap<WindowedControl>>();
            // MainWindow is registered under the key "default".
            presenterMap.Add(Ioc.Default.GetService<MainWindow>(), "default");
        }
    }
}
