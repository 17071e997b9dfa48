/*
 * Reports that an operation on a module failed, carrying the module, the operation kind and the
 * exception raised, each set once by the constructor.
 */
using System;
using Cybevel.Hardware.Devices.Modular.Modules;

namespace XNDashboard.Messages
{
    class ModuleOperationErrorMessage
    {
        public ModuleOperationErrorMessage(IModule module, EModuleOperation operation, Exception error)
        {
            Module = module;
            Operation = operation;
            Error = error;
        }

        public IModule Module { get; private set; }
        public int Index { get; private set; }
        public EModuleOperation Operation { get; private set; }
        public Exception Error { get; private set; }
    }
}
