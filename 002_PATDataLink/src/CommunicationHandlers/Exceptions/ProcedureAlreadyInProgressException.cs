/*
 * Internal exception type adding no members, with three constructors that pass message and inner
 * exception straight to Exception.
 */
using System;

namespace PATDataLink.CommunicationHandlers.Exceptions
{
    internal class ProcedureAlreadyInProgressException : Exception
    {
        public ProcedureAlreadyInProgressException()
        {

        }
        public ProcedureAlreadyInProgressException(string message)
            : base(message) { }
        public ProcedureAlreadyInProgressException(string message, Exception inner)
            : base(message, inner) { }
    }
}
