/*
 * Exception with no extra data; its three constructors pass the message and inner exception
 * straight to Exception.
 */
using System;

namespace XNDashboard.Exceptions
{
    class UnsupportedConnectionTypeException : Exception
    {
        public UnsupportedConnectionTypeException() : base() { }
        public UnsupportedConnectionTypeException(string message) : base(message) { }
        public UnsupportedConnectionTypeException(string message, Exception innerException) : base(message, innerException) { }
    }
}
