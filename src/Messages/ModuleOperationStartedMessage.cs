/*
 * Reports that an operation on a module is beginning, carrying the module and which operation it
 * was.
 */
using Cybevel.Hardware.Devices.Modular.Modules;

namespace XNDashboard.Messages
{
    class ModuleOperationStartedMessage
    {
        public ModuleOperationStartedMessage(IModule module, EModuleOperation operation)
        {
            Module = module;
            Operation = operation;
        }

        public IModule Module { get; private set; }
        public EModuleOperation Operation { get; private set; }
    }
}
