/*
 * Continuous procedure for RISO measurements: the constructor passes the serial port and RISO
 * settings to the base and also stores the settings in _settings.
 */
using PATDataLink.CommunicationHandlers.Procedures;
using PATDataLink.CommunicationHandlers.ProcedureSettings;
using PATDataLink.CommunicationHandlers.Exceptions;

namespace PATDataLink.CommunicationHandlers.Procedures
{
    internal class RISOProcedure : ContinuousProcedure
    {
        public RISOProcedure(ISerialPort serialPort, RISOSettings settings)
            : base(serialPort, settings)
        {
            _settings = settings;
        }
    }
}
