/*
 * Defines three message types for one operation on an OPM: its start, its finish, and its failure.
 * Each carries the device, an index and the operation kind, all set only in the constructor.
 */
using System;
using Santec.Hardware.Devices.Power;
namespace XNDashboard.Messages
{

    /// <summary>
    /// Names the kind of OPM operation that a message reports.
    /// </summary>
    enum EOperation
    {
        Reference,
        Dark,
        ApplySettings
    }
    class OPMModuleOperationStartedMessage
    {
        public OPMModuleOperationStartedMessage(IOPM opm, int index, EOperation operation)
        {
            OPM = opm;
            Index = index;
            Operation = operation;
        }
        public IOPM OPM { get; private set; }
        public int Index { get; private set; }
        public EOperation Operation { get; private set; }
    }
    class OPMModuleOperationFinishedMessage
    {
        public OPMModuleOperationFinishedMessage(IOPM opm, int index, EOperation operation)
        {
            OPM = opm;
            Index = index;
            Operation = operation;
        }
        public IOPM OPM { get; private set; }
        public int Index { get; private set; }
        public EOperation Operation { get; private set; }
    }
    class OPMModuleOperationErrorMessage
    {
        /// <summary>
        /// The error message adds the thrown exception. No argument is checked, so a null device or
        /// error is stored as given.
        /// </summary>
        public OPMModuleOperationErrorMessage(IOPM opm, int index, EOperation operation, Exception error)
        {
            OPM = opm;
            Index = index;
            Operation = operation;
            Error = error;
        }
        public IOPM OPM { get; private set; }
        public int Index { get; private set; }
        public EOperation Operation { get; private set; }
        public Exception Error { get; private set; }
    }
}
