/*
 * Changes the meter's mode with one request frame, built once in the constructor from the
 * requested MeterMode. Start subscribes to the port's frame event and sends the frame. An
 * acknowledging answer completes the procedure with a single MeterMode_NewMeterMode result. A
 * first non-acknowledging answer sends the same frame again, and a second one raises
 * MeterModeCouldNotBeChanged. In both final cases the handler unsubscribes itself.
 */
using System;

using PATDataLink.MessageFrames;
using PATDataLink.MessageFrames.SendFrames;
using PATDataLink.CommunicationHandlers.EventArgsHandlers;

namespace PATDataLink.CommunicationHandlers.Procedures
{
    internal class MeterModeProcedure : Procedure
    {
        /// <summary>
        /// Occurs when a procedure is completed
        /// </summary>
        public override event EventHandler<ResultEventArgs> Completed;

        public override event EventHandler<ProcedureErrorEventArgs> ProcedureError;

        private CommunicationHandler.MeterMode _meterMode;

        /// <summary>
        /// True once the single retry has been sent; Start clears it so each run gets one retry.
        /// </summary>
        private bool _isRetransmitting;

        // Constructor
        internal MeterModeProcedure(ISerialPort serialPort, CommunicationHandler.MeterMode meterMode)
            : base(serialPort, CommunicationHandler.MeasurementType.Unknown)
        {
            _meterMode = meterMode;
            _frameHandler = new SendFrameHandler(FrameType.MeterModeChange);
            SendDataFrameBuilder dataFrameBuilder = new SendDataFrameBuilder();
            _frameHandler.DataFrame = dataFrameBuilder.ChangeMeterModeFrame(meterMode);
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
                        ProcedureError(this, new ProcedureErrorEventArgs(ProcedureErrorEventArgs.ProcedureErrorType.MeterModeCouldNotBeChanged));
                }
                else
                {
                    _isRetransmitting = true;
                    _serialPort.SendMessageFrame(_frameHandler);
                    // Returns before unsubscribing so the answer to the retry still reaches this
                    // handler.
                    return;
                }
            }
            else
            {
                ResultEventArgs resultEventArgs = new ResultEventArgs(_measurementType);
                // Reports the mode that was requested, not a value read from the answer.
                resultEventArgs.Parameters.Add(new Result(Parameter.MeterMode_NewMeterMode, ResultType.MeterMode, UnitType.NoUnit, _meterMode));

                if (Completed != null)
                    Completed(this, resultEventArgs);
            }

            // A new delegate for the same method still removes the earlier subscription, because
            // delegates with the same target and method compare equal.
            _serialPort.DataFrameReceived -= new EventHandler<PATSerialPortFrameEventArgs>(OnSerialPortDataFrameReceived);
        }
    }
}
