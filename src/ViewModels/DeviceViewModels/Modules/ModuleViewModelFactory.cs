/*
 * Chooses a module's view model by testing the module's interface in a fixed order and passing the
 * factory's lock and dialog service to the new view model. The first matching test wins, so a
 * module that implements both the switch and attenuator interfaces gets a SwitchModuleViewModel.
 * All view models made by one factory share the same SemaphoreSlim.
 */
using Cybevel.Core.Presentation;
using Cybevel.Hardware.Devices.Modular.Modules;
using Cybevel.Hardware.Devices.Modular.Modules.Attenuation;
using Cybevel.Hardware.Devices.Modular.Modules.Polarization;
using Cybevel.Hardware.Devices.Modular.Modules.Power;
using Cybevel.Hardware.Devices.Modular.Modules.Source;
using Cybevel.Hardware.Devices.Modular.Modules.Switching;
using System;
using System.Threading;
using XNDashboard.ViewModels.DeviceViewModels.Modules;

namespace XNDashboard.ViewModels.DeviceViewModels.Modules
{
    internal class ModuleViewModelFactory
    {
        private IDialogService dialogService;
        /// <summary>
        /// A single lock instance handed to every view model this factory creates.
        /// </summary>
        private SemaphoreSlim hardwareLock;

        public ModuleViewModelFactory(SemaphoreSlim hardwareLock, IDialogService dialogService)
        {
            this.dialogService = dialogService;
            this.hardwareLock = hardwareLock;
        }

        public ModuleViewModel CreateModuleViewModel(IModule module)
        {
            if (module is ISwitchModule switchModule)
            {
                return new SwitchModuleViewModel(switchModule, this.hardwareLock, this.dialogService);
            }
            else if (module is IAttenuatorModule attenuatorModule)
            {
                return new AttenuatorModuleViewModel(attenuatorModule, this.hardwareLock, this.dialogService);
            }
            else if (module is IOPMModule opmModule)
            {
                return new OPMModuleViewModel(opmModule, this.hardwareLock, this.dialogService);
            }
            else if (module is IPolarizationControllerModule polarizationControllerModule)
            {
                return new PolarizationControllerModuleViewModel(polarizationControllerModule, hardwareLock, dialogService);
            }
            else if (module is ISourceModule sourceModule)
            {
                return new SourceModuleViewModel(sourceModule, this.hardwareLock, this.dialogService);
            }

            // Reached for any module that matches none of the five interfaces, including null,
            // because an "is" test is false for null.
            throw new NotImplementedException("Creation of the specified module has not been implemented.");
        }
    }
}
