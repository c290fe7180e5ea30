/*
 * Drives a meter through a continuous measurement over a serial port as a timer-paced state
 * machine. Each step schedules a short delay timer whose elapsed handler sends the frame for the
 * current _procedureStage, and the meter's reply arrives in OnSerialPortDataFrameReceived, which
 * inspects it, picks the next stage and schedules the next delay. Prepare builds the prepare
 * frame, subscribes to the port and starts this loop; Start and Abort only set flags the loop
 * reads. While the meter reports new data, results are read repeatedly, timestamped by a periodic
 * status update and delivered through Completed, while errors go out through ProcedureError. After
 * each run the loop returns to status polling until Dispose.
 */
using System;
using System.Collections.Generic;
using PATDataLink.CommunicationHandlers.EventArgsHandlers;
using PATDataLink.CommunicationHandlers.ProcedureSettings;
using PATDataLink.MessageFrames;
using PATDataLink.MessageFrames.SendFrames;
using PATDataLink.MessageFrames.ReceivedFrames;

namespace PATDataLink.CommunicationHandlers.Procedures
{
    /// <summary>
    /// Continuous measurement procedure.
    /// </summary>
    internal class ContinuousProcedure : Procedure
    {
        #region Public Members

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="serialPort">Serial port object.</param>
        /// <param name="settings">Measurement settings.</param>
        public ContinuousProcedure(ISerialPort serialPort, MeasurementSettings settings)
            : base(serialPort, settings.MeasurementType)
        {
            // Kept for the reflective Time lookups and the start-up status check; Prepare replaces
            // it with the settings it is given.
            _settings = settings;
        }

        /// <summary>
        /// Procedure compeleted event.
        /// </summary>
        override public event EventHandler<ResultEventArgs> Completed;

        /// <summary>
        /// Status update event.
        /// </summary>
        override public event EventHandler<ResultEventArgs> StatusUpdate;

        /// <summary>
        /// Procedure error event.
        /// </summary>
        override public event EventHandler<ProcedureErrorEventArgs> ProcedureError;

        #endregion

        #region Methods

        // Public Methods 

        /// <summary>
        /// Release procedure resorces and unsubscribe events.
        /// </summary>
        override public void Dispose()
        {
            // Disposal is cooperative: the stage machine is not stopped directly but told to stop
            // through _isDisposing and a final delay timer.
            base.Dispose();

            _isDisposing = true;

            // A zero delay (0 / 4 = 0) schedules one more stage callback. Because _isDisposing is
            // now true, that callback only sets _disposedManualResetEvent instead of sending a
            // frame, which tells this method the loop has stopped.
            if (_procedureStageDelay != null)
            {
                TriggerProcedureStage(0);
            }

            // Each timer is detached from its handler before Reset so a tick already in progress
            // cannot restart status updates or flip the elapsed flag after disposal.
            if (_periodicStatusUpdate != null)
            {
                _periodicStatusUpdate.TimerTick -= OnPeriodicStatusUpdateTimerTick;
                _periodicStatusUpdate.Reset();
            }

            if (_measurementTimer != null)
            {
                _measurementTimer.TimerElapsed -= OnMeasurementTimerTimerElapsed;
                _measurementTimer.Reset();
            }

            if (_measurementTimeoutTimer != null)
            {
                // The timeout timer shares OnMeasurementTimerTimerElapsed with the measurement
                // timer, so this removes the same handler that Prepare attached.
                _measurementTimeoutTimer.TimerElapsed -= OnMeasurementTimerTimerElapsed;
                _measurementTimeoutTimer.Reset();
            }

            // Waits at most one second for the stage callback scheduled above. If it never fires,
            // disposal continues anyway, and the event is reset so a later Dispose waits again.
            _disposedManualResetEvent.WaitOne(1000, false);
            _disposedManualResetEvent.Reset();

            // The port subscription is removed last, so a reply that arrives while the loop winds
            // down is still handled by the current stage.
            _serialPort.DataFrameReceived -= new EventHandler<PATSerialPortFrameEventArgs>(OnSerialPortDataFrameReceived);
        }

        /// <summary>
        /// Prepare procedure.
        /// </summary>
        /// <param name="settings">Measurement settings.</param>
        override public void Prepare(MeasurementSettings settings)
        {
            try
            {
                // The new settings are stored even when a procedure is already running, so the
                // next forced prepare and the reflective Time reads use them.
                _settings = settings;
                SendDataFrameBuilder prepareMeasurementFrameBuilder = new SendDataFrameBuilder();

                _prepareMeasurementFrameHandler = new SendFrameHandler(FrameType.PrepareMeasurement);
                // Calls a public instance method of the builder whose name is "Prepare", the
                // measurement type's name and "MeasurementFrame". If no such method exists,
                // GetMethod returns null and Invoke throws, which lands in the catch block below.
                _prepareMeasurementFrameHandler.DataFrame = (ISendDataFrame)prepareMeasurementFrameBuilder.GetType().GetMethod(String.Concat("Prepare", settings.MeasurementType, "MeasurementFrame"), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Invoke(prepareMeasurementFrameBuilder, new object[] { settings });

                // Re-enables the one-time ready or error notification that
                // CheckingStatusPeriodically raises after a prepare.
                _wasMeasurementReadyNotificationSend = false;               

                // If the loop is already running, only the force flag is set. The
                // CheckingStatusPeriodically stage then sends the new prepare frame on its next
                // turn, so timers and the port subscription are not created twice.
                if (_isProcedureInProgress)
                {
                    _forcePrepareMeasurementCommand = true;
                    return;
                }

                _forcePrepareMeasurementCommand = true;
                _isProcedureInProgress = true;
                // Everything below runs once per procedure: a fresh result list, the port
                // subscription, the status counter and new timers.
                _lastMeasurementResult = new List<Result>();
                _serialPort.DataFrameReceived += new EventHandler<PATSerialPortFrameEventArgs>(OnSerialPortDataFrameReceived);
                _statusCheckCounter = 0;

                // Raises StatusUpdate with the elapsed time every
                // _procedureStatusUpdateTimerPeriod once counting begins. The offset makes its
                // clock agree with the measurement timer, which also adds _measurementTimeOffset.
                _periodicStatusUpdate = new TimerHandler(_procedureStatusUpdateTimerDelay, _procedureStatusUpdateTimerPeriod);
                _periodicStatusUpdate.TimerTick += new EventHandler<TimerHandlerEventArgs>(OnPeriodicStatusUpdateTimerTick);
                _periodicStatusUpdate.CurrentTimeOffset = _measurementTimeOffset;

                // Started when the meter acknowledges the start command and reset when the first
                // data becomes available. If no data arrives within its delay, it sets the elapsed
                // flag and the loop moves to stopping.
                _measurementTimeoutTimer = new TimerHandler(20000, -1); // Wait 20s for available measurement data
                _measurementTimeoutTimer.TimerElapsed += new EventHandler(OnMeasurementTimerTimerElapsed);

                // Starts the stage machine after 300 / 4 = 75 ms, beginning from the stage the
                // object currently holds.
                TriggerProcedureStage(300);
            }
            catch (Exception)
            {
                // Dispose sets _isDisposing and waits for the stage callback. The flags are
                // cleared afterwards so a later Prepare can start a new loop.
                Dispose();
                _isDisposing = false;
                _isProcedureInProgress = false;
                SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.MeasurementParametersCouldNotBeSet);
            }
        }

        /// <summary>
        /// Start procedure.
        /// </summary>
        override public void Start()
        {
            _isAborting = false;
            // Set to true so the CheckingStatusPeriodically stage does not raise its one-time
            // ready notification once a start has been requested.
            _wasMeasurementReadyNotificationSend = true;
            _isMeasurementTimerElapsed = false;
            _isTimerStarted = false;

            // A start request is only armed when no measurement is running. Otherwise Start just
            // resets the flags above.
            if (!_isProcedureStarted)
            {
                // An error stored by TriggerErrorStatusUpdate blocks the start and is reported
                // again instead. Only a later NoErrors status reply can clear it.
                if (_statusError != ProcedureErrorEventArgs.ProcedureErrorType.NoErrors)
                {
                    ProcedureErrorEventArgs args = new ProcedureErrorEventArgs(_statusError);
                    TriggerErrorStatusUpdate(args);
                    return;
                }

                if (_lastMeasurementResult != null)
                {
                    _lastMeasurementResult.Clear();      
                }

                // The running CheckingStatusPeriodically stage acts on this flag once the meter
                // reports FUNC_READY and no prepare is pending.
                _triggerMeasurementStart = true;
            }
        }

        /// <summary>
        /// Abort procedure.
        /// </summary>
        override public void Abort()
        {
            // For a running measurement, the counters are stopped and the elapsed flag is set. The
            // data loop then takes its elapsed branch and sends the stop command.
            if (_isProcedureStarted && !_isAborting)
            {
                _isAborting = true;

                if (_periodicStatusUpdate != null)
                {
                    _periodicStatusUpdate.Reset();
                }
                if (_measurementTimer != null)
                {
                    _measurementTimer.Reset();
                }

                _isMeasurementTimerElapsed = true;
            }

            // Set even when nothing is running. In that case, a start armed before the meter
            // became ready is cancelled with a ProcedureAborted error in the status stage. Start
            // clears the flag again.
            _isAborting = true;
        }

        /// <summary>
        /// Trigger Error Status for none UI threads.
        /// </summary>
        /// <param name="args">Error event arguments.</param>
        override protected void TriggerErrorStatusUpdate(ProcedureErrorEventArgs args)
        {
            // Only real errors are stored and disarm a pending start. A NoErrors argument still
            // raises ProcedureError, which the status stage uses as its one-time ready
            // notification.
            if (args.ErrorType != ProcedureErrorEventArgs.ProcedureErrorType.NoErrors)
            {
                _statusError = args.ErrorType;
                _triggerMeasurementStart = false;
            }

            if (ProcedureError != null)
            {
                ProcedureError(this, args);
            }
        }

        // Private Methods 

        private void OnMeasurementTimerTimerElapsed(object sender, EventArgs e)
        {
            // Shared by the measurement timer and the timeout timer. Either one ending the wait
            // has the same effect: the next data-loop stage goes to the stop sequence.
            _isTimerStarted = false;
            _isMeasurementTimerElapsed = true;
        }

        private void OnPeriodicStatusUpdateTimerTick(object sender, TimerHandlerEventArgs e)
        {
            // Once the measurement has elapsed, updates stop being raised, so ticks still queued
            // do not report after the stop has begun.
            if (_isMeasurementTimerElapsed) //Prevent accumulate events
            {
                return;
            }

            ResultEventArgs args = new ResultEventArgs(_measurementType);
            // args shares the result list itself, so the Time entry is updated or appended in the
            // stored results as well, and later Completed results carry it.
            args.Parameters = _lastMeasurementResult;
            bool elementFound = false;

            // Only the first Time entry is overwritten. Each new read replaces
            // _lastMeasurementResult, so a Time entry is appended again on the next tick if the
            // parser did not supply one.
            foreach (Result element in _lastMeasurementResult)
            {
                if (element.Id == Parameter.Time)
                {
                    elementFound = true;
                    element.Value = _periodicStatusUpdate.CurrentTime;
                    break;
                }
            }

            if (!elementFound)
            {
                args.Parameters.Add(new Result(Parameter.Time, ResultType.Time, UnitType.s, _periodicStatusUpdate.CurrentTime));
            }

            if (StatusUpdate != null)
            {
                StatusUpdate(this, args);
            }
        }

        private void TriggerProcedureStage(int delayInMiliseconds)
        {
            // Only one stage delay is pending at a time. A newer request resets the previous
            // timer, and its handler was already detached when it fired or is replaced here.
            if (_procedureStageDelay != null)
            {
                _procedureStageDelay.Reset();
            }

            // Delays are divided by 4 with integer division, so a request of 400 waits 100 ms, 500
            // waits 125 ms, 300 waits 75 ms and 0 fires immediately.
            _procedureStageDelay = new TimerHandler(delayInMiliseconds / 4, -1);
            _procedureStageDelay.TimerElapsed += new EventHandler(OnProcedureStageDelayTimerElapsed);
            _procedureStageDelay.Start();
        }

        private void OnProcedureStageDelayTimerElapsed(object sender, EventArgs e)
        {
            // Detaches from the timer that just fired, so this handler runs once per scheduled
            // delay.
            _procedureStageDelay.TimerElapsed -= OnProcedureStageDelayTimerElapsed;

            // A pending Dispose turns this callback into the stop signal. No frame is sent, and
            // the loop ends because nothing schedules another stage.
            if (_isDisposing)
            {
                _disposedManualResetEvent.Set();
                _isDisposing = false;
                return;
            }

            // Stages ending in Initiated wait for a reply from the meter. The other stages are
            // reached through the reply handler or by the goto jumps below, which run the target
            // case at once without a new delay.
            switch (_procedureStage)
            {
                // This is the start-up status query. Its reply decides whether a meter error, a
                // monitor-mode state or a clean state is reported before periodic polling begins.
                case ProcedureStage.Unknown:
                    _procedureStage = ProcedureStage.BeginProcedureStatusCheckInitiated;
                    _serialPort.SendMessageFrame(_statusFrameHandler);
                    break;
                // StatusCheckFinished is also used to resend the prepare frame, after a first
                // rejected prepare or after a start that failed twice.
                case ProcedureStage.BeginProcedureStatusCheckFinished:
                case ProcedureStage.StatusCheckFinished:
                    _procedureStage = ProcedureStage.PreparingMeasurementInitiated;
                    _serialPort.SendMessageFrame(_prepareMeasurementFrameHandler);
                    break;
                // This is the idle polling stage between measurements. A pending prepare takes
                // priority over the next status query.
                case ProcedureStage.CheckingStatusPeriodically:
                    if (_forcePrepareMeasurementCommand)
                    {
                        _procedureStage = ProcedureStage.PreparingMeasurementInitiated;

                        // Reads the settings' Time property through reflection, so the settings
                        // object must expose a public Time property holding a boxed int. Otherwise
                        // this line throws.
                        _measurementTime = (int)_settings.GetType().GetProperty("Time").GetValue(_settings, null);
                        if (_measurementTimer != null)
                        {
                            _measurementTimer.Reset();
                            _measurementTimer.TimerElapsed -= OnMeasurementTimerTimerElapsed;
                        }
                        // A Time of -1 builds a measurement timer with no elapsed handler, so the
                        // run is not ended by time. It ends through Abort, the timeout timer, an
                        // interruption or a meter error.
                        if (_measurementTime == -1)
                        {
                            _measurementTimer = new TimerHandler(-1, -1);
                        }
                        else
                        {
                            // Seconds are converted to milliseconds plus the offset. For example,
                            // a Time of 10 with an offset of 0 gives a 10000 ms timer.
                            _measurementTimer = new TimerHandler(_measurementTime * 1000 + _measurementTimeOffset, -1);
                            _measurementTimer.TimerElapsed += new EventHandler(OnMeasurementTimerTimerElapsed);
                        }
                        _serialPort.SendMessageFrame(_prepareMeasurementFrameHandler);

                    }
                    else
                    {
                        _serialPort.SendMessageFrame(_statusFrameHandler);
                    }
                    break;
                // Sends the start command, either after a ready status with an armed start or as
                // the single retry after a rejected start.
                case ProcedureStage.PreparingMeasurementFinished:
                    _triggerMeasurementStart = false;
                    _procedureStage = ProcedureStage.StartingMeasurementInitiated;
                    _serialPort.SendMessageFrame(_startMeasurementFrameHandler);
                    break;
                // Reached after the start is acknowledged. The counter is reset so the polling
                // limit below counts only this run's data checks.
                case ProcedureStage.StartingMeasurementFinished:
                    _triggerMeasurementStart = false;
                    _isMeasurementTimerElapsed = false;
                    _statusCheckCounter = 0;
                    if (_isAborting) //Abort signal received. Trigger finish procedure.
                    {
                        goto case ProcedureStage.CheckingDataAvailabilityFinished;
                    }
                    else
                    {                    
                        _procedureStage = ProcedureStage.CheckingDataAvailabilityInitiated;
                        // The timeout countdown begins here, so data must become available within
                        // its delay or the measurement is stopped.
                        _measurementTimeoutTimer.Start();
                        _serialPort.SendMessageFrame(_statusFrameHandler);
                    }
                    break;
                // The reply handler schedules this stage unchanged when the meter is running but
                // has no new data, so each call counts one empty poll.
                case ProcedureStage.CheckingDataAvailabilityInitiated:
                    if (_isAborting) //Abort signal received. Trigger finish procedure.
                    {
                        _statusCheckCounter++;
                        goto case ProcedureStage.CheckingDataAvailabilityFinished;
                    }
                    else
                    {
                        _statusCheckCounter++;
                        // Gives up after the 51st consecutive empty poll, counted since the last
                        // start or data read. This only happens when no error is stored; otherwise
                        // polling continues until the timers end it.
                        if (_statusCheckCounter > 50 && _statusError == ProcedureErrorEventArgs.ProcedureErrorType.NoErrors)
                        {
                            SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoResultsAvailable);
                            goto case ProcedureStage.CheckingDataAvailabilityFinished;
                        }
                        else
                        {
                            _serialPort.SendMessageFrame(_statusFrameHandler);
                        }
                    }
                    break;
                // The counter is reset because data did arrive. An elapsed measurement ends the
                // run before another read is requested.
                case ProcedureStage.RequestDataReceiving:
                    _statusCheckCounter = 0;

                    if (_isMeasurementTimerElapsed)
                    {
                        goto case ProcedureStage.CheckingDataAvailabilityFinished;
                    }

                    // The timers are usually started already by the reply handler when data first
                    // became available. This guard stops them from being restarted on later reads.
                    if (!_isTimerStarted)
                    {
                        _isTimerStarted = true;
                        _measurementTimeoutTimer.Reset();
                        _measurementTimer.Reset();
                        _periodicStatusUpdate.Reset();
                        _measurementTimer.Start();
                        // Counts the periodic status clock upward from zero. The -1 is passed as
                        // the reply handler does.
                        _periodicStatusUpdate.CountUp(-1);
                    }

                    _procedureStage = ProcedureStage.ReceivingDataInitiated;
                    _serialPort.SendMessageFrame(_readMeasurementFrameHandler);
                    break;
                // After a read, the loop alternates back to a status poll until the measurement
                // timer or timeout sets the elapsed flag.
                case ProcedureStage.ReceivingDataFinished:
                    if (_isMeasurementTimerElapsed)
                    {
                        goto case ProcedureStage.CheckingDataAvailabilityFinished;
                    }
                    _procedureStage = ProcedureStage.CheckingDataAvailabilityInitiated;
                    _serialPort.SendMessageFrame(_statusFrameHandler);
                    break;
                // This is the single entry to the stop sequence. Status updates stop, the stop
                // command is sent, and the counter is reused to limit the polls that confirm the
                // stop.
                case ProcedureStage.CheckingDataAvailabilityFinished:
                    _periodicStatusUpdate.Reset();
                    _procedureStage = ProcedureStage.EndingMeasurementInitiated;
                    _serialPort.SendMessageFrame(_stopMeasurementFrameHandler);
                    _statusCheckCounter = 0;
                    break;
                // Allows up to 20 status polls. On the 21st call the procedure is finished whether
                // or not the meter has confirmed the stop.
                case ProcedureStage.CheckingProcedureStopedStatusPeriodically:
                    _statusCheckCounter++;
                    if (_statusCheckCounter <= 20)
                    {
                        _serialPort.SendMessageFrame(_statusFrameHandler);
                    }
                    else
                    {
                        goto case ProcedureStage.LeavingMeasurementModeFinished;
                    }
                    break;
                // Finishes a run. The measurement timer is rebuilt from the current Time, so the
                // next start has a fresh timer, and the started flags are cleared.
                case ProcedureStage.LeavingMeasurementModeFinished:
                    ResultEventArgs args = new ResultEventArgs(_measurementType);
                    args.Parameters = _lastMeasurementResult;

                    _isTimerStarted = false;
                    _measurementTime = (int)_settings.GetType().GetProperty("Time").GetValue(_settings, null);
                    if (_measurementTimer != null)
                    {
                        _measurementTimer.Reset();
                        _measurementTimer.TimerElapsed -= OnMeasurementTimerTimerElapsed;
                    }
                    if (_measurementTime == -1)
                    {
                        _measurementTimer = new TimerHandler(-1, -1);
                    }
                    else
                    {
                        _measurementTimer = new TimerHandler(_measurementTime * 1000 + _measurementTimeOffset, -1);
                        _measurementTimer.TimerElapsed += new EventHandler(OnMeasurementTimerTimerElapsed);
                    }

                    _isProcedureStarted = false;
                    _isFunctionStatusStarted = false;

                    // Idle polling is scheduled before the events are raised, so the loop keeps
                    // running after completion or abort until Dispose.
                    _procedureStage = ProcedureStage.CheckingStatusPeriodically;
                    TriggerProcedureStage(500);

                    // An aborted run reports ProcedureAborted instead of Completed, and the abort
                    // flag is cleared for the next start.
                    if (_isAborting)
                    {
                        _isAborting = false;
                        if (ProcedureError != null)
                        {
                            ProcedureError(this, new ProcedureErrorEventArgs(ProcedureErrorEventArgs.ProcedureErrorType.ProcedureAborted));
                        }
                    }
                    else
                    {
                        if (Completed != null)
                        {                            
                            // Passes the same list that holds the last read results and the Time
                            // entry kept by the periodic update.
                            Completed(this, args);
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Serial port receive data event handler.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Serial port frame event arguments.</param>
        override protected void OnSerialPortDataFrameReceived(object sender, PATSerialPortFrameEventArgs e)
        {
            // Each reply is interpreted by the stage that sent the request. Every branch sets or
            // keeps a stage and schedules the next callback, so the loop continues whether the
            // reply was accepted or rejected.
            switch (_procedureStage)
            {
                case ProcedureStage.BeginProcedureStatusCheckInitiated:
                    // Any reply not recognized as a negative acknowledge is parsed as a status
                    // reply. Its error number, measurement type and process status come from the
                    // parsed results.
                    if (!_parser.IsNotAcknowledge(e.Data))
                    {
                        _isRetransmitting = false;

                        List<Result> parameters = _parser.Parse(StaticResultEventArgs.StaticResultType.Status, e);
                        int statusErrorNumber = (int)GetResult(parameters, Parameter.Status_ErrorNumber).Value;
                        int meterStatusMeasurementType = (int)GetResult(parameters, Parameter.Status_MeasurementType).Value;
                        int statusProcessStatus = (int)GetResult(parameters, Parameter.Status_ProcessStatus).Value;

                        // A meter error is only reported when the meter is set to this procedure's
                        // measurement type. Errors from other measurement types fall through to
                        // the checks below.
                        if (statusErrorNumber != (int)CommunicationHandler.MeterInternalErrorType.NoErrors && meterStatusMeasurementType == (int)_settings.MeasurementType)
                        {
                            SetInternalMeterError((CommunicationHandler.MeterInternalErrorType)statusErrorNumber);
                            _procedureStage = ProcedureStage.CheckingStatusPeriodically;
                        }
                        else if (meterStatusMeasurementType == (int)CommunicationHandler.MeasurementType.MonitorMode && statusProcessStatus < (int)CommunicationHandler.MeterMonitorStatus.START_TEST_VALID_LNSWAP)
                        {
                            SetMeterMonitorStatusError((CommunicationHandler.MeterMonitorStatus)statusProcessStatus);
                            _procedureStage = ProcedureStage.Unknown;
                        }
                        else
                        {
                            SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
                            _procedureStage = ProcedureStage.CheckingStatusPeriodically;
                        }

                        TriggerProcedureStage(300);
                    }
                    else
                    {
                        // A rejected status query is retried once without reporting anything. A
                        // second consecutive rejection reports an error, but the query is still
                        // repeated through Unknown.
                        if (_isRetransmitting)
                        {
                            _isRetransmitting = false;

                            SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.MeasurementParametersCouldNotBeSet);                            
                            _procedureStage = ProcedureStage.Unknown;
                            TriggerProcedureStage(500);
                        }
                        else
                        {
                            _isRetransmitting = true;

                            SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
                            _procedureStage = ProcedureStage.Unknown;
                            TriggerProcedureStage(500);
                        }
                    }
                    break;
                case ProcedureStage.PreparingMeasurementInitiated:
                    // An acknowledged prepare clears the force flag, which lets an armed start
                    // proceed on the next ready status.
                    if (_parser.IsAcknowledge(e.Data))
                    {
                        _isRetransmitting = false;
                        _forcePrepareMeasurementCommand = false;
                        _procedureStage = ProcedureStage.CheckingStatusPeriodically;
                        TriggerProcedureStage(200);
                    }
                    else
                    {
                        // The first rejection resends the prepare through StatusCheckFinished. A
                        // second one reports the error, drops the pending prepare and restarts
                        // from the start-up query.
                        if (_isRetransmitting)
                        {
                            _isRetransmitting = false;

                            SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.MeasurementParametersCouldNotBeSet);                            
                            _forcePrepareMeasurementCommand = false;
                            _procedureStage = ProcedureStage.Unknown;
                            TriggerProcedureStage(500);
                        }
                        else
                        {
                            _isRetransmitting = true;
                            _procedureStage = ProcedureStage.StatusCheckFinished;
                            TriggerProcedureStage(400);
                        }
                    }
                    break;
                case ProcedureStage.CheckingStatusPeriodically:
                    if (!_parser.IsNotAcknowledge(e.Data))
                    {
                        List<Result> parameters = _parser.Parse(StaticResultEventArgs.StaticResultType.Status, e);
                        int statusErrorNumber = (int)GetResult(parameters, Parameter.Status_ErrorNumber).Value;
                        int statusProcessStatus = (int)GetResult(parameters, Parameter.Status_ProcessStatus).Value;

                        // The first error after a Prepare goes through TriggerErrorStatusUpdate,
                        // which stores it and blocks Start. Later errors only go through
                        // SetInternalMeterError. Polling stays in this stage in both cases.
                        if (statusErrorNumber != (int)CommunicationHandler.MeterInternalErrorType.NoErrors)
                        {
                            if (!_wasMeasurementReadyNotificationSend)
                            {
                                _wasMeasurementReadyNotificationSend = true;
                                TriggerErrorStatusUpdate(new ProcedureErrorEventArgs((CommunicationHandler.MeterInternalErrorType)statusErrorNumber));
                            }
                            else
                            {
                                SetInternalMeterError((CommunicationHandler.MeterInternalErrorType)statusErrorNumber);
                            }

                            TriggerProcedureStage(400);
                        }
                        else if (statusProcessStatus == (int)MeterProcessStatus.FUNC_READY && _triggerMeasurementStart && !_forcePrepareMeasurementCommand)
                        {
                            _triggerMeasurementStart = false;

                            // An abort that arrives before the start command is sent cancels the
                            // start with ProcedureAborted, and the stage stays at idle polling.
                            if (_isAborting) //Abort signal received. Trigger finish procedure.
                            {
                                SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.ProcedureAborted);
                                TriggerProcedureStage(400);
                            }
                            else
                            {
                                _procedureStage = ProcedureStage.PreparingMeasurementFinished;

                                SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
                                TriggerProcedureStage(400);
                            }
                        }
                        else if (statusProcessStatus == (int)MeterProcessStatus.FUNC_READY && !_wasMeasurementReadyNotificationSend)
                        {
                            _wasMeasurementReadyNotificationSend = true;                           
                            TriggerErrorStatusUpdate(new ProcedureErrorEventArgs(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors));
                            TriggerProcedureStage(400);
                        }
                        else
                        {
                            // Any other status clears the reported error and keeps polling at 100
                            // ms intervals.
                            SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
                            TriggerProcedureStage(400);
                        }
                    }
                    else
                    {
                        TriggerProcedureStage(400);
                    }
                    break;
                case ProcedureStage.StartingMeasurementInitiated:
                    // An acknowledged start marks the measurement running, which the
                    // data-availability checks use to detect an interruption.
                    if (_parser.IsAcknowledge(e.Data))
                    {
                        _isRetransmitting = false;

                        _isProcedureStarted = true;
                        _isFunctionStatusStarted = false;
                        _procedureStage = ProcedureStage.StartingMeasurementFinished;
                        TriggerProcedureStage(400);
                    }
                    else
                    {
                        // The first rejection retries the start. The second reports
                        // MeasurementCouldNotBeStarted and resends the prepare through
                        // StatusCheckFinished.
                        if (_isRetransmitting)
                        {
                            _isRetransmitting = false;

                            SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.MeasurementCouldNotBeStarted);
                            _procedureStage = ProcedureStage.StatusCheckFinished;
                        }
                        else
                        {
                            _isRetransmitting = true;

                            _procedureStage = ProcedureStage.PreparingMeasurementFinished;
                            SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
                        }

                        TriggerProcedureStage(400);
                    }
                    break;
                case ProcedureStage.CheckingDataAvailabilityInitiated:
                    // An elapsed measurement ends data polling whatever the reply contains.
                    if (_isMeasurementTimerElapsed)
                    {
                        _isFunctionStatusStarted = false;
                        _procedureStage = ProcedureStage.CheckingDataAvailabilityFinished;
                        TriggerProcedureStage(200);
                    }
                    else if (!_parser.IsNotAcknowledge(e.Data))
                    {
                        List<Result> parameters = _parser.Parse(StaticResultEventArgs.StaticResultType.Status, e);
                        int statusErrorNumber = (int)GetResult(parameters, Parameter.Status_ErrorNumber).Value;
                        int statusProcessStatus = (int)GetResult(parameters, Parameter.Status_ProcessStatus).Value;
                        // A meter error during the measurement stops the counters and returns to
                        // idle polling. No stop frame is sent on this path and Completed is not
                        // raised.
                        if (statusErrorNumber != (int)CommunicationHandler.MeterInternalErrorType.NoErrors)
                        {
                            _isProcedureStarted = false;
                            _isFunctionStatusStarted = false;

                            if (_periodicStatusUpdate != null)
                            {
                                _periodicStatusUpdate.Reset();
                            }
                            if (_measurementTimer != null)
                            {
                                _measurementTimer.Reset();
                            }

                            SetInternalMeterError((CommunicationHandler.MeterInternalErrorType)statusErrorNumber);
                            _procedureStage = ProcedureStage.CheckingStatusPeriodically;
                            TriggerProcedureStage(500);
                        }
                        else if (_isProcedureStarted && statusProcessStatus != (int)MeterProcessStatus.FUNC_STARTED && statusProcessStatus != (int)MeterProcessStatus.FUNC_STARTING)
                        {
                            _isFunctionStatusStarted = false;

                            if (_periodicStatusUpdate != null)
                            {
                                _periodicStatusUpdate.Reset();
                            }
                            if (_measurementTimer != null)
                            {
                                _measurementTimer.Reset();
                            }

                            _procedureStage = ProcedureStage.CheckingStatusPeriodically;
                            SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.ProcedureInterrupted);
                            _isProcedureStarted = false;
                            TriggerProcedureStage(400);
                        }
                        else if (statusProcessStatus == (int)MeterProcessStatus.FUNC_STARTED)
                        {
                            _isFunctionStatusStarted = true;

                            // When new data is available, a read is requested. The first
                            // availability also cancels the timeout and starts the measurement
                            // timer and status clock, so measurement time counts from the first
                            // data.
                            if ((bool)GetResult(parameters, Parameter.Status_IsNewMeasurementAvailable).Value)
                            {
                                _procedureStage = ProcedureStage.RequestDataReceiving;

                                if (!_isTimerStarted)
                                {
                                    _isTimerStarted = true;
                                    _measurementTimeoutTimer.Reset();
                                    _measurementTimer.Reset();
                                    _periodicStatusUpdate.Reset();
                                    _measurementTimer.Start();
                                    _periodicStatusUpdate.CountUp(-1);
                                }
                                SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
                                TriggerProcedureStage(500);
                            }
                            else
                            {                                
                                SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
                                TriggerProcedureStage(500);
                            }
                        }
                        else
                        {                                                      
                            SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
                            TriggerProcedureStage(500);
                        }
                    }
                    else
                    {
                        TriggerProcedureStage(500);
                    }
                    break;
                case ProcedureStage.ReceivingDataInitiated:
                    if (_isMeasurementTimerElapsed)
                    {
                        _procedureStage = ProcedureStage.CheckingDataAvailabilityFinished;
                        TriggerProcedureStage(200);
                    }
                    else if (!_parser.IsNotAcknowledge(e.Data))
                    {
                        // Each read replaces the whole result list instead of merging into it.
                        _lastMeasurementResult = _parser.Parse(_settings.MeasurementType, e);
                        _procedureStage = ProcedureStage.ReceivingDataFinished;
                        TriggerProcedureStage(400);
                    }
                    else
                    {
                        // A rejected read falls back to a status poll instead of being retried
                        // directly.
                        _procedureStage = ProcedureStage.CheckingDataAvailabilityInitiated;
                        TriggerProcedureStage(400);
                    }
                    break;
                // An acknowledged stop moves to confirming the stop. The first rejection resends
                // the stop; a second one reports the error and finishes the run without
                // confirmation.
                case ProcedureStage.EndingMeasurementInitiated:
                    if (_parser.IsAcknowledge(e.Data))
                    {
                        _isRetransmitting = false;
                        _procedureStage = ProcedureStage.CheckingProcedureStopedStatusPeriodically;
                        TriggerProcedureStage(200);
                    }
                    else
                    {
                        if (_isRetransmitting)
                        {
                            _isRetransmitting = false;

                            SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.MeasurementCouldNotBeProperlyFinsihed);
                            _procedureStage = ProcedureStage.LeavingMeasurementModeFinished;
                        }
                        else
                        {
                            _isRetransmitting = true;
                            _procedureStage = ProcedureStage.CheckingDataAvailabilityFinished;
                        }
                        TriggerProcedureStage(400);
                    }
                    break;
                case ProcedureStage.CheckingProcedureStopedStatusPeriodically:
                    if (!_parser.IsNotAcknowledge(e.Data))
                    {
                        List<Result> parameters = _parser.Parse(StaticResultEventArgs.StaticResultType.Status, e);
                        int statusErrorNumber = (int)GetResult(parameters, Parameter.Status_ErrorNumber).Value;
                        int statusProcessStatus = (int)GetResult(parameters, Parameter.Status_ProcessStatus).Value;
                        int statusMeasurementType = (int)GetResult(parameters, Parameter.Status_MeasurementType).Value;
                        // An error here is reported, but polling continues, so the 20-poll limit
                        // still bounds this stage.
                        if (statusErrorNumber != (int)CommunicationHandler.MeterInternalErrorType.NoErrors)
                        {
                            SetInternalMeterError((CommunicationHandler.MeterInternalErrorType)statusErrorNumber);
                            TriggerProcedureStage(200);
                        }
                        else if (statusMeasurementType == (int)CommunicationHandler.MeasurementType.MonitorMode)
                        {
                            _procedureStage = ProcedureStage.LeavingMeasurementModeFinished;

                            SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
                            TriggerProcedureStage(0);
                        }
                        else if (statusProcessStatus != (int)MeterProcessStatus.FUNC_STARTED && statusProcessStatus != (int)MeterProcessStatus.FUNC_READY)
                        {
                            _procedureStage = ProcedureStage.LeavingMeasurementModeFinished;

                            SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);                            
                            TriggerProcedureStage(0);
                        }
                        else
                        {
                            SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);                            
                            TriggerProcedureStage(200);
                        }
                    }
                    else
                    {
                        TriggerProcedureStage(200);
                    }
                    break;
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Settings.
        /// </summary>
        protected MeasurementSettings _settings;
        
        /// <summary>
        /// Measurement time.
        /// </summary>
        private int _measurementTime;

        /// <summary>
        /// Measurement result container.
        /// </summary>
        public List<Result> _lastMeasurementResult;

        // Timers
        /// <summary>
        /// Periodic status update timer handler object.
        /// </summary>
        private TimerHandler _periodicStatusUpdate;

        /// <summary>
        /// Measurement timer handler object.
        /// </summary>
        private TimerHandler _measurementTimer;

        /// <summary>
        /// Time elapsed flag.
        /// </summary>
        private Boolean _isMeasurementTimerElapsed;

        /// <summary>
        /// Measurement timeout timer handler object.
        /// </summary>
        private TimerHandler _measurementTimeoutTimer;

        /// <summary>
        /// Procedure stage delay timer handler object.
        /// </summary>
        private TimerHandler _procedureStageDelay;
        /// <summary>
        /// The period of the periodic status update, passed to TimerHandler together with the delay
        /// in the same units as the 20000 ms timeout.
        /// </summary>
        private int _procedureStatusUpdateTimerPeriod = 500;
        /// <summary>
        /// The current step of the state machine. It is read by the delay callback to choose the
        /// frame to send and by the reply handler to interpret the answer.
        /// </summary>
        private ProcedureStage _procedureStage;

        /// <summary>
        /// This offset is relevant for Pbs,Llcs, and Lce measurements. Limitation for Meter.
        /// </summary>
        protected int _measurementTimeOffset;

        /// <summary>
        /// Used to add aditional delay to satisfy Meters specific requirements.
        /// </summary>
        private int _procedureStatusUpdateTimerDelay;

        /// <summary>
        /// Force prepare measurement.
        /// </summary>
        private Boolean _forcePrepareMeasurementCommand;

        /// <summary>
        /// Preform start measurement procedure.
        /// </summary>
        private Boolean _triggerMeasurementStart;

        /// <summary>
        /// Measurement timeout timer chcek.
        /// </summary>
        private bool _isTimerStarted;

        /// <summary>
        /// Prepare measurement command retransmission.
        /// </summary>
        private bool _isRetransmitting;

        /// <summary>
        /// Procedure status counter.
        /// </summary>
        private int _statusCheckCounter;

        /// <summary>
        /// Meter internal notification indicator.
        /// </summary>
        private bool _wasMeasurementReadyNotificationSend;

        /// <summary>
        /// Indicates weather receving device has sent any Status information.
        /// </summary>
        private bool _isFunctionStatusStarted;
        #endregion

        
    }
}
