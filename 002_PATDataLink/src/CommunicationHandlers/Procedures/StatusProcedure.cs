using System;

using PATDataLink.MessageFrames;
using PATDataLink.MessageFrames.SendFrames;
using PATDataLink.CommunicationHandlers.EventArgsHandlers;

namespace PATDataLink.CommunicationHandlers.Procedures
{
    internal class StatusProcedure : Procedure
    {
        /// <summary>
        /// Occurs when a procedure is completed
        /// </summary>
        public override event EventHandler<ResultEventArgs> Completed;

        public override event EventHandler<ProcedureErrorEventArgs> ProcedureError;

        private bool _isRetransmitting;

        // Constructor
        internal StatusProcedure(ISerialPort serialPort)
            : base(serialPort, CommunicationHandler.MeasurementType.Unknown)
        {
            _frameHandler = new SendFrameHandler(FrameType.Status);
            SendDataFrameBuilder dataFrameBuilder = new SendDataFrameBuilder();
            _frameHandler.DataFrame = dataFrameBuilder.StatusFrame();
        }

        public override void Start()
        {
            _isRetransmitting = false;
            _serialPort.DataFrameReceived += new EventHandler<PATSerialPortFrameEventArgs>(OnSerialPortDataFrameReceived);
            _serialPort.SendMessageFrame(_frameHandler);
        }

        protected override void OnSerialPortDataFrameReceived(object sender, PATSerialPortFrameEventArgs e)
        {
            StaticResultEventArgs resultEventArgs = new StaticResultEventArgs(StaticResultEventArgs.StaticResultType.Status);

            if (_parser.IsNotAcknowledge(e.Data))
            {
                if (_isRetransmitting)
                {
                    if (ProcedureError != null)
                        ProcedureError(this, new ProcedureErrorEventArgs(ProcedureErrorEventArgs.ProcedureErrorType.ProcedureNotRecognized));
                }
                else
                {
                    _isRetransmitting = true;
                    _serialPort.SendMessageFrame(_frameHandler);
                    return;
                }
            }
            else
            {
                resultEventArgs.Parameters = _parser.Parse(StaticResultEventArgs.StaticResultType.Status, e);

                if (Completed != null)
                    Completed(this, resultEventArgs);
            }

            _serialPort.DataFrameReceived -= new EventHandler<PATSerialPortFrameEventArgs>(OnSerialPortDataFrameReceived);
        }
    }
}
