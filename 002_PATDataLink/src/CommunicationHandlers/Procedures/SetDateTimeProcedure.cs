/*
 * One-shot procedure that sends a set-date-time frame built from the given DateTime and handles a
 * single reply. The frame is built in the constructor, so Start only subscribes to
 * DataFrameReceived and sends it. The first reply ends the procedure. A not-acknowledge reply
 * raises ProcedureError with ProcedureNotRecognized. Any other reply raises Completed with a
 * DateTime static result, and the handler then unsubscribes.
 */
using System;

using PATDataLink.CommunicationHandlers.ProcedureSettings;
using PATDataLink.CommunicationHandlers.EventArgsHandlers;

using PATDataLink.MessageFrames;
using PATDataLink.MessageFrames.SendFrames;

namespace PATDataLink.CommunicationHandlers.Procedures
{
    internal class SetDateTimeProcedure : Procedure
    {
        internal SetDateTimeProcedure(ISerialPort serialPort, DateTime dateTime)
            : base(serialPort, CommunicationHandler.MeasurementType.Unknown)
        {
            // The frame type and its data are fixed here, so calling Start again resends the same
            // date and time.
            _frameHandler = new SendFrameHandler(FrameType.SetDateTime);
            SendDataFrameBuilder dataFrameBuilder = new SendDataFrameBuilder();
            _frameHandler.DataFrame = dataFrameBuilder.SetDateTimeFrame(dateTime);
        }

        public override event EventHandler<ResultEventArgs> Completed;
        public override event EventHandler<ProcedureErrorEventArgs> ProcedureError;

        public override void Start()
        {
            _serialPort.DataFrameReceived += new EventHandler<PATSerialPortFrameEventArgs>(OnSerialPortDataFrameReceived);
            _serialPort.SendMessageFrame(_frameHandler);
        }

        protected override  void OnSerialPortDataFrameReceived(object sender, PATSerialPortFrameEventArgs e)
        {
            // Only the not-acknowledge flag is examined; any other reply counts as success,
            // whatever it contains.
            if (_parser.IsNotAcknowledge(e.Data))
            {
                if (ProcedureError != null)
                {
                    ProcedureError(this, new ProcedureErrorEventArgs( ProcedureErrorEventArgs.ProcedureErrorType.ProcedureNotRecognized));
                }
            }
            else
            {
                if (Completed != null)
                {
                    Completed(this, new StaticResultEventArgs(StaticResultEventArgs.StaticResultType.DateTime));
                }
            }
            // A new delegate built on the same instance and method compares equal, so this removes
            // the subscription added in Start; without this step, later frames would raise these
            // events again.
            _serialPort.DataFrameReceived -= new EventHandler<PATSerialPortFrameEventArgs>(OnSerialPortDataFrameReceived);
        }
    }
}
