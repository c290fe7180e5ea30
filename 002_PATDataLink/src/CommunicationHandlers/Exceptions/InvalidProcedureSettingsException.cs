/*
 * Internal exception type with the standard three constructors, each passing its message and inner
 * exception on to Exception.
 */
using System;

namespace PATDataLink.CommunicationHandlers.Exceptions
{
    internal class InvalidProcedureSettingsException : Exception
    {
        public InvalidProcedureSettingsException()
        {

        }
        public InvalidProcedureSettingsException(string message)
            : base(message) { }
        public InvalidProcedureSettingsException(string message, Exception inner)
            : base(message, inner) { }
    }
}
