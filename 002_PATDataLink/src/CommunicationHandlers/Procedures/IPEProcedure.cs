/*
 * IPE procedure; ContinuousProcedure does all the work, and the constructor additionally assigns
 * the given settings to _settings.
 */
using PATDataLink.CommunicationHandlers.ProcedureSettings;

namespace PATDataLink.CommunicationHandlers.Procedures
{
    internal class IPEProcedure : ContinuousProcedure
    {
        public IPEProcedure(ISerialPort serialPort, IPESettings settings)
            : base(serialPort, settings)
        {
            _settings = settings;
        }
    }
}
