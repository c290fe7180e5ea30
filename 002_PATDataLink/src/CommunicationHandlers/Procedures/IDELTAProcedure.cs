/*
 * Continuous procedure for the IDELTA measurement. It hands the serial port and IDELTASettings to
 * ContinuousProcedure and stores the settings in the inherited _settings field.
 */
using System.Windows.Forms;

using PATDataLink.MessageFrames.ReceivedFrames;
using PATDataLink.MessageFrames.SendFrames;
using PATDataLink.CommunicationHandlers.ProcedureSettings;
using PATDataLink.CommunicationHandlers.EventArgsHandlers;
using PATDataLink.Config;

namespace PATDataLink.CommunicationHandlers.Procedures
{
    class IDELTAProcedure : ContinuousProcedure
    {
        public IDELTAProcedure(ISerialPort serialPort, IDELTASettings settings)
            : base(serialPort, settings)
        {
            _settings = settings;
        }
    }
}
