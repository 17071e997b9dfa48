/*
 * Pairs a module with a new settings object meant for it, both fixed by the constructor.
 */
using Cybevel.Hardware.Devices.Modular.Modules;
using Cybevel.Hardware.Devices.Power;
using XNDashboard.Settings.Modules;

namespace XNDashboard.Messages
{
    class NewModuleSettingsMessage
    {
        public NewModuleSettingsMessage(IModule module, IModuleSettings settings)
        {
            Module = module;
            Settings = settings;
        }

        public IModule Module { get; private set; }
        public IModuleSettings Settings { get; private set; }
    }
}
