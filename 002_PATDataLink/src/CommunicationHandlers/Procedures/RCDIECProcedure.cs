/*
 * Drives an RCD measurement on a serial-connected meter as a timer-paced state machine. Each step
 * sends one frame from OnProcedureStageDelayTimerElapsed, and OnSerialPortDataFrameReceived reads
 * the reply, sets the next _procedureStage and schedules the following step through
 * TriggerProcedureStage. Prepare polls the meter's status, sends the prepare frame and keeps
 * polling until the meter is ready. Start(settings) sets a jump-start flag that makes the loop
 * re-send prepare and then the start frame. After the start is acknowledged, CheckBuffer splits
 * incoming bytes into 4-byte status blocks and 26-byte result blocks. One _retransmissionCounter,
 * shared by all stages, ends the procedure with an error when a stage's cap is reached.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PATDataLink.CommunicationHandlers.EventArgsHandlers;
using PATDataLink.CommunicationHandlers.ProcedureSettings;
using PATDataLink.CommunicationHandlers.Parsers;

namespace PATDataLink.CommunicationHandlers.Procedures
{
    internal class RCDIECProcedure : Procedure
    {
        /// <summary>
        /// HandleStatusResponse casts the parsed status error number straight to this enum, so the
        /// values must stay aligned with the meter's codes. 15 means no error. Timeout (255) is
        /// raised by OnRCDTimeoutTimerElapsed.
        /// </summary>
        internal enum UbReRCDIECError : int
        {
            E00_MeasurementError = 0,
            E01_Aborted = 1,
            E02_Overheated = 2,
            E03_ServiceRequiredIEC = 3,
            E04_ServiceRequiredIEC = 4,
            E05_MeasurementErrorUbRe = 5,
            E06_MeasurementErrorUbRe = 6,
            E07_MeasurementErrorUbRe = 7,
            E08_MeasurementErrorUbRe = 8,
            E09_MeasurementErrorUbRe = 9,
            E10_MeasurementError = 10,
            E11_MeasurementError = 11,
            E12_MeasurementError = 12,
            E13_MeasurementError = 13,
            E14_MeasurementError = 14,
            NoErrors = 15,
            Timeout = 255
        }

        /// <summary>
        /// Uses the same numbering as the UbRe enum. HandleStatusResponse compares against the UbRe
        /// constants in both modes, so the shared values must stay equal.
        /// </summary>
        internal enum IaTaRCDIECError : int
        {
            E00_MeasurementError = 0,
            E01_Aborted = 1,
            E02_Overheated = 2,
            E03_ServiceRequired = 3,
            E04_ServiceRequired = 4,
            E05_MeasurementErrorIaTa = 5,
            E06_MeasurementErrorIaTa = 6,
            E07_MeasurementErrorIaTa = 7,
            E08_MeasurementErrorIaTa = 8,
            E09_MeasurementErrorIaTa = 9,
            E10_MeasurementError = 10,
            E11_MeasurementError = 11,
            E12_MeasurementError = 12,
            E13_MeasurementError = 13,
            E14_MeasurementError = 14,
            NoErrors = 15,
            Timeout = 255
        }

        /// <summary>
        /// Replaced by Prepare and Start(settings). Its Mode selects the result parser in
        /// CheckBuffer and decides whether an abort must send the stop frame.
        /// </summary>
        private RCDIECSettings _settings;
        /// <summary>
        /// Set to a new empty list whenever Prepare or Start(settings) begins a procedure from
        /// idle.
        /// </summary>
        public List<Result> _lastMeasurementResult;

        /// <summary>
        /// Retry count shared by every stage and reset on success. It is compared against caps of 3
        /// for prepare, start and stop, 5 for status polling during a jump start, and 9 for other
        /// status polling.
        /// </summary>
        private int _retransmissionCounter;
        /// <summary>
        /// Current step of the state machine. Both the delayed tick and the frame handler switch on
        /// it, so it is set before each TriggerProcedureStage call.
        /// </summary>
        private Procedure.ProcedureStage _procedureStage;
        /// <summary>
        /// Asks the next periodic status tick to send the prepare frame again once a status reply
        /// has been seen; cleared when the meter acknowledges prepare.
        /// </summary>
        private bool _forcePrepareMeasurementCommand;
        /// <summary>
        /// Set by the jump-start tick. It is cleared when TriggerErrorStatusUpdate reports an
        /// error, when the start frame is rejected, or when the first data frame arrives. While it
        /// is set, a FUNC_READY status moves on to sending the start frame.
        /// </summary>
        private bool _triggerMeasurementStart;
        /// <summary>
        /// Watches for silence after the start frame is acknowledged. It is created with 1000 ms
        /// and restarted by every received frame in CheckBuffer.
        /// </summary>
        private TimerHandler _rcdTimeoutTimer;
        /// <summary>
        /// Marks that the last frame timed out or failed its CRC check, so the error-information
        /// stage falls back to status polling instead of reading again.
        /// </summary>
        private bool _isRetransmitting;
        /// <summary>
        /// Bytes received during the measurement that are not yet consumed as whole status or
        /// result blocks.
        /// </summary>
        private List<byte> _dataBuffer;
        /// <summary>
        /// True once a reply other than a NAK has arrived since the last status frame was sent. The
        /// prepare frame is only sent after one.
        /// </summary>
        private bool _wasStatusChecked;
        /// <summary>
        /// True from the jump-start tick until a result arrives. It selects the five-attempt cap
        /// and, outside UbRe mode, makes an abort leave measurement mode with the stop frame.
        /// </summary>
        private bool _isJumpStarting;
        /// <summary>
        /// Set by Start(settings) and consumed by the next periodic status tick that has no retries
        /// pending.
        /// </summary>
        private bool _wasJumpStartOrdered;
        private bool _isCommunicationInProgress;
        /// <summary>
        /// Set when the prepare frame is acknowledged. After that, a status reporting any
        /// measurement type other than RCDIEC ends the procedure.
        /// </summary>
        private bool _isProcedurePrepared;
        /// <summary>
        /// Lets the first FUNC_READY or internal-error status after Prepare be raised directly
        /// through TriggerErrorStatusUpdate; Prepare clears it again.
        /// </summary>
        private bool _wasMeasurementReadyNotificationSend;
        /// <summary>
        /// Timer that paces the next state-machine step; replaced on every TriggerProcedureStage
        /// call.
        /// </summary>
        private TimerHandler _procedureStageDelay;
        private ManualResetEvent _checkingBufferManulaResetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Builds the prepare frame from the initial settings up front. The procedure stays idle
        /// until Prepare or Start(settings) subscribes to the port and schedules the first step.
        /// </summary>
        internal RCDIECProcedure(ISerialPort serialPort, RCDIECSettings settings)
            : base(serialPort, CommunicationHandler.MeasurementType.RCDIEC)
        {
            _settings = settings;
            _isProcedureInProgress = false;
            PATDataLink.MessageFrames.SendFrames.SendDataFrameBuilder _frameBuilder = new PATDataLink.MessageFrames.SendFrames.SendDataFrameBuilder();
            _prepareMeasurementFrameHandler = new PATDataLink.MessageFrames.SendFrames.SendFrameHandler(PATDataLink.MessageFrames.FrameType.PrepareMeasurement);
            _prepareMeasurementFrameHandler.DataFrame = _frameBuilder.PrepareRCDIECMeasurementFrame(settings);
            _dataBuffer = new List<byte>();
        }

        #region Events

        public override event EventHandler<ResultEventArgs> Completed;
        public override event EventHandler<ResultEventArgs> StatusUpdate;
        public override event EventHandler<ProcedureErrorEventArgs> ProcedureError;

        #endregion

        #region Methods

        #region Public

        /// <summary>
        /// Sets _isDisposing so the next stage tick signals _disposedManualResetEvent and stops
        /// instead of sending. When no procedure is marked in progress, it waits up to 500 ms for
        /// that signal, then resets the event for reuse.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            _isDisposing = true;
            if (!_isProcedureInProgress)
                _disposedManualResetEvent.WaitOne(500, false);
            _disposedManualResetEvent.Reset();
        }

        /// <summary>
        /// Rebuilds the prepare frame for the new settings, then either joins a running procedure
        /// or starts one from idle. Any exception, including one from a builder method that cannot
        /// be found, disposes the procedure and reports MeasurementParametersCouldNotBeSet.
        /// </summary>
        public override void Prepare(MeasurementSettings settings)
        {
            try
            {
                Logger.LogInfo("        Prepare: InProgress = " + this._isProcedureInProgress.ToString());
                Logger.LogInfo("        RCD -  " + this._procedureStage);
                _settings = (RCDIECSettings)settings;
                PATDataLink.MessageFrames.SendFrames.SendDataFrameBuilder _frameBuilder = new PATDataLink.MessageFrames.SendFrames.SendDataFrameBuilder();
                _prepareMeasurementFrameHandler = new PATDataLink.MessageFrames.SendFrames.SendFrameHandler(PATDataLink.MessageFrames.FrameType.PrepareMeasurement);
                // Picks the builder method by name. For MeasurementType RCDIEC this resolves to
                // PrepareRCDIECMeasurementFrame, the method the constructor calls directly. If no
                // such public method exists, method is null and the Invoke call throws into the
                // catch below.
                System.Reflection.MethodInfo method = _frameBuilder.GetType().GetMethod("Prepare" +
                    settings.MeasurementType + "MeasurementFrame", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                _prepareMeasurementFrameHandler.DataFrame = (PATDataLink.MessageFrames.SendFrames.ISendDataFrame)method.Invoke(_frameBuilder, new object[] { settings });

                // Cleared so that the next ready or error status is announced again, and so the
                // meter must acknowledge the new prepare frame.
                _wasMeasurementReadyNotificationSend = false;
                _isProcedurePrepared = false;

                // A running loop only needs the flag. Its next periodic status tick re-sends
                // prepare once a status reply has been seen.
                if (_isProcedureInProgress)
                {
                    _forcePrepareMeasurementCommand = true;//extremely important
                }
                else
                {
                    _forcePrepareMeasurementCommand = true;
                    _isProcedureInProgress = true;
                    _lastMeasurementResult = new List<Result>();
                    // From here on the frame handler drives every stage. The first step runs 100
                    // ms later and acts on whatever _procedureStage currently holds.
                    _serialPort.DataFrameReceived += OnSerialPortDataFrameReceived;
                    TriggerProcedureStage(100);
                }
            }
            catch (Exception)
            {
                Dispose();
                _isProcedureInProgress = false;
                SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.MeasurementParametersCouldNotBeSet);
            }
        }

        /// <summary>
        /// RCD needs settings to start, so callers must use the Start(MeasurementSettings)
        /// overload.
        /// </summary>
        public override void Start()
        {
            throw new Exception("Do not use regular start method in RCD measurement.");
        }

        /// <summary>
        /// Rebuilds the frame the same way as Prepare, but orders a jump start. The next periodic
        /// status tick sends prepare again and arms _triggerMeasurementStart, so a FUNC_READY
        /// status then sends the start frame. Clearing _isAborting here lets a new start follow an
        /// earlier abort.
        /// </summary>
        public override void Start(MeasurementSettings settings)
        {
            try
            {
                _isAborting = false;

                _settings = (RCDIECSettings)settings;
                PATDataLink.MessageFrames.SendFrames.SendDataFrameBuilder _frameBuilder = new PATDataLink.MessageFrames.SendFrames.SendDataFrameBuilder();
                _prepareMeasurementFrameHandler = new PATDataLink.MessageFrames.SendFrames.SendFrameHandler(PATDataLink.MessageFrames.FrameType.PrepareMeasurement);
                System.Reflection.MethodInfo method = _frameBuilder.GetType().GetMethod("Prepare" +
                    settings.MeasurementType + "MeasurementFrame", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                _prepareMeasurementFrameHandler.DataFrame = (PATDataLink.MessageFrames.SendFrames.ISendDataFrame)method.Invoke(_frameBuilder, new object[] { settings });
                _isProcedurePrepared = false;
                if (this._isProcedureInProgress)
                {
                    _wasJumpStartOrdered = true;
                }
                else
                {
                    _wasJumpStartOrdered = true;
                    _isProcedureInProgress = true;
                    _lastMeasurementResult = new List<Result>();
                    _serialPort.DataFrameReceived += OnSerialPortDataFrameReceived;
                    TriggerProcedureStage(100);
                }
            }
            catch (Exception)
            {
                Dispose();
                _isProcedureInProgress = false;
                SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.MeasurementParametersCouldNotBeSet);
            }
        }

        /// <summary>
        /// Only raises a flag. The frame handler and the start-stage tick act on it, and a result
        /// that arrives while it is set is reported as ProcedureAborted instead of Completed.
        /// </summary>
        public override void Abort()
        {
            if (!_isAborting)
            {
                _isAborting = true;
            }
        }

        #endregion

        #region Non-Public

        #region Communication


        /// <summary>
        /// Registered as the port's timeout callback by every sending step. It counts a retry and
        /// reruns the current stage at once, so that stage's retry cap decides when to give up.
        /// </summary>
        private void SerialPortTimeoutAction()
        {
            _retransmissionCounter++;
            _isRetransmitting = true;
            TriggerProcedureStage(0);
        }

        /// <summary>
        /// Same as the timeout path, but waits 500 ms before re-sending.
        /// </summary>
        private void SerialPortInvalidCRCAction()
        {
            _retransmissionCounter++;
            _isRetransmitting = true;
            TriggerProcedureStage(500);
        }

        /// <summary>
        /// Consumes complete blocks from the front of _dataBuffer: 4 bytes when RCDParser
        /// recognises a status response, otherwise 26 bytes for a result. For example, 30 buffered
        /// bytes holding a status block followed by a result are both handled as i goes 0, 4, 30.
        /// Ten bytes that are not a status block stay buffered until more arrive.
        /// </summary>
        private void CheckBuffer()
        {
            int len = _dataBuffer.Count;
            // Restarting here makes the 1000 ms timeout measure silence between frames, not the
            // total measurement time.
            _rcdTimeoutTimer.Reset();
            _rcdTimeoutTimer.Start();
            if (_dataBuffer.Count < 4)
                return;
            byte[] statusResponse = new byte[4];
            byte[] measurementResponse = new byte[26];
            RCDParser rcdParser = new RCDParser();
            List<Result> results = new List<Result>();
            int i = 0;
            // len is the size on entry and i counts bytes removed, so the loop stops once fewer
            // than 4 of those bytes remain unconsumed.
            while (i + 3 < len)
            {
                _dataBuffer.CopyTo(0, statusResponse, 0, 4);
                if (rcdParser.IsRCDStatusResponse(statusResponse))
                {
                    _dataBuffer.RemoveRange(0, 4);

                    results = rcdParser.ParseRCDIECStatusResponse(statusResponse);
                    HandleStatusResponse(results);
                    i += 4;
                }
                else
                {
                    // A partial result block waits for the next frame.
                    if (_dataBuffer.Count <= 25)
                        break;
                    _dataBuffer.CopyTo(0, measurementResponse, 0, 26);

                    // The 26 bytes are removed even when they are not a measurement response, so
                    // an unrecognised block is dropped.
                    _dataBuffer.RemoveRange(0, 26);
                    i += 26;

                    if (rcdParser.IsMeasurementResponse(measurementResponse))
                    {
                        // The mode chosen in the settings picks the result layout; both paths end
                        // the procedure.
                        if (_settings.Mode == RCDIECSettings.RCDIECMode.UbRe)
                        {
                            results = rcdParser.ParseUbReIECMeasurementResponse(measurementResponse);
                            HandleUbReMeasurementResponse(results);
                        }
                        else
                        {
                            results = rcdParser.ParseIaTaIECMeasurementResponse(measurementResponse);
                            HandleIaTaMeasurementResponse(results);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Status value 15 (NoErrors) is ignored, so the measurement continues. Any other value
        /// stops the timeout timer and ends the procedure. Code 1 is reported as ProcedureAborted
        /// and clears _isAborting; the other codes go to the current mode's error enum.
        /// </summary>
        private void HandleStatusResponse(List<Result> responses)
        {
            int statusError = (int)GetResult(responses, Parameter.RCDIEC_StatusError).Value;
            if (statusError != (int)UbReRCDIECError.NoErrors)
            {
                if (_rcdTimeoutTimer != null)
                {
                    _rcdTimeoutTimer.TimerElapsed -= OnRCDTimeoutTimerElapsed;
                    _rcdTimeoutTimer.Reset();
                }

                if (statusError == (int)UbReRCDIECError.E01_Aborted)
                {
                    _isProcedureStarted = false;
                    _isProcedureInProgress = false;
                    _isAborting = false;
                    SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.ProcedureAborted);
                    return;
                }

                if (_settings.Mode == RCDIECSettings.RCDIECMode.UbRe)
                    SetRCDStatusError((UbReRCDIECError)statusError);
                else
                    SetRCDStatusError((IaTaRCDIECError)statusError);
                _isProcedureStarted = false;
                _isProcedureInProgress = false;
            }
        }

        /// <summary>
        /// Ends the procedure with a UbRe result. It stops the timeout timer, clears the run flags,
        /// then raises Completed with the parsed parameters, or ProcedureAborted if Abort was
        /// called during the measurement. The event args carry MeasurementType.RCD.
        /// </summary>
        private void HandleUbReMeasurementResponse(List<Result> responses)
        {
            if (_rcdTimeoutTimer != null)
            {
                _rcdTimeoutTimer.TimerElapsed -= OnRCDTimeoutTimerElapsed;
                _rcdTimeoutTimer.Reset();
            }

            var eventArgs = new ResultEventArgs(CommunicationHandler.MeasurementType.RCD);
            eventArgs.Parameters = responses;

            _isProcedureStarted = false;
            _isProcedureInProgress = false;
            _isJumpStarting = false;
            if (_isAborting)
            {
                SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.ProcedureAborted);
                return;
            }

            if (Completed != null)
                Completed(this, eventArgs);
        }


        /// <summary>
        /// Same handling as the UbRe path, for results parsed in the other mode.
        /// </summary>
        private void HandleIaTaMeasurementResponse(List<Result> responses)
        {
            if (_rcdTimeoutTimer != null)
            {
                _rcdTimeoutTimer.TimerElapsed -= OnRCDTimeoutTimerElapsed;
                _rcdTimeoutTimer.Reset();
            }

            var eventArgs = new ResultEventArgs(CommunicationHandler.MeasurementType.RCD);
            eventArgs.Parameters = responses;

            _isProcedureStarted = false;
            _isProcedureInProgress = false;
            _isJumpStarting = false;

            if (_isAborting)
            {
                SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.ProcedureAborted);
                return;
            }

            if (Completed != null)
                Completed(this, eventArgs);
        }

        /// <summary>
        /// Raises the error only when it differs from _statusError, so a repeated status code
        /// produces one event.
        /// </summary>
        private void SetRCDStatusError(UbReRCDIECError rcdError)
        {
            ProcedureErrorEventArgs procedureError = new ProcedureErrorEventArgs(rcdError);
            if (_statusError != procedureError.ErrorType)
            {
                _statusError = procedureError.ErrorType;
                TriggerErrorStatusUpdate(procedureError);
            }
        }

        /// <summary>
        /// Overload for the other mode, with the same change-only rule.
        /// </summary>
        private void SetRCDStatusError(IaTaRCDIECError rcdError)
        {
            ProcedureErrorEventArgs procedureError = new ProcedureErrorEventArgs(rcdError);
            if (_statusError != procedureError.ErrorType)
            {
                _statusError = procedureError.ErrorType;
                TriggerErrorStatusUpdate(procedureError);
            }
        }

        /// <summary>
        /// Any real error cancels a pending measurement start, so the loop does not send the start
        /// frame after reporting a fault. NoErrors passes through without touching that flag.
        /// </summary>
        protected override void TriggerErrorStatusUpdate(ProcedureErrorEventArgs args)
        {
            if (args.ErrorType != ProcedureErrorEventArgs.ProcedureErrorType.NoErrors)
            {
                _triggerMeasurementStart = false;
            }
            if (ProcedureError != null)
                ProcedureError(this, args);
        }

        /// <summary>
        /// Schedules the next state-machine tick after the given delay; the previous delay timer is
        /// reset and replaced. The tick acts on whatever _procedureStage holds when it fires, so
        /// callers set the stage first. A delay of 0 reruns the current stage immediately.
        /// </summary>
        private void TriggerProcedureStage(int delayInMiliseconds)
        {
            if (_procedureStageDelay != null)
                _procedureStageDelay.Reset();
            _procedureStageDelay = new TimerHandler(delayInMiliseconds, -1);
            _procedureStageDelay.TimerElapsed += this.OnProcedureStageDelayTimerElapsed;
            _procedureStageDelay.Start();

        }

        /// <summary>
        /// Runs one step. It either sends the frame for the current stage with a 500 ms reply
        /// timeout, or ends the procedure when that stage's retry cap is reached. Replies come back
        /// through OnSerialPortDataFrameReceived, which sets the next stage.
        /// </summary>
        private void OnProcedureStageDelayTimerElapsed(object sender, EventArgs e)
        {
            // Detached first so this timer object cannot run a second step.
            _procedureStageDelay.TimerElapsed -= this.OnProcedureStageDelayTimerElapsed;
            Logger.LogInfo("        RCD(T) -  " + this._procedureStage);

            // A pending Dispose wins over any stage: the event releases its wait and no frame is
            // sent.
            if (_isDisposing)
            {
                _disposedManualResetEvent.Set();
                _isDisposing = false;
                return;
            }
            switch (_procedureStage)
            {
                case ProcedureStage.Unknown:
                case ProcedureStage.BeginProcedureStatusCheckInitiated:
                    _wasStatusChecked = false;
                    _procedureStage = ProcedureStage.BeginProcedureStatusCheckInitiated;
                    // The initial status polling allows nine attempts. For example, each reply
                    // below START_TEST_VALID_LNSWAP adds one, so the ninth such reply makes the
                    // following tick fail with BeginProcedureStatusTrialsTireOut.
                    if (_retransmissionCounter >= 9)
                    {
                        _retransmissionCounter = 0;
                        _isProcedureInProgress = false;
                        SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.BeginProcedureStatusTrialsTireOut);
                        return;
                    }
                    // The callbacks and timeout are set before each send, so a lost or corrupt
                    // reply re-enters this method through SerialPortTimeoutAction or
                    // SerialPortInvalidCRCAction.
                    _serialPort.TimeoutAction = SerialPortTimeoutAction;
                    _serialPort.CRCInvalidAction = SerialPortInvalidCRCAction;
                    _serialPort.PossibleTimeout = 500;
                    _serialPort.SendMessageFrame(_statusFrameHandler);
                    break;
                case ProcedureStage.BeginProcedureStatusCheckFinished:
                case ProcedureStage.StatusCheckFinished:
                case ProcedureStage.PreparingMeasurementInitiated:

                    // Three failed prepare attempts, counted from timeouts, CRC errors or non-ACK
                    // replies, end the procedure with MeasurementParametersCouldNotBeSet.
                    if (_retransmissionCounter >= 3)
                    {
                        _retransmissionCounter = 0;
                        _forcePrepareMeasurementCommand = false;
                        _isProcedureInProgress = false;
                        SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.MeasurementParametersCouldNotBeSet);
                        return;
                    }
                    _serialPort.TimeoutAction = SerialPortTimeoutAction;
                    _serialPort.CRCInvalidAction = SerialPortInvalidCRCAction;
                    _serialPort.PossibleTimeout = 500;

                    _procedureStage = ProcedureStage.PreparingMeasurementInitiated;
                    _serialPort.SendMessageFrame(_prepareMeasurementFrameHandler);
                    break;
                case ProcedureStage.CheckingStatusPeriodically:
                    //send status
                    if (_wasJumpStartOrdered && _retransmissionCounter == 0)
                    {
                        //FAST START
                        _retransmissionCounter = 0;
                        // A jump start runs only when no retries are pending. It re-arms both
                        // prepare and start. Prepare is sent now only if a status reply was
                        // already seen; otherwise this tick sends nothing.
                        _wasJumpStartOrdered = false;
                        _isJumpStarting = true;
                        _forcePrepareMeasurementCommand = true;
                        _triggerMeasurementStart = true;
                        if (_wasStatusChecked)
                        {
                            _procedureStage = ProcedureStage.PreparingMeasurementInitiated;
                            _serialPort.SendMessageFrame(_prepareMeasurementFrameHandler);
                        }
                        break;
                    }
                    // Prepare was requested by Prepare or by a jump start, and a status reply has
                    // arrived since the last status frame.
                    if (_forcePrepareMeasurementCommand && _wasStatusChecked)
                    {
                        _retransmissionCounter = 0;
                        _procedureStage = ProcedureStage.PreparingMeasurementInitiated;
                        _serialPort.SendMessageFrame(_prepareMeasurementFrameHandler);
                        break;
                    }

                    // During a jump start the polling cap is five attempts instead of nine.
                    if (_retransmissionCounter >= 5 && _isJumpStarting)
                    {
                        _retransmissionCounter = 0;
                        _isProcedureInProgress = false;
                        SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.PreparingProcedureStatusTrialsTireOut);
                        return;
                    }

                    if (_retransmissionCounter >= 9)
                    {
                        _retransmissionCounter = 0;
                        _isProcedureInProgress = false;
                        SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.BeginProcedureStatusTrialsTireOut);
                        return;
                    }
                    // Cleared so the prepare branch above waits for the reply to this new status
                    // frame.
                    _wasStatusChecked = false;
                    _serialPort.TimeoutAction = SerialPortTimeoutAction;
                    _serialPort.CRCInvalidAction = SerialPortInvalidCRCAction;
                    _serialPort.PossibleTimeout = 500;
                    _serialPort.SendMessageFrame(_statusFrameHandler);

                    break;
                case ProcedureStage.PreparingMeasurementFinished:
                case ProcedureStage.StartingMeasurementInitiated:
                    // Both entry stages converge here, so retries of the start frame reuse one
                    // path.
                    _procedureStage = ProcedureStage.StartingMeasurementInitiated;


                    if (_retransmissionCounter >= 3)
                    {
                        _retransmissionCounter = 0;
                        _isProcedureInProgress = false;
                        SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.MeasurementCouldNotBeStarted);
                        return;

                    }
                    // An abort before the start frame goes out. Outside UbRe mode the meter is
                    // told to leave measurement mode with the stop frame; in UbRe mode the
                    // procedure simply ends as aborted.
                    if (_isAborting)
                    {
                        if (_settings.Mode != RCDIECSettings.RCDIECMode.UbRe)
                        {
                            _procedureStage = ProcedureStage.LeavingMeasurementModeInitiated;
                            goto case ProcedureStage.LeavingMeasurementModeInitiated;
                        }
                        _retransmissionCounter = 0;
                        _isProcedureInProgress = false;
                        SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.ProcedureAborted);
                        return;
                    }
                    _serialPort.TimeoutAction = SerialPortTimeoutAction;
                    _serialPort.CRCInvalidAction = SerialPortInvalidCRCAction;
                    _serialPort.PossibleTimeout = 500;
                    _serialPort.SendMessageFrame(_startMeasurementFrameHandler);
                    break;
                case ProcedureStage.RetrievingAdditionalErrorInformationInitiated:
                    // After a timeout or CRC error on the read, polling resumes rather than
                    // reading again; the next status reply decides whether to read.
                    if (_isRetransmitting)
                    {
                        _isRetransmitting = false;
                        _procedureStage = ProcedureStage.CheckingStatusPeriodically;
                        goto case ProcedureStage.CheckingStatusPeriodically;
                    }
                    _isRetransmitting = false;
                    // Requests the extra error information; the frame handler parses the reply
                    // with ParseRCDIECInitError.
                    _serialPort.SendMessageFrame(_readMeasurementFrameHandler);

                    break;

                case ProcedureStage.LeavingMeasurementModeInitiated:
                    // Three failed stop attempts end the procedure with
                    // MeasurementCouldNotBeProperlyAborted.
                    if (_retransmissionCounter >= 3)
                    {
                        _retransmissionCounter = 0;
                        _isProcedureInProgress = false;
                        SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.MeasurementCouldNotBeProperlyAborted);
                        return;
                    }
                    _serialPort.TimeoutAction = SerialPortTimeoutAction;
                    _serialPort.CRCInvalidAction = SerialPortInvalidCRCAction;
                    _serialPort.PossibleTimeout = 500;
                    _serialPort.SendMessageFrame(_stopMeasurementFrameHandler);
                    break;
            }
        }

        /// <summary>
        /// Fires after 1000 ms without a frame once the start frame is acknowledged. If data had
        /// already arrived, the measurement is declared timed out, the port queues are cleared and
        /// the procedure ends. If nothing has arrived yet, the start frame is re-sent at once and
        /// counted. The counter is not reset by a start ACK, so the third such timeout makes the
        /// start stage report MeasurementCouldNotBeStarted.
        /// </summary>
        private void OnRCDTimeoutTimerElapsed(object sender, EventArgs e)
        {
            if (_isProcedureStarted)
            {
                // Reported through the UbRe overload in either mode.
                SetRCDStatusError(UbReRCDIECError.Timeout);
                if (_rcdTimeoutTimer != null)
                {
                    _rcdTimeoutTimer.TimerElapsed -= OnRCDTimeoutTimerElapsed;
                    _rcdTimeoutTimer.Reset();
                }

                _serialPort.ClearQueues();
                _isProcedureStarted = false;
                _isProcedureInProgress = false;
                return;
            }
            _procedureStage = ProcedureStage.PreparingMeasurementFinished;
            _retransmissionCounter++;
            TriggerProcedureStage(0);
        }

        #endregion

        #endregion

        #region Overwrtiten Methods

        /// <summary>
        /// Handles every reply frame. It checks for a pending abort first, then acts on the reply
        /// according to the stage whose frame was sent, updating _procedureStage and scheduling the
        /// next tick.
        /// </summary>
        protected override void OnSerialPortDataFrameReceived(object sender, PATSerialPortFrameEventArgs e)
        {
            Logger.LogInfo("        RCD(R) -  " + _procedureStage.ToString());
            // An abort is handled here only while the procedure runs and before the start stage.
            // The test compares stage values, so it relies on ProcedureStage declaring the earlier
            // stages with lower values. In all other cases the abort is picked up by the
            // start-stage tick or by the result handlers.
            if (_isAborting && (_procedureStage < ProcedureStage.StartingMeasurementInitiated) && _isProcedureInProgress)
            {
                // With a start armed, the loop is stopped. Outside UbRe mode a jump start must
                // also send the stop frame after 300 ms; otherwise ProcedureAborted is reported
                // straight away.
                if (_triggerMeasurementStart)
                {
                    _isRetransmitting = false;
                    _procedureStage = ProcedureStage.Unknown;
                    _isProcedureInProgress = false;
                    if (_isJumpStarting && _settings.Mode != RCDIECSettings.RCDIECMode.UbRe)
                    {
                        _procedureStage = ProcedureStage.LeavingMeasurementModeInitiated;
                        TriggerProcedureStage(300);
                        return;
                    }
                    SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.ProcedureAborted);
                    return;
                }

                // Without an armed start, only a non-UbRe jump start needs action here; otherwise
                // the reply is processed normally below.
                if (_isJumpStarting && _settings.Mode != RCDIECSettings.RCDIECMode.UbRe)
                {
                    _procedureStage = ProcedureStage.LeavingMeasurementModeInitiated;
                    TriggerProcedureStage(300);
                    return;
                }
            }

            switch (_procedureStage)
            {
                case ProcedureStage.BeginProcedureStatusCheckInitiated:
                    //reciving status
                    if (!_parser.IsNotAcknowledge(e.Data))
                    {
                        // Any reply other than a NAK counts as a status. Its error number,
                        // measurement type, process status and new-measurement flag decide the
                        // next stage.
                        _wasStatusChecked = true;
                        List<Result> results = _parser.Parse(StaticResultEventArgs.StaticResultType.Status, e);
                        int errorNumber = (int)GetResult(results, Parameter.Status_ErrorNumber).Value;
                        int measurementType = (int)GetResult(results, Parameter.Status_MeasurementType).Value;
                        int processStatus = (int)GetResult(results, Parameter.Status_ProcessStatus).Value;
                        bool isNewMeasurementAvailable = (bool)GetResult(results, Parameter.Status_IsNewMeasurementAvailable).Value;

                        // Meter not in monitor mode: go to periodic polling. There the prepare
                        // frame is sent, because _forcePrepareMeasurementCommand is set and a
                        // status has now been seen.
                        if (measurementType != (int)CommunicationHandler.MeasurementType.MonitorMode)
                        {
                            _retransmissionCounter = 0;
                            _procedureStage = ProcedureStage.CheckingStatusPeriodically;
                            SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
                            TriggerProcedureStage(300);
                            //all ok, measurement mode not ready, prepare to start
                            break;
                        }
                        if (measurementType == (int)CommunicationHandler.MeasurementType.MonitorMode)
                        {
                            // An internal meter error ends the procedure at once.
                            if (errorNumber != (int)CommunicationHandler.MeterInternalErrorType.NoErrors)
                            {
                                _retransmissionCounter = 0;
                                _procedureStage = ProcedureStage.Unknown;
                                _isProcedureInProgress = false;
                                SetInternalMeterError((CommunicationHandler.MeterInternalErrorType)errorNumber);
                                break;
                            }

                            // A process status below START_TEST_VALID_LNSWAP is retried through a
                            // fresh status frame and counted toward the nine-attempt cap. A jump
                            // start reports the Starting state without an error; a plain prepare
                            // reports the monitor status.
                            if (processStatus < (int)CommunicationHandler.MeterMonitorStatus.START_TEST_VALID_LNSWAP)
                            {
                                _retransmissionCounter++;
                                _procedureStage = ProcedureStage.Unknown;
                                if (_wasJumpStartOrdered || _isJumpStarting)
                                    SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors, CommunicationHandler.ProcedureState.Starting);
                                else
                                    SetMeterMonitorStatusError((CommunicationHandler.MeterMonitorStatus)processStatus, CommunicationHandler.ProcedureState.Preparing);
                                TriggerProcedureStage(300);
                                break;
                            }

                            // No new measurement is available yet: keep retrying and count each
                            // attempt. The status is reported only outside a jump start.
                            if (!isNewMeasurementAvailable)
                            {
                                _retransmissionCounter++;
                                _procedureStage = ProcedureStage.Unknown;
                                if (!_wasJumpStartOrdered && !_isJumpStarting)
                                    SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
                                TriggerProcedureStage(300);
                                break;
                            }
                            else
                            {
                                _retransmissionCounter = 0;
                                _procedureStage = ProcedureStage.CheckingStatusPeriodically;
                                SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);

                                TriggerProcedureStage(300);
                                break;
                            }
                        }

                        _retransmissionCounter = 0;
                        _procedureStage = ProcedureStage.CheckingStatusPeriodically;
                        SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
                        TriggerProcedureStage(300);
                        break;
                    }
                    // A NAK is retried after 500 ms and counted.
                    _retransmissionCounter++;
                    _procedureStage = ProcedureStage.Unknown;
                    SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
                    TriggerProcedureStage(500);
                    break;
                case ProcedureStage.PreparingMeasurementInitiated:
                    //reciving preparation response
                    if (!_parser.IsAcknowledge(e.Data))
                    {
                        // A rejected prepare goes back through StatusCheckFinished, whose tick
                        // re-sends it until the three-attempt cap is reached.
                        _retransmissionCounter++;
                        _procedureStage = ProcedureStage.StatusCheckFinished;
                        TriggerProcedureStage(500);
                        break;
                    }
                    // Acknowledged: prepare is done, and polling now waits for FUNC_READY.
                    _retransmissionCounter = 0;
                    _isProcedurePrepared = true;
                    _forcePrepareMeasurementCommand = false;
                    _procedureStage = ProcedureStage.CheckingStatusPeriodically;
                    TriggerProcedureStage(500);
                    break;

                case ProcedureStage.CheckingStatusPeriodically:
                    if (!_parser.IsNotAcknowledge(e.Data))
                    {
                        _wasStatusChecked = true;
                        List<Result> results = _parser.Parse(StaticResultEventArgs.StaticResultType.Status, e);
                        int errorNumber = (int)GetResult(results, Parameter.Status_ErrorNumber).Value;
                        int measurementType = (int)GetResult(results, Parameter.Status_MeasurementType).Value;
                        int processStatus = (int)GetResult(results, Parameter.Status_ProcessStatus).Value;
                        bool isNewMeasurementAvailable = (bool)GetResult(results, Parameter.Status_IsNewMeasurementAvailable).Value;

                        // Once prepared, any measurement type other than RCDIEC ends the
                        // procedure. This check comes before the monitor-mode branch, so a
                        // prepared meter that is back in monitor mode also ends here.
                        if (measurementType != (int)CommunicationHandler.MeasurementType.RCDIEC && _isProcedurePrepared)
                        {
                            _retransmissionCounter = 0;
                            //wrong measurement mode, abort procedure,
                            _procedureStage = ProcedureStage.Unknown;
                            _isProcedureInProgress = false;
                            SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.IncorrectStartupMeasurementType);
                            break;
                        }
                        // Before prepare is acknowledged, monitor mode is handled the same way as
                        // in the initial status check.
                        if (measurementType == (int)CommunicationHandler.MeasurementType.MonitorMode)
                        {
                            if (errorNumber != (int)CommunicationHandler.MeterInternalErrorType.NoErrors)
                            {
                                _retransmissionCounter = 0;
                                _procedureStage = ProcedureStage.Unknown;
                                _isProcedureInProgress = false;
                                SetInternalMeterError((CommunicationHandler.MeterInternalErrorType)errorNumber);
                                break;
                            }

                            if (processStatus < (int)CommunicationHandler.MeterMonitorStatus.START_TEST_VALID_LNSWAP)
                            {
                                _retransmissionCounter++;
                                _procedureStage = ProcedureStage.Unknown;
                                if (_wasJumpStartOrdered || _isJumpStarting)
                                    SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors, CommunicationHandler.ProcedureState.Starting);
                                else
                                    SetMeterMonitorStatusError((CommunicationHandler.MeterMonitorStatus)processStatus, CommunicationHandler.ProcedureState.Preparing);

                                TriggerProcedureStage(300);
                                break;
                            }
                            else if (!isNewMeasurementAvailable)
                            {
                                _retransmissionCounter++;
                                _procedureStage = ProcedureStage.Unknown;
                                if (!_wasJumpStartOrdered && !_isJumpStarting)
                                    SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
                                TriggerProcedureStage(300);
                                break;
                            }
                            else
                            {
                                _retransmissionCounter = 0;
                                _procedureStage = ProcedureStage.CheckingStatusPeriodically;
                                SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);

                                TriggerProcedureStage(300);
                                break;
                            }
                        }

                        // An internal error ends the procedure. The first one since Prepare is
                        // raised directly; later ones go through SetInternalMeterError.
                        if (errorNumber != (int)CommunicationHandler.MeterInternalErrorType.NoErrors)
                        {
                            _isProcedureInProgress = false;
                            _retransmissionCounter = 0;
                            if (!_wasMeasurementReadyNotificationSend)
                            {
                                _wasMeasurementReadyNotificationSend = true;
                                TriggerErrorStatusUpdate(new ProcedureErrorEventArgs((CommunicationHandler.MeterInternalErrorType)errorNumber));
                            }
                            else
                                SetInternalMeterError((CommunicationHandler.MeterInternalErrorType)errorNumber);
                            break;
                        }

                        // Still initialising: keep polling and count each attempt, so a meter that
                        // never finishes hits the nine-attempt or five-attempt cap.
                        if (processStatus == (int)MeterProcessStatus.FUNC_INITING)
                        {
                            _retransmissionCounter++;
                            SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
                            TriggerProcedureStage(500);
                            break;
                        }
                        // Initialisation failed. Read the details when a new measurement is
                        // flagged; otherwise keep polling with a counted retry.
                        if (processStatus == (int)MeterProcessStatus.FUNC_INIT_ERROR)
                        {
                            if (isNewMeasurementAvailable)
                            {
                                _procedureStage = ProcedureStage.RetrievingAdditionalErrorInformationInitiated;
                                TriggerProcedureStage(300);
                                break;
                            }
                            else
                            {
                                _retransmissionCounter++;
                                TriggerProcedureStage(500);
                                break;
                            }
                        }
                        // Ready. If a start is armed and no prepare is outstanding, move to the
                        // start stage. Otherwise announce readiness once, with the next poll in
                        // 400 ms, then keep polling every 500 ms with the counter reset, so an
                        // idle ready meter is polled without limit.
                        if (processStatus == (int)MeterProcessStatus.FUNC_READY)
                        {
                            //ready to start
                            if (_triggerMeasurementStart && !_forcePrepareMeasurementCommand)
                            {
                                _retransmissionCounter = 0;
                                _procedureStage = ProcedureStage.PreparingMeasurementFinished;
                                SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
                                TriggerProcedureStage(500);
                                break;
                            }
                            else
                            {
                                if (!_wasMeasurementReadyNotificationSend)
                                {
                                    _retransmissionCounter = 0;
                                    _wasMeasurementReadyNotificationSend = true;
                                    TriggerErrorStatusUpdate(new ProcedureErrorEventArgs(
                                        ProcedureErrorEventArgs.ProcedureErrorType.NoErrors));
                                    TriggerProcedureStage(400);
                                    break;
                                }
                                _retransmissionCounter = 0;
                                SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
                                TriggerProcedureStage(500);
                                break;
                            }
                        }
                        // Any other process status is polled again and counted.
                        _retransmissionCounter++;
                        SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
                        TriggerProcedureStage(500);
                        break;
                    }
                    // NAK to the status frame: poll again after 400 ms and count the attempt.
                    _retransmissionCounter++;
                    TriggerProcedureStage(400);
                    break;
                case ProcedureStage.StartingMeasurementInitiated:

                    // A rejected start disarms _triggerMeasurementStart and retries the start
                    // frame through PreparingMeasurementFinished, whose tick enforces the
                    // three-attempt cap.
                    if (!_parser.IsAcknowledge(e.Data))
                    {
                        _retransmissionCounter++;
                        _procedureStage = ProcedureStage.PreparingMeasurementFinished;
                        _triggerMeasurementStart = false;
                        SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
                        TriggerProcedureStage(500);
                        break;
                    }
                    // Accepted: wait for data. Any earlier timeout timer is detached and replaced,
                    // so only one handler is attached.
                    _procedureStage = ProcedureStage.ReceivingDataInitiated;
                    if (_rcdTimeoutTimer != null)
                    {
                        _rcdTimeoutTimer.TimerElapsed -= OnRCDTimeoutTimerElapsed;
                        _rcdTimeoutTimer.Reset();
                    }
                    _rcdTimeoutTimer = new TimerHandler(1000, -1);
                    _rcdTimeoutTimer.TimerElapsed += new EventHandler(OnRCDTimeoutTimerElapsed);
                    _rcdTimeoutTimer.Start();
                    break;
                case ProcedureStage.ReceivingDataInitiated:
                    // The first data frame marks the measurement as started, which changes what a
                    // timeout means. Only variable-length frames add bytes, but every frame
                    // restarts the timeout in CheckBuffer.
                    _retransmissionCounter = 0;
                    _triggerMeasurementStart = false;
                    _isProcedureStarted = true;
                    if (e.Type == PATDataLink.MessageFrames.FrameType.VariableLength)
                        _dataBuffer.AddRange(e.Data);
                    CheckBuffer();
                    break;

                case ProcedureStage.RetrievingAdditionalErrorInformationInitiated:
                    if (!_parser.IsNotAcknowledge(e.Data))
                    {
                        // The reply carries the meter's initialisation check result. Check error 0
                        // means no error, and the loop continues toward the start stage or
                        // polling.
                        _procedureStage = ProcedureStage.RetrievingAdditionalErrorInformationFinished;
                        ProcedureErrorEventArgs.ProcedureErrorType initError = new RCDParser().ParseRCDIECInitError(e.Data);
                        if (initError == ProcedureErrorEventArgs.ProcedureErrorType.RCDIEC_CheckError0_NoErrors)
                        {
                            SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
                            if (_triggerMeasurementStart)
                            {
                                _retransmissionCounter = 0;
                                _procedureStage = ProcedureStage.PreparingMeasurementFinished;
                                TriggerProcedureStage(300);
                                break;
                            }
                            else
                            {
                                _retransmissionCounter++;
                                _procedureStage = ProcedureStage.CheckingStatusPeriodically;
                                TriggerProcedureStage(300);
                                break;
                            }
                        }
                        else
                        {
                            // Outside a jump start the error is reported. The first time, and only
                            // when _statusError already equals it, it is also raised directly.
                            // During a jump start it only counts as a retry toward the
                            // five-attempt cap.
                            if (!_isJumpStarting && !_wasJumpStartOrdered)
                            {
                                SetProcedureError(initError);
                                if (!_wasMeasurementReadyNotificationSend)
                                {
                                    _wasMeasurementReadyNotificationSend = true;
                                    if (_statusError == initError)
                                    {
                                        TriggerErrorStatusUpdate(new ProcedureErrorEventArgs(initError));
                                    }
                                }
                            }
                            else
                                _retransmissionCounter++;
                        }
                        _procedureStage = ProcedureStage.CheckingStatusPeriodically;
                        TriggerProcedureStage(300);
                        break;
                    }
                    // A NAK returns to polling with a counted retry.
                    _retransmissionCounter++;
                    _procedureStage = ProcedureStage.CheckingStatusPeriodically;
                    TriggerProcedureStage(300);
                    break;
                case ProcedureStage.LeavingMeasurementModeInitiated:
                    // A rejected stop frame is re-sent after 500 ms until the tick's three-attempt
                    // cap is reached.
                    if (!_parser.IsAcknowledge(e.Data))
                    {
                        _retransmissionCounter++;
                        _procedureStage = ProcedureStage.LeavingMeasurementModeInitiated;
                        TriggerProcedureStage(500);
                        break;
                    }
                    //normal abortion of measurement
                    _isRetransmitting = false;
                    // Stop acknowledged: the abort is complete, the flags are cleared and
                    // ProcedureAborted is reported.
                    _isAborting = false;
                    _isProcedureInProgress = false;
                    SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.ProcedureAborted);
                    break;
            }
        }

        #endregion
        #endregion //Methods
    }
}
