/*
 * Exception with no members of its own; its three constructors only pass an optional message and
 * inner exception on to the base Exception.
 */
using System;

namespace PATDataLink.CommunicationHandlers.Exceptions
{
    internal class LockedInCurrentMeterModeException : Exception
    {
        public LockedInCurrentMeterModeException()
        {

        }
        public LockedInCurrentMeterModeException(string message)
            : base(message) { }
        public LockedInCurrentMeterModeException(string message, Exception inner)
            : base(message, inner) { }
    }
}
