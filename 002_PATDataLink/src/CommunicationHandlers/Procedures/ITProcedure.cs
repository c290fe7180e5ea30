/*
 * IT procedure with no behaviour of its own beyond ContinuousProcedure; the constructor also keeps
 * the settings in _settings.
 */
using PATDataLink.CommunicationHandlers.ProcedureSettings;

namespace PATDataLink.CommunicationHandlers.Procedures
{
    internal class ITProcedure : ContinuousProcedure
    {
        public ITProcedure(ISerialPort serialPort, ITSettings settings)
            : base(serialPort, settings)
        {
            _settings = settings;
        }
    }
}
