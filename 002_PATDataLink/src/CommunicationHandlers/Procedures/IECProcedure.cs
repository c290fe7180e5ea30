/*
 * Runs a meter measurement as a state machine driven by a stage timer and by received serial
 * frames. Prepare builds the prepare frame, subscribes to incoming frames and arms the first timer
 * tick. Each tick sends the frame that belongs to the current stage, and each reply is checked for
 * acknowledge or parsed as status or result data; the reply handler then moves the stage on and
 * re-arms the timer. Both handlers share the stage, retransmit, start-trigger and abort flags.
 * Start only raises a flag, which the periodic status poll acts on once the meter reports
 * FUNC_READY.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PATDataLink.CommunicationHandlers.ProcedureSettings;
using PATDataLink.CommunicationHandlers.EventArgsHandlers;
using PATDataLink.MessageFrames.SendFrames;
using System.Reflection;
using System.Runtime.CompilerServices;
using PATDataLink.MessageFrames;

// Executes the IEC/RLN procedure.

namespace PATDataLink.CommunicationHandlers.Procedures
{
    /// <summary>
    /// Intermediate readings are reported through StatusUpdate. Completed, or a ProcedureAborted
    /// error, is raised from SendResult, after which periodic status polling resumes so the same
    /// instance can be started again.
    /// </summary>
    class IECProcedure : Procedure
    {
        /// <summary>
        /// Set from the constructor and replaced on every Prepare call; its MeasurementType chooses
        /// the prepare frame builder and the result parser.
        /// </summary>
        protected MeasurementSettings _settings;                /**< IEC/RLN procedure settings. */
        /// <summary>
        /// Shared retry flag for every stage that expects an acknowledge. The first NAK sets it and
        /// resends; a success clears it; a second NAK in a row clears it and reports an error.
        /// </summary>
        private bool _isRetransmitting;                         /**< Indicates if the measurement is responding to IEC command from meter. */
        /// <summary>
        /// Raised on every Prepare call and cleared only when the meter acknowledges the prepare
        /// frame. While it is raised, the periodic poll sends the prepare frame instead of a status
        /// frame, and a start is held back.
        /// </summary>
        private bool _forcePrepareMeasurementCommand;           /**< Indicates a need for PrepareMeasurement command since some additional new data are arrived. */
        /// <summary>
        /// Set by Start. Cleared when the start goes ahead, when any real error is reported through
        /// TriggerErrorStatusUpdate, and when the StartingMeasurementFinished stage runs.
        /// </summary>
        private bool _triggerMeasurementStart;                  /**< Indicates that the procediure waiting for status OK and start command. */
        /// <summary>
        /// Created empty by the first Prepare, then replaced by each parsed reading. SendResult
        /// hands the current list to subscribers.
        /// </summary>
        public List<Result> _lastMeasurementResult;             /**< Last measurement result. */

        // Procedure execution stages.
        private ProcedureStage _procedureStage;                 /**< Current procedure stage. */
        private int _statusCheckCounter = 0;                    /**< This counter is responsible to check for IEC/RLN procedure status.*/
        /// <summary>
        /// False after Prepare and true after Start. While false, the poll reports readiness or a
        /// meter error once through the ProcedureError event.
        /// </summary>
        private bool _wasMeasurementReadyNotificationSend; /**< Indicates that the measurement finish with success and notification is already sent.*/

        // Callbacks.
        private EventHandler<ResultEventArgs> _completedArgsCallback; /**< Indicates that the procedure is ready. */
        private EventHandler<ResultEventArgs> _statusUpdateArgsCallback; /**< Indicates that the procedure has results. */
        private EventHandler<ProcedureErrorEventArgs> _procedureErrorCallback; /**< Indicates error during procedure.*/

        // Wait timer before sending next frame.
        private TimerHandler _procedureStageDelay;              /**< Duration of stay in procedure stage. */

        /// <summary>
        /// Initializes a new instance of the <see cref="IECProcedure"/> class. 
        /// </summary>
        /// <param name="serialPort">PAT Serial port class which is used for procedure execution.</param>
        /// <param name="settings">IEC/RLN settings for procedure execution.</param>
        public IECProcedure(ISerialPort serialPort, IECSettings settings)
            : base(serialPort, settings.MeasurementType)
        {
            // The IEC settings are kept through the base MeasurementSettings type, so a later
            // Prepare can replace them with any measurement's settings.
            _settings = settings;
        }

        /// <summary>
        /// Occurs when procedure is completeted and all results are read from meter.
        /// </summary>
        public override event EventHandler<ResultEventArgs> Completed
        {
            // MethodImplOptions.Synchronized locks the instance for each add and remove, so
            // concurrent subscribers do not overwrite each other's delegate combination. The same
            // pattern is used for the other two events.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _completedArgsCallback += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _completedArgsCallback -= value; }
        }

        /// <summary>
        /// Occurs when procedure status is updated, so the measurement results are arrived.
        /// </summary>
        public override event EventHandler<ResultEventArgs> StatusUpdate
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _statusUpdateArgsCallback += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _statusUpdateArgsCallback -= value; }
        }

        /// <summary>
        /// Occurs if there is a procedure exexution error or if the device is changing its state.
        /// </summary>
        public override event EventHandler<ProcedureErrorEventArgs> ProcedureError
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _procedureErrorCallback += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _procedureErrorCallback -= value; }
        }

        /// <summary>
        /// Dispose the IEC procedure resources inside.
        /// </summary>
        public override void Dispose()
        {
            // The base class is disposed first. Then the handler is detached so no further replies
            // advance the stage.
            base.Dispose();
            
            if (_serialPort != null)
            {
                _serialPort.DataFrameReceived -= OnSerialPortDataFrameReceived;
            }

            // The flag is picked up by the next stage-timer tick, which sets the event and returns
            // without sending anything. If no tick is pending, WaitOne gives up after 1000 ms.
            _isDisposing = true;
            _disposedManualResetEvent.WaitOne(1000);
            // Resets the event so a later Dispose waits again instead of returning at once.
            _disposedManualResetEvent.Reset();
        }

        /// <summary>
        /// Prepares the measurement for procedure execution.
        /// </summary>
        /// <param name="settings">Measurement procedure settings</param>
        public override void Prepare(MeasurementSettings settings)
        {
            try
            {
                _settings = settings;
                SendDataFrameBuilder frameBuilder = new SendDataFrameBuilder();

                _prepareMeasurementFrameHandler = new SendFrameHandler(FrameType.PrepareMeasurement);
                // The builder method is found by name. For example, MeasurementType IEC resolves
                // to "PrepareIECMeasurementFrame". If no public instance method matches, GetMethod
                // returns null and the Invoke below throws, which lands in the catch block.
                MethodInfo prepareDataFrameRetriever = frameBuilder.GetType().GetMethod("Prepare" + settings.MeasurementType + "MeasurementFrame", BindingFlags.Instance | BindingFlags.Public);
                _prepareMeasurementFrameHandler.DataFrame = (ISendDataFrame)prepareDataFrameRetriever.Invoke(frameBuilder, new object[] { settings });
                // Lets the poll announce readiness or an error once more for the new settings.
                _wasMeasurementReadyNotificationSend = false;

                // If a procedure is already running, only the flag is raised. The loop sends the
                // new prepare frame at its next CheckingStatusPeriodically tick.
                if (_isProcedureInProgress)
                {
                    _forcePrepareMeasurementCommand = true;
                }
                else
                {
                    // The first call subscribes to frames, starts a fresh result list and
                    // schedules the first tick in 100 ms. Subscribing only here keeps repeated
                    // Prepare calls from attaching the handler twice.
                    _isProcedureInProgress = true;
                    _forcePrepareMeasurementCommand = true;
                    _serialPort.DataFrameReceived += OnSerialPortDataFrameReceived;
                    _lastMeasurementResult = new List<Result>();

                    TriggerProcedureStage(100);
                }
            }
            catch (Exception)
            {
                // Dispose leaves _isDisposing raised. When no tick consumes it, the flag is
                // cleared here so a later run's first tick is not swallowed. Clearing
                // _isProcedureInProgress makes the next Prepare subscribe and arm the timer again.
                Dispose();
                _isDisposing = false;
                _isProcedureInProgress = false;
                SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.MeasurementParametersCouldNotBeSet);
            }
        }

        /// <summary>
        /// Starts the meter procedure execution, after the parameters are successfully prepared.
        /// </summary>
        public override void Start()
        {
            // A new start clears any earlier abort. It also marks the notification as sent, so the
            // poll reports later meter errors through SetInternalMeterError and not as a one-time
            // notification.
            _isAborting = false;
            _wasMeasurementReadyNotificationSend = true;

            // Check prepare ok request.
            if (_isProcedureStarted == false)
            {
                // If a status error is stored, it is reported and no start is requested.
                if (_statusError != ProcedureErrorEventArgs.ProcedureErrorType.NoErrors)
                {
                    ProcedureErrorEventArgs procedureError = new ProcedureErrorEventArgs(_statusError);
                    TriggerErrorStatusUpdate(procedureError);
                    return;
                }

                // Nothing is sent here. The CheckingStatusPeriodically reply handler sends the
                // start once the meter reports FUNC_READY and no prepare is pending.
                _triggerMeasurementStart = true;
            }
        }

        /// <summary>
        /// Aborts the procedure immediately.
        /// </summary>
        public override void Abort()
        {
            if (_isProcedureStarted == true && _isAborting == false)
            {
                _isAborting = true;
            }

            // Abort only raises the flag; the handlers act on it when they next run. In the data
            // stages, the timer calls SendResult, which reports ProcedureAborted. In the poll, a
            // pending start becomes a ProcedureAborted error instead.
            _isAborting = true;
        }

        /// <summary>
        /// Handles error update events. Set the flag if meassurement prepare() was unsuccessful to avoid start.
        /// </summary>
        /// <param name="args">Error Status Message.</param> 
        protected override void TriggerErrorStatusUpdate(ProcedureErrorEventArgs args)
        {
            // Any real error cancels a requested start, so Start cannot take effect after a failed
            // prepare or status check.
            if (args.ErrorType != ProcedureErrorEventArgs.ProcedureErrorType.NoErrors)
            {
                _triggerMeasurementStart = false;
            }

            if (_procedureErrorCallback != null)
            {
                _procedureErrorCallback(this, args);
            }
        }

        /// <summary>
        /// Triggers timer event which executes main parts of the procedure.
        /// </summary>
        /// <param name="delayInMiliseconds">Duration of delay for procedure execution.</param>
        private void TriggerProcedureStage(int delayInMiliseconds)
        {
            // The earlier timer is reset before its reference is replaced. Both the timer path and
            // the reply path re-arm through this method.
            if (_procedureStageDelay != null)
            {
                _procedureStageDelay.Reset();
            }

            _procedureStageDelay = new TimerHandler(delayInMiliseconds, -1);
            // The handler detaches itself on every tick, so each timer created here advances the
            // stage at most once.
            _procedureStageDelay.TimerElapsed += OnProcedureStageDelayTimerElapsed;
            _procedureStageDelay.Start();
        }

        /// <summary>
        /// Call the corresponding method for execution of next IEC procedure part or take care of errors which might happen.
        /// </summary>
        /// <param name="sender">Information about event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void OnProcedureStageDelayTimerElapsed(object sender, EventArgs e)
        {
            _procedureStageDelay.TimerElapsed -= OnProcedureStageDelayTimerElapsed;

            // Dispose handshake: this signals the waiting Dispose and ends the loop by not
            // re-arming.
            if (_isDisposing == true)
            {
                _disposedManualResetEvent.Set();
                _isDisposing = false;
                return;
            }

            // Most cases send the frame for the current stage and switch to the matching
            // "Initiated" stage. That stage tells the reply handler which answer to expect.
            switch (_procedureStage)
            {
                // Wait for some data and check procedure status.
                case ProcedureStage.Unknown:
                    // Initial status check. The reply decides whether polling can begin or the
                    // check is repeated.
                    _procedureStage = ProcedureStage.BeginProcedureStatusCheckInitiated;
                    _serialPort.SendMessageFrame(_statusFrameHandler);
                    break;

                // Status ok, so prepare meassuremnt.
                case ProcedureStage.StatusCheckFinished:
                    // Reached after a prepare NAK, or after a second start NAK; both resend the
                    // prepare frame.
                    _procedureStage = ProcedureStage.PreparingMeasurementInitiated;
                    _serialPort.SendMessageFrame(_prepareMeasurementFrameHandler);
                    break;

                // Periodic poll. The reply handler re-arms the timer while the stage stays here,
                // so this repeats every 300–500 ms until a prepare or start is due.
                case ProcedureStage.CheckingStatusPeriodically:
                    if (_forcePrepareMeasurementCommand)
                    {
                        _procedureStage = ProcedureStage.PreparingMeasurementInitiated;
                        _serialPort.SendMessageFrame(_prepareMeasurementFrameHandler);
                    }
                    else
                    {
                        _serialPort.SendMessageFrame(_statusFrameHandler);
                    }

                    break;

                // Send measurement command.
                case ProcedureStage.PreparingMeasurementFinished:
                    // Set by the poll once Start was requested and the meter is FUNC_READY, and
                    // again after a first NAK to the start frame.
                    _procedureStage = ProcedureStage.StartingMeasurementInitiated;
                    _serialPort.SendMessageFrame(_startMeasurementFrameHandler);
                    break;

                // Check measurement result.
                case ProcedureStage.StartingMeasurementFinished:
                    if (!_isAborting) // Stop procedure if it is aborted.
                    {
                        // The measurement runs, so the start request is used up and data
                        // availability polling begins.
                        _procedureStage = ProcedureStage.CheckingDataAvailabilityInitiated;
                        _triggerMeasurementStart = false;
                        _statusCheckCounter = 0;
                        _serialPort.SendMessageFrame(_statusFrameHandler);
                    }
                    else
                    {
                        // An abort after the start acknowledge skips data reading and reports the
                        // abort through SendResult.
                        SendResult();
                    }

                    break;

                // Check data availability from measurement.
                case ProcedureStage.CheckingDataAvailabilityInitiated:
                    // The stage is left unchanged. The reply handler keeps it here until new data
                    // or an error is reported.
                    if (!_isAborting) // Stop procedure if it is aborted.
                    {
                        _serialPort.SendMessageFrame(_statusFrameHandler);
                    }
                    else
                    {
                        SendResult();
                    }

                    break;

                // Read measurement result.
                case ProcedureStage.ReceivingDataInitiated:
                    if (!_isAborting) // Stop procedure if it is aborted.
                    {
                        // Requests the measurement result. The reply decides between another
                        // reading and the end of the measurement.
                        _serialPort.SendMessageFrame(_readMeasurementFrameHandler);
                    }
                    else
                    {
                        SendResult();
                    }

                    break;

                // Check if stop measurement command is executed.
                case ProcedureStage.ReceivingDataFinished:
                    // Reached after the first NAK to the stop frame, so the stop frame is sent
                    // again and its acknowledge awaited.
                    _serialPort.SendMessageFrame(_stopMeasurementFrameHandler);
                    _procedureStage = ProcedureStage.EndingMeasurementInitiated;
                    _statusCheckCounter = 0;
                    break;

                // Measurement is finished, send result.
                case ProcedureStage.EndingMeasurementFinished:
                    // Reached after the last reading, after the stop acknowledge, or after a
                    // second stop NAK.
                    SendResult();
                    break;

                // Wait for acknowledge for stop measurement command.
                case ProcedureStage.EndingMeasurementInitiated:
                // In these stages a tick sends nothing and does not re-arm; only a received frame
                // moves the procedure on.
                case ProcedureStage.PreparingMeasurementInitiated:
                case ProcedureStage.StartingMeasurementInitiated:
                case ProcedureStage.CheckingDataAvailabilityFinished:
                case ProcedureStage.RequestDataReceiving:
                case ProcedureStage.CheckingProcedureStopedStatusPeriodically:
                    break;
                default:
                    break;

            }
        }

        /// <summary>
        /// On cuccesfull measurement sends result to event subscribers.
        /// </summary>
        private void SendResult()
        {
            // The arguments are built before the state changes below, so they carry the list from
            // the last reading.
            ResultEventArgs resultEventArgs = new ResultEventArgs(_measurementType);
            resultEventArgs.Parameters = _lastMeasurementResult;
            
            // Clearing this lets a later Start request a new measurement.
            _isProcedureStarted = false;

            // Proceed with remaining operations.
            _procedureStage = ProcedureStage.CheckingStatusPeriodically;
            // After every result, successful or aborted, polling resumes 500 ms later so readiness
            // and errors keep being tracked.
            TriggerProcedureStage(500);

            // An aborted run raises ProcedureAborted instead of Completed and clears the flag for
            // the next run.
            if (_isAborting) // Procedure is aborted, there is no need to analyze data.
            {
                _isAborting = false;
                if (_procedureErrorCallback != null)
                {
                    _procedureErrorCallback(this, new ProcedureErrorEventArgs(ProcedureErrorEventArgs.ProcedureErrorType.ProcedureAborted));
                }
                return;
            }

            if (_completedArgsCallback != null)
            {
                _completedArgsCallback(this, resultEventArgs);
            }
        }

        /// <summary>
        /// Executes different IEC procedure stages depending on the type of the received event arg and procedure step.
        /// </summary>
        /// <param name="sender">Information about event sender.</param>
        /// <param name="e">Event arguments.</param>
        protected override void OnSerialPortDataFrameReceived(object sender, PATSerialPortFrameEventArgs e)
        {
            // Frames that arrive in a stage without a case here are ignored.
            switch (_procedureStage)
            {
                case ProcedureStage.BeginProcedureStatusCheckInitiated:
                    // NAK to the initial status frame. Both branches restart from Unknown; the
                    // first reports NoErrors, the second reports
                    // MeasurementParametersCouldNotBeSet. The initial check is retried either way.
                    if (_parser.IsNotAcknowledge(e.Data))
                    {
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
                    else
                    {
                        _isRetransmitting = false;
                        // Status replies carry the meter error number, the active measurement type
                        // and the process status, which decide the next stage.
                        List<Result> statusResult = _parser.Parse(StaticResultEventArgs.StaticResultType.Status, e);
                        int statusErrorNumber = (int)GetResult(statusResult, Parameter.Status_ErrorNumber).Value;
                        int statusCurrentMeasurementType = (int)GetResult(statusResult, Parameter.Status_MeasurementType).Value;
                        int statusCurrentProcessStatus = (int)GetResult(statusResult, Parameter.Status_ProcessStatus).Value;

                        // A meter error counts only when the meter reports our measurement type.
                        // Because the types are equal here, the inner test suppresses the error
                        // only for RLN. Settings IEC with error 5 is reported; settings RLN with
                        // an error is not. Both move on to periodic polling.
                        if (statusErrorNumber != (int)CommunicationHandler.MeterInternalErrorType.NoErrors && statusCurrentMeasurementType == (int)_settings.MeasurementType)
                        {
                            if(statusCurrentMeasurementType != (int)CommunicationHandler.MeasurementType.RLN || 
                                (_settings.MeasurementType != CommunicationHandler.MeasurementType.RLN &&
                                _settings.MeasurementType != CommunicationHandler.MeasurementType.IEC))
                                    SetInternalMeterError((CommunicationHandler.MeterInternalErrorType)statusErrorNumber);
                            _procedureStage = ProcedureStage.CheckingStatusPeriodically;
                        }
                        else if (statusCurrentMeasurementType == (int)CommunicationHandler.MeasurementType.MonitorMode
                            && statusCurrentProcessStatus < (int)CommunicationHandler.MeterMonitorStatus.START_TEST_VALID_LNSWAP)
                        {
                            // In monitor mode, a process status below START_TEST_VALID_LNSWAP is
                            // reported as a monitor error and the initial status check is
                            // repeated.
                            SetMeterMonitorStatusError((CommunicationHandler.MeterMonitorStatus)statusCurrentProcessStatus);
                            _procedureStage = ProcedureStage.Unknown;
                        }
                        else
                        {
                            SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
                            _procedureStage = ProcedureStage.CheckingStatusPeriodically;
                        }

                        TriggerProcedureStage(300);
                    }

                    break;

                case ProcedureStage.PreparingMeasurementInitiated:
                    // A prepare acknowledge ends the pending prepare, so the poll may now honour a
                    // Start.
                    if (_parser.IsAcknowledge(e.Data))
                    {
                        _isRetransmitting = false;
                        _forcePrepareMeasurementCommand = false;

                        _procedureStage = ProcedureStage.CheckingStatusPeriodically;
                        TriggerProcedureStage(500);
                    }
                    else
                    {
                        // After a NAK the prepare frame is resent via StatusCheckFinished. A
                        // second NAK in a row also reports MeasurementParametersCouldNotBeSet, but
                        // resending continues.
                        if (_isRetransmitting)
                        {
                            _isRetransmitting = false;
                            SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.MeasurementParametersCouldNotBeSet);
                        }
                        else
                        {
                            _isRetransmitting = true;
                        }

                        _procedureStage = ProcedureStage.StatusCheckFinished;
                        TriggerProcedureStage(500);
                    }

                    break;

                // Prior to measurement start check if measurement is not already started.
                case ProcedureStage.CheckingStatusPeriodically:
                    // NAK replies to the poll are skipped, and polling retries after 500 ms.
                    if (_parser.IsNotAcknowledge(e.Data) == false)
                    {
                        List<Result> statusResult = _parser.Parse(StaticResultEventArgs.StaticResultType.Status, e);
                        int statusErrorNumber = (int)GetResult(statusResult, Parameter.Status_ErrorNumber).Value;
                        int statusMeasurementState = (int)GetResult(statusResult, Parameter.Status_ProcessStatus).Value;

                        // If there are any errors trigger error.
                        if (statusErrorNumber != (int)CommunicationHandler.MeterInternalErrorType.NoErrors)
                        {
                            // The first error after Prepare goes through TriggerErrorStatusUpdate,
                            // which also cancels a requested start. Later errors are only stored
                            // via SetInternalMeterError. The stage stays in polling.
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
                            return;
                        }

                        // If there are no error and measurement state is correct, prepare measurement.
                        if (statusMeasurementState == (int)MeterProcessStatus.FUNC_READY && _triggerMeasurementStart && _forcePrepareMeasurementCommand == false)
                        {
                            // The start proceeds only if the meter is FUNC_READY, Start was called
                            // and no prepare is waiting for its acknowledge.
                            _triggerMeasurementStart = false;
                            // An abort that arrives before the start frame is sent is reported as
                            // ProcedureAborted, and polling continues.
                            if (_isAborting)
                            {
                                SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.ProcedureAborted);
                                TriggerProcedureStage(400);
                            }
                            else
                            {
                                // The next tick sends the start frame.
                                _procedureStage = ProcedureStage.PreparingMeasurementFinished;
                                SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
                                TriggerProcedureStage(300);
                            }
                        }
                        else if (statusMeasurementState == (int)MeterProcessStatus.FUNC_READY && !_wasMeasurementReadyNotificationSend)
                        {
                            // The first FUNC_READY after Prepare is announced once as a NoErrors
                            // ProcedureError event, meaning the meter is ready for Start.
                            _wasMeasurementReadyNotificationSend = true;
                            TriggerErrorStatusUpdate(new ProcedureErrorEventArgs(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors));
                            TriggerProcedureStage(400);
                        }
                        else
                        {
                            SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
                            TriggerProcedureStage(400);
                        }
                    }
                    else
                    {
                        TriggerProcedureStage(500);
                    }

                    break;

                // Setup measurement parameters.
                case ProcedureStage.StartingMeasurementInitiated:
                    // The start acknowledge marks the procedure started, so the next tick begins
                    // data polling or, if aborting, sends the result.
                    if (_parser.IsAcknowledge(e.Data))
                    {
                        _isRetransmitting = false;
                        _isProcedureStarted = true;

                        _procedureStage = ProcedureStage.StartingMeasurementFinished;
                        TriggerProcedureStage(500);
                    }
                    else
                    {
                        // The first NAK resends the start frame. A second one reports
                        // MeasurementCouldNotBeStarted and goes back to resending the prepare
                        // frame.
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

                        TriggerProcedureStage(500);
                    }

                    break;

                // Check data availability from measurement.
                case ProcedureStage.CheckingDataAvailabilityInitiated:
                    // A NAK here is ignored, and the status check is repeated after 500 ms.
                    if (_parser.IsNotAcknowledge(e.Data) == false)
                    {
                        List<Result> statusResult = _parser.Parse(StaticResultEventArgs.StaticResultType.Status, e);
                        int statusErrorNumber = (int)GetResult(statusResult, Parameter.Status_ErrorNumber).Value;
                        bool statusIsNewDataAvailable = (bool)GetResult(statusResult, Parameter.Status_IsNewMeasurementAvailable).Value;
                        int statusMeasurementState = (int)GetResult(statusResult, Parameter.Status_ProcessStatus).Value;

                        // A meter error during the measurement leaves data polling and returns to
                        // the periodic poll without sending a result.
                        if (statusErrorNumber != (int)CommunicationHandler.MeterInternalErrorType.NoErrors)
                        {
                            SetInternalMeterError((CommunicationHandler.MeterInternalErrorType)statusErrorNumber);
                            _procedureStage = ProcedureStage.CheckingStatusPeriodically;
                            TriggerProcedureStage(500);
                        }
                        else if (statusIsNewDataAvailable)
                        {
                            // New data are available, so the next tick requests the reading.
                            _procedureStage = ProcedureStage.ReceivingDataInitiated;
                            SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
                            TriggerProcedureStage(500);
                        }
                        else
                        {
                            // No data yet; the stage is kept, so the next tick sends the status
                            // frame again.
                            SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
                            TriggerProcedureStage(500);
                        }
                    }
                    else
                    {
                        TriggerProcedureStage(500);
                    }

                    break;

                // Read measurement result.
                case ProcedureStage.ReceivingDataInitiated:
                    if (_parser.IsNotAcknowledge(e.Data) == false)
                    {
                        // Parsed with the configured measurement type, and replaces the previous
                        // reading.
                        _lastMeasurementResult = _parser.Parse(_settings.MeasurementType, e);
                        // The IEC parameter marks whether more readings follow. If it equals
                        // PATReadedFinish, the reading goes out as StatusUpdate and availability
                        // polling continues; any other value ends the measurement and SendResult
                        // reports this reading. Convert.ToInt32 accepts whatever numeric type the
                        // parser boxed.
                        if (Convert.ToInt32(GetResult(_lastMeasurementResult, Parameter.IEC_IEC).Value) != (int)CommunicationHandler.IEC.PATReadedFinish)
                        {
                            _procedureStage = ProcedureStage.EndingMeasurementFinished;
                            TriggerProcedureStage(300);
                        }
                        else
                        {
                            ResultEventArgs resultEventArgs = new ResultEventArgs(_measurementType);
                            resultEventArgs.Parameters = _lastMeasurementResult;

                            if (_statusUpdateArgsCallback != null)
                            {
                                _statusUpdateArgsCallback(this, resultEventArgs);
                            }

                            _procedureStage = ProcedureStage.CheckingDataAvailabilityInitiated;
                            TriggerProcedureStage(300);
                        }
                    }
                    else
                    {
                        TriggerProcedureStage(500);
                    }

                    break;

                // Waiting for acknowledge for stop measurement command.
                case ProcedureStage.EndingMeasurementInitiated:
                    // The stop acknowledge leads to SendResult on the next tick.
                    if (_parser.IsAcknowledge(e.Data))
                    {
                        _isRetransmitting = false;
                        _procedureStage = ProcedureStage.EndingMeasurementFinished;
                        TriggerProcedureStage(500);
                    }
                    else
                    {
                        // A second NAK reports MeasurementCouldNotBeProperlyFinsihed, yet the
                        // result is still delivered.
                        if (_isRetransmitting)
                        {
                            _isRetransmitting = false;
                            SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.MeasurementCouldNotBeProperlyFinsihed);
                            _procedureStage = ProcedureStage.EndingMeasurementFinished;
                            TriggerProcedureStage(500);
                        }
                        else
                        {
                            // The first NAK goes back to ReceivingDataFinished, whose tick resends
                            // the stop frame.
                            _isRetransmitting = true;
                            _procedureStage = ProcedureStage.ReceivingDataFinished;
                            TriggerProcedureStage(500);
                        }
                    }
                    break;
                default:
                    break;
            }
        }
    }
}
