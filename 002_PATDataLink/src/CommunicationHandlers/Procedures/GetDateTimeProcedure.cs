/*
 * Asks the instrument for its date and time over the serial port and reports the parsed result.
 * Start subscribes to received frames and sends the request. The handler resends once on a
 * not-acknowledge reply and raises ProcedureError if the retry is rejected too. Otherwise it
 * parses the reply and raises Completed. The subscription is removed after either final outcome.
 */
using System;

using System.Windows.Forms;

using PATDataLink.MessageFrames;
using PATDataLink.MessageFrames.ReceivedFrames;
using PATDataLink.MessageFrames.SendFrames;
using PATDataLink.CommunicationHandlers.EventArgsHandlers;

namespace PATDataLink.CommunicationHandlers.Procedures
{
    internal class GetDateTimeProcedure : Procedure
    {
        // GetDateTime has not been targeted in the protocol procedures settings.

        /// <summary>
        /// Occurs when a procedure is completed
        /// </summary>
        public override event EventHandler<ResultEventArgs> Completed;

        public override event EventHandler<ProcedureErrorEventArgs> ProcedureError;

        protected SendFrameHandler _frameHandler;

        private bool _isRetransmitting;

        // Constructor
        internal GetDateTimeProcedure(ISerialPort serialPort)
            : base(serialPort, CommunicationHandler.MeasurementType.Unknown)
        {
            // The request frame is built once here and reused both by Start and by the single
            // retransmission.
            _frameHandler = new SendFrameHandler(FrameType.GetDateTime);
            SendDataFrameBuilder dataFrameBuilder = new SendDataFrameBuilder();
            _frameHandler.DataFrame = dataFrameBuilder.GetDateTimeFrame();
        }

        public override void Start()
        {
            // Resetting the flag lets each call to Start allow one fresh retry.
            _isRetransmitting = false;
            _serialPort.DataFrameReceived += new EventHandler<PATSerialPortFrameEventArgs>(OnSerialPortDataFrameReceived);
            _serialPort.SendMessageFrame(_frameHandler);
        }

        protected override void OnSerialPortDataFrameReceived(object sender, PATSerialPortFrameEventArgs e)
        {
            StaticResultEventArgs resultEventArgs = new StaticResultEventArgs(StaticResultEventArgs.StaticResultType.DateTime);

            if (_parser.IsNotAcknowledge(e.Data))
            {
                if (_isRetransmitting)
                {
                    if (ProcedureError != null)
                        ProcedureError(this, new ProcedureErrorEventArgs(ProcedureErrorEventArgs.ProcedureErrorType.ProcedureNotRecognized));
                }
                else
                {
                    // On the first rejection, resend the same frame and return without
                    // unsubscribing, so the reply to the retry also arrives here.
                    _isRetransmitting = true;
                    _serialPort.SendMessageFrame(_frameHandler);
                    return;
                }
            }
            else
            {
                resultEventArgs.Parameters = _parser.Parse(StaticResultEventArgs.StaticResultType.DateTime, e);

                if (Completed != null)
                    Completed(this, resultEventArgs);
            }

            // A newly created delegate still removes the earlier one, because delegates compare
            // equal by target and method.
            _serialPort.DataFrameReceived -= new EventHandler<PATSerialPortFrameEventArgs>(OnSerialPortDataFrameReceived);
        }
    }
}
