/*
 * Sends a command frame supplied by the caller over the serial port and reports each reply as a
 * status update. The frame is not built here: the Frame setter must be used before Start, because
 * Start sends whatever data frame the handler holds at that moment. Every received frame is parsed
 * as an ExternalAdapter static result and raised through StatusUpdate.
 */
using System;

using PATDataLink.CommunicationHandlers.ProcedureSettings;
using PATDataLink.CommunicationHandlers.EventArgsHandlers;

using PATDataLink.MessageFrames;
using PATDataLink.MessageFrames.SendFrames;

namespace PATDataLink.CommunicationHandlers.Procedures
{
    internal class ExternalAdapterProcedure : Procedure
    {
        /// <summary>
        /// Write-only; it replaces the data frame inside the send handler that Start will send.
        /// </summary>
        public CommandFrame Frame
        {
            set
            {
                _frameHandler.DataFrame = value;
            }
        }

        private MessageFrames.SendFrames.SendFrameHandler _frameHandler;

        internal ExternalAdapterProcedure(ISerialPort serialPort)
            : base(serialPort,CommunicationHandler.MeasurementType.Unknown)
        {  
            // Uses the VariableLength frame type, so the handler is not tied to one fixed frame
            // layout.
            _frameHandler = new SendFrameHandler(FrameType.VariableLength);
        }

        public override event EventHandler<ResultEventArgs> Completed;
        public override event EventHandler<ResultEventArgs> StatusUpdate;
        public override event EventHandler<ProcedureErrorEventArgs> ProcedureError;

        public override void Start()
        {
            // Subscribing before sending ensures that a reply arriving at once is not missed.
            _serialPort.DataFrameReceived += new EventHandler<PATSerialPortFrameEventArgs>(OnSerialPortDataFrameReceived);
            _serialPort.SendMessageFrame(_frameHandler);
        }

        protected override  void OnSerialPortDataFrameReceived(object sender, PATSerialPortFrameEventArgs e)
        {
            StaticResultEventArgs args = new StaticResultEventArgs(StaticResultEventArgs.StaticResultType.ExternalAdapter);
            // _parser comes from the base Procedure and fills the argument's Parameters from the
            // received frame.
            args.Parameters = _parser.Parse(StaticResultEventArgs.StaticResultType.ExternalAdapter, e);

            if (StatusUpdate != null)
            {
                StatusUpdate(this, args); 
            }
        }
    }
}
