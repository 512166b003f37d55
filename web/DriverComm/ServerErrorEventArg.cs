/*
 * Carries the exception message delivered to ServerError subscribers.
 */
using System;

namespace DriverComm
{
    public class ServerErrorEventArg : EventArgs
    {
        public string Message { get; set; }
    }
}
