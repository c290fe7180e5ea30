/*
 * Continuous procedure whose behaviour comes from ContinuousProcedure; the constructor passes the
 * port and RPESettings on and stores the settings in _settings.
 */
using PATDataLink.CommunicationHandlers.EventArgsHandlers;
using PATDataLink.CommunicationHandlers.ProcedureSettings;

using PATDataLink.MessageFrames;
using PATDataLink.MessageFrames.SendFrames;

namespace PATDataLink.CommunicationHandlers.Procedures
{
    internal class RPEProcedure : ContinuousProcedure
    {
        public RPEProcedure(ISerialPort serialPort, RPESettings settings)
            : base(serialPort, settings)
        {
            _settings = settings;
        }
    }
}
