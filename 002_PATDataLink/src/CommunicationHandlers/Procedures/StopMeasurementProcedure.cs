using System;

using PATDataLink.MessageFrames;
using PATDataLink.MessageFrames.SendFrames;
using PATDataLink.CommunicationHandlers.EventArgsHandlers;

namespace PATDataLink.CommunicationHandlers.Procedures
{
    internal class StopMeasurementProcedure : Procedure
    {
        /// <summary>
        /// Occurs when a procedure is completed
        /// </summary>
        public override event EventHandler<ResultEventArgs> Completed;

        public override event EventHandler<ProcedureErrorEventArgs> ProcedureError;

        private bool _isRetransmitting;

        // Constructor
        internal StopMeasurementProcedure(ISerialPort serialPort)
            : base(serialPort, CommunicationHandler.MeasurementType.Unknown)
        {
            _frameHandler = new SendFrameHandler(FrameType.StopMeasurement);
            SendDataFrameBuilder dataFrameBuilder = new SendDataFrameBuilder();
            _frameHandler.DataFrame = dataFrameBuilder.StopMeasurementFrame();
        }

        public override void Start()
        {
            _isRetransmitting = false;
            _serialPort.DataFrameReceived += new EventHandler<PATSerialPortFrameEventArgs>(OnSerialPortDataFrameReceived);
            _serialPort.SendMessageFrame(_frameHandler);
        }

        protected override void OnSerialPortDataFrameReceived(object sender, PATSerialPortFrameEventArgs e)
        {
            if (!_parser.IsAcknowledge(e.Data))
            {
                if (_isRetransmitting)
                {
                    if (ProcedureError != null)
                        ProcedureError(this, new ProcedureErrorEventArgs(ProcedureErrorEventArgs.ProcedureErrorType.MeasurementCouldNotBeProperlyFinsihed));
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
                if (Completed != null)
                    Completed(this, new ResultEventArgs(_measurementType));
            }

            _serialPort.DataFrameReceived -= new EventHandler<PATSerialPortFrameEventArgs>(OnSerialPortDataFrameReceived);
        }
    }
}
