/*
 * Continuous procedure whose behaviour comes wholly from ContinuousProcedure; the constructor
 * passes the serial port and POWERSettings to the base and also stores the settings in _settings.
 */
using System.Timers;

using PATDataLink.CommunicationHandlers.EventArgsHandlers;
using PATDataLink.CommunicationHandlers.ProcedureSettings;

using PATDataLink.CommunicationHandlers.Exceptions;

using PATDataLink.MessageFrames;
using PATDataLink.MessageFrames.SendFrames;

namespace PATDataLink.CommunicationHandlers.Procedures
{
    internal class POWERProcedure : ContinuousProcedure
    {
        public POWERProcedure(ISerialPort serialPort, POWERSettings settings)
            : base(serialPort, settings)
        {
            _settings = settings;
        }
    }
}
