/*
 * Polls the meter in monitor mode in a loop. Start subscribes to received frames and arms a
 * zero-delay timer. Each time the timer elapses while _isProcedureInProgress is set, the
 * read-measurement frame is sent. Each reply that is not a not-acknowledge is parsed and raised as
 * StatusUpdate, and the next read is scheduled 500 ms later. Abort and Dispose go through
 * StopReading, which clears the flag and detaches the latest timer so the loop stops.
 */
using System;

using PATDataLink.CommunicationHandlers.EventArgsHandlers;

namespace PATDataLink.CommunicationHandlers.Procedures
{
    internal class MonitorReadingProcedure : Procedure
    {
        public override event EventHandler<ResultEventArgs> StatusUpdate;

        private TimerHandler _readingDelay;

        // Constructor
        internal MonitorReadingProcedure(ISerialPort serialPort)
            : base(serialPort, CommunicationHandler.MeasurementType.MonitorMode)
        {
        }

        public override void Start()
        {
            _isProcedureInProgress = true;
            _serialPort.DataFrameReceived += new EventHandler<PATSerialPortFrameEventArgs>(OnSerialPortDataFrameReceived);
            TriggerReading(0);
        }

        public override void Abort()
        {
            StopReading();
            base.Abort();
        }

        public override void Dispose()
        {
            StopReading();
            base.Dispose();
        }

        private void StopReading()
        {
            _isProcedureInProgress = false;
            if (_readingDelay != null)
            {
                _readingDelay.TimerElapsed -= OnReadingDelayTimerElapsed;
                _readingDelay.Reset();
            }
        }

        private void TriggerReading(int delayInMiliseconds)
        {
            // A new timer is made for every read and only the latest is kept in _readingDelay;
            // that is the one StopReading detaches.
            _readingDelay = new TimerHandler(delayInMiliseconds, -1);
            _readingDelay.TimerElapsed += new EventHandler(OnReadingDelayTimerElapsed);
            _readingDelay.Start();
        }

        private void OnReadingDelayTimerElapsed(object sender, EventArgs e)
        {
            if (_isProcedureInProgress)
            {
                _serialPort.SendMessageFrame(_readMeasurementFrameHandler);
            }
        }

        protected override void OnSerialPortDataFrameReceived(object sender, PATSerialPortFrameEventArgs e)
        {
            if (!_parser.IsNotAcknowledge(e.Data))
            {
                ResultEventArgs args = new ResultEventArgs(_measurementType);
                args.Parameters = _parser.Parse(CommunicationHandler.MeasurementType.MonitorMode, e);

                if (StatusUpdate != null)
                {
                    StatusUpdate(this, args);
                }
            }

            // A not-acknowledge reply also schedules the next read, so polling goes on after a
            // rejected frame.
            if (_isProcedureInProgress)
            {
                TriggerReading(500);
            }
        }
    }
}
