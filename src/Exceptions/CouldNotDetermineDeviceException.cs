/*
 * Exception with no extra data; its three constructors pass the message and inner exception
 * straight to Exception.
 */
using System;

namespace XNDashboard.Exceptions
{
    class CouldNotDetermineDeviceException : Exception
    {
        public CouldNotDetermineDeviceException() : base() { }
        public CouldNotDetermineDeviceException(string message) : base(message) { }
        public CouldNotDetermineDeviceException(string message, Exception innerException) : base(message, innerException) { }
    }
}
