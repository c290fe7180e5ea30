/*
 * ISUB procedure relying wholly on ContinuousProcedure; its constructor only stores the
 * ISUBSettings in _settings as well.
 */
using PATDataLink.CommunicationHandlers.ProcedureSettings;

namespace PATDataLink.CommunicationHandlers.Procedures
{
    internal class ISUBProcedure : ContinuousProcedure
    {
        public ISUBProcedure(ISerialPort serialPort, ISUBSettings settings)
            : base(serialPort, settings)
        {
            _settings = settings;
        }
    }
}
