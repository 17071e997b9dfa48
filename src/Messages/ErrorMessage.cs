/*
 * Wraps an exception so it can be passed on as a message.
 */
using System;

namespace XNDashboard.Messages
{
    class ErrorMessage
    {
        public ErrorMessage(Exception error)
        {
            Error = error;
        }

        public Exception Error { get; private set; }
    }
}
