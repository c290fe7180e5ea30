/*
 * HV test procedure whose behaviour comes entirely from ContinuousProcedure; the constructor also
 * stores the typed settings in _settings.
 */
using PATDataLink.CommunicationHandlers.ProcedureSettings;

namespace PATDataLink.CommunicationHandlers.Procedures
{
    internal class HVTestProcedure : ContinuousProcedure
    {
        public HVTestProcedure(ISerialPort serialPort, HVTestSettings settings)
            : base(serialPort, settings)
        {
            _settings = settings;
        }
    }
}
