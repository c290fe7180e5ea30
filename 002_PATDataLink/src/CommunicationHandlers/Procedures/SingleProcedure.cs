/*
 * Runs one measurement on a meter over a serial port as a timer-driven state machine. Prepare
 * builds the prepare frame, subscribes to incoming frames and arms a short timer. Each timer tick
 * sends the frame for the current _procedureStage, and each reply moves the stage on and arms the
 * timer again, so the two handlers take turns through the shared stage field. While idle the
 * procedure keeps polling status, and Start and Abort only set flags that this loop reads. A
 * finished read ends in Completed with the parsed results and an abort ends in ProcedureError; a
 * rejected command is sent once more before an error is set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PATDataLink.CommunicationHandlers;
using PATDataLink.CommunicationHandlers.EventArgsHandlers;
using PATDataLink.CommunicationHandlers.ProcedureSettings;
using PATDataLink.MessageFrames;
using PATDataLink.MessageFrames.SendFrames;

namespace PATDataLink.CommunicationHandlers.Procedures
{
  /// <summary>
  /// Polling, retry and result logic shared by single measurements; the stage field is read and
  /// written both by the timer callback and by the serial frame callback.
  /// </summary>
  internal class SingleProcedure : Procedure
  {
    #region Constructors
    public SingleProcedure(ISerialPort serialPort, MeasurementSettings settings)
      : base(serialPort, settings.MeasurementType)
    {
      _settings = settings;
    }
    #endregion // Constructors

    #region Public events
    #region Completed - triggered when procedure is completed
    /// <summary>
    /// Triggered when measurement procedure is completed and results are available.
    /// </summary>
    public override event EventHandler<ResultEventArgs> Completed;
    #endregion // Completed

    #region StatusUpdate - triggered when there is an ongoing process event or status
    /// <summary>
    /// Triggered when there is ongoing process event.
    /// </summary>
    public override event EventHandler<ResultEventArgs> StatusUpdate;
    #endregion // StatusUpdate

    #region ProcedureError - triggered when there are errors within specified  measurement procedure
    /// <summary>
    /// Triggered when there are errors within specified  measurement procedure.
    /// </summary>
    public override event EventHandler<ProcedureErrorEventArgs> ProcedureError;
    #endregion // ProcedureError
    #endregion // Public events

    #region Public methods
    /// <summary>
    /// Call to clean everything befor disposing the object.
    /// </summary>
    public override void Dispose()
    {
      // Base cleanup runs first; the frame subscription is then removed so that no reply can move
      // the stage while the pending timer is being drained.
      base.Dispose();

      if (_serialPort != null)
      {
        _serialPort.DataFrameReceived -= OnSerialPortDataFrameReceived;
      }

      _isDisposing = true;
      // Blocks for up to one second until the next timer callback sees _isDisposing, sets this
      // event and stops the loop. Reset afterwards lets a later Dispose wait again.
      _disposedManualResetEvent.WaitOne(1000, false);
      _disposedManualResetEvent.Reset();
    }

    /// <summary>
    /// Prepares the meter for measurement. If there is another measurement in progress, it will automatically prepare it for measurement. If there
    /// are errors with settings or with the meter, proper event will be triggered.
    /// </summary>
    /// <param name="settings">All necessary setting that must be set in order to perform the measurement.</param>
    public override void Prepare(MeasurementSettings settings)
    {
      try
      {
        _settings = settings;
        SendDataFrameBuilder sendDataFrameBuilder = new SendDataFrameBuilder();
        // Chooses the frame builder by reflection from the measurement type, so RLN looks for a
        // public instance method named PrepareRLNMeasurementFrame. If no such method exists,
        // GetMethod returns null and the Invoke below throws, which ends in the catch block.
        MethodInfo prepareFrameMethod = sendDataFrameBuilder.GetType().GetMethod("Prepare" + settings.MeasurementType + "MeasurementFrame", BindingFlags.Instance | BindingFlags.Public);
        _prepareMeasurementFrameHandler = new SendFrameHandler(FrameType.PrepareMeasurement);
        _prepareMeasurementFrameHandler.DataFrame = (ISendDataFrame)prepareFrameMethod.Invoke(sendDataFrameBuilder, new object[] { settings });
        // Cleared so that the next FUNC_READY or error seen in periodic status is reported once
        // through ProcedureError.
        _wasMeasurementReadyNotificationSend = false;
        // When the loop is already running, only the flag is raised, and the next periodic tick
        // sends the new prepare frame instead of a status request.
        if (_isProcedureInProgress)
        {
          _forcePrepareMeasurementCommand = true;
        }
        else
        {
          _isProcedureInProgress = true;
          _forcePrepareMeasurementCommand = true;

          //Subscribe to serialPort event
          _serialPort.DataFrameReceived += OnSerialPortDataFrameReceived;

          // A fresh empty list, so a Completed raised before any data is read carries no stale
          // results.
          _lastMeasurementResult = new List<Result>();

          //Trigger procedure stage
          TriggerProcedureStage(100);
        }
      }
      catch (Exception)
      {
        // Dispose leaves _isDisposing set and can wait up to one second. The flags are then
        // cleared so that a later Prepare starts the loop again.
        Dispose();
        _isDisposing = false;
        _isProcedureInProgress = false;
        SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.MeasurementParametersCouldNotBeSet);
      }
    }

    /// <summary>
    /// Starts the measurement procedure. 
    /// </summary>
    public override void Start()
    {
      _isAborting = false;
      // Set so that the one-time ready notification from periodic status is not raised after a
      // start has been asked for.
      _wasMeasurementReadyNotificationSend = true;
      if (!_isProcedureStarted)
      {
        // _statusError holds the last error set by the loop; if one is pending it is raised again
        // and no start is queued.
        if (_statusError != ProcedureErrorEventArgs.ProcedureErrorType.NoErrors)
        {
          ProcedureErrorEventArgs procedureErrorEventArgs = new ProcedureErrorEventArgs(_statusError);
          TriggerErrorStatusUpdate(procedureErrorEventArgs);
          return;
        }
        // Only queues the start. The periodic status handler acts on it once the meter reports
        // FUNC_READY and no prepare frame is still pending.
        _triggerMeasurementStart = true;
      }
    }

    /// <summary>
    /// Calling this method in middle of measurement procedure will abort current meaurement procedure.
    /// </summary>
    public override void Abort()
    {
      // Only the flag is set here. The timer and reply handlers check it at the start, data-check
      // and read stages, and from there SendResult raises ProcedureAborted.
      if (_isProcedureStarted && !_isAborting)
      {
        _isAborting = true;
        return;
      }
      _isAborting = true;
    }
    #endregion // Public methods

    #region Protected
    #region Methods

    /// <summary>
    /// Overrides/hides "TriggerErrorStatusUpdate" by adding reset of _triggerMeasurementStart if needed.
    /// </summary>
    protected override void TriggerErrorStatusUpdate(ProcedureErrorEventArgs args)
    {
      if (args.ErrorType != ProcedureErrorEventArgs.ProcedureErrorType.NoErrors)
      {
        // Any real error cancels a queued Start, so the caller must call Start again after the
        // error.
        _triggerMeasurementStart = false;
      }

      if (ProcedureError != null)
      {
        ProcedureError(this, args);
      }
    }
    #endregion // Methods
    #endregion // Protected

    #region Private
    #region Methods

    /// <summary>
    /// Call to trigger procedure stage after some delay (to leave port some time for recovery).
    /// </summary>
    /// <param name="delayInMiliseconds">Delay in miliseconds.</param>
    private void TriggerProcedureStage(int delayInMiliseconds)
    {
      if (_procedureStageDelay != null)
      {
        _procedureStageDelay.Reset();
      }
      // Each stage step gets a new one-shot timer; the old one is reset so that it does not fire a
      // second stage step.
      _procedureStageDelay = new TimerHandler(delayInMiliseconds, -1);
      _procedureStageDelay.TimerElapsed += OnProcedureStageDelayTimerElapsed;
      _procedureStageDelay.Start();
    }
    #endregion // Methods

    #region Event handlers
    /// <summary>
    /// Triggers procedure stage handling within certain stage.
    /// </summary>
    private void OnProcedureStageDelayTimerElapsed(object sender, System.EventArgs e)
    {
      // The handler unhooks itself, so every timer fires one stage step only.
      _procedureStageDelay.TimerElapsed -= OnProcedureStageDelayTimerElapsed;
      // Dispose is waiting, so the event is signalled and no frame is sent; the loop stops because
      // no new timer is armed.
      if (_isDisposing)
      {
        _disposedManualResetEvent.Set();
        _isDisposing = false;
        return;
      }

      switch (_procedureStage)
      {
        // First tick after Prepare, or after a failed initial status check that set the stage back
        // to Unknown.
        case ProcedureStage.Unknown:
          //Begining, send status request (statustype = "periodic")
          _procedureStage = ProcedureStage.BeginProcedureStatusCheckInitiated;
          _serialPort.SendMessageFrame(_statusFrameHandler);
          break;

        case ProcedureStage.StatusCheckFinished:
          //Send prepare measurement
          _procedureStage = ProcedureStage.PreparingMeasurementInitiated;
          _serialPort.SendMessageFrame(_prepareMeasurementFrameHandler);
          break;

        // Idle polling. A pending Prepare takes precedence over the status request, and each
        // status reply arms the next tick after 400 or 500 ms.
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

        case ProcedureStage.PreparingMeasurementFinished:
          //Start measurement
          _procedureStage = ProcedureStage.StartingMeasurementInitiated;
          _serialPort.SendMessageFrame(_startMeasurementFrameHandler);
          break;

        case ProcedureStage.StartingMeasurementFinished:
          // An abort raised after the start was acknowledged skips data polling and goes straight
          // to reporting the abort.
          if (_isAborting)
          {
            SendResult();
          }
          else
          {
            _procedureStage = ProcedureStage.CheckingDataAvailabilityInitiated;
            _triggerMeasurementStart = false;
            // The counter limits how many data-availability polls are made for this measurement.
            _statusCheckCounter = 0;
            _serialPort.SendMessageFrame(_statusFrameHandler);
          }
          break;

        case ProcedureStage.CheckingDataAvailabilityInitiated:
          if (_isAborting)
          {
            SendResult();
          }
          else
          {
            ++_statusCheckCounter;

            // Each poll waits about 500 ms for the reply-triggered timer, so 51 polls with no data
            // and no other error take at least about 25 seconds. After that NoResultsAvailable is
            // raised and the loop returns to idle polling.
            if (_statusCheckCounter > 50 && _statusError == ProcedureErrorEventArgs.ProcedureErrorType.NoErrors)
            {
              _procedureStage = ProcedureStage.CheckingStatusPeriodically;
              SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoResultsAvailable);
              _isProcedureStarted = false;
              TriggerProcedureStage(400);
            }
            else
            {
              _serialPort.SendMessageFrame(_statusFrameHandler);
            }
          }
          break;

        case ProcedureStage.ReceivingDataInitiated:
          if (_isAborting)
          {
            SendResult();
          }
          else
          {
            _serialPort.SendMessageFrame(_readMeasurementFrameHandler);
          }
          break;

        case ProcedureStage.ReceivingDataFinished:
          // Sends stop after the data is read; its reply moves the stage to
          // EndingMeasurementFinished, which reports the result.
          _serialPort.SendMessageFrame(_stopMeasurementFrameHandler);
          _procedureStage = ProcedureStage.EndingMeasurementInitiated;
          _statusCheckCounter = 0;
          break;

        case ProcedureStage.EndingMeasurementFinished:
          SendResult();
          break;

        // These stages are waiting for a serial reply, so a tick does nothing and the reply
        // handler arms the next step.
        case ProcedureStage.EndingMeasurementInitiated:
        case ProcedureStage.RequestDataReceiving:
        case ProcedureStage.PreparingMeasurementInitiated:
        case ProcedureStage.StartingMeasurementInitiated:
        case ProcedureStage.CheckingDataAvailabilityFinished:
        case ProcedureStage.CheckingProcedureStopedStatusPeriodically:
        default:
          break;
      }
    }

    /// <summary>
    /// Finishes the measurement and reports results or abort, then returns to periodic status checking.
    /// </summary>
    private void SendResult()
    {
      // The result carries the list reference from the last read; on an abort only
      // ProcedureAborted is raised and the list is not passed on.
      ResultEventArgs resultEventArgs = new ResultEventArgs(_measurementType);
      resultEventArgs.Parameters = _lastMeasurementResult;
      _isProcedureStarted = false;
      // Idle polling is rearmed before the events are raised, so a handler that calls Prepare or
      // Start sees a running loop.
      _procedureStage = ProcedureStage.CheckingStatusPeriodically;
      TriggerProcedureStage(500);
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
          Completed(this, resultEventArgs);
        }
      }
    }

    /// <summary>
    /// Handles some responses based on current procedure stage.
    /// </summary>
    protected override void OnSerialPortDataFrameReceived(object sender, PATSerialPortFrameEventArgs e)
    {
      List<Result> results;
      switch (_procedureStage)
      {
        case ProcedureStage.BeginProcedureStatusCheckInitiated:
          // Status replies carry data, so any frame that is not an explicit refusal is parsed.
          // Command stages instead require an explicit acknowledge.
          if (!_parser.IsNotAcknowledge(e.Data))
          {
            _isRetransmitting = false;
            results = _parser.Parse(StaticResultEventArgs.StaticResultType.Status, e);
            int statusErrorNumberValue = (int)GetResult(results, Parameter.Status_ErrorNumber).Value;
            int statusMeasurementTypeValue = (int)GetResult(results, Parameter.Status_MeasurementType).Value;
            int statusProcessStatusValue = (int)GetResult(results, Parameter.Status_ProcessStatus).Value;
            // Only a meter error for the same measurement type as the settings is considered here.
            if (statusErrorNumberValue != (int)CommunicationHandler.MeterInternalErrorType.NoErrors &&
              statusMeasurementTypeValue == (int)_settings.MeasurementType)
            {
              // Since the types match, this suppresses the error only when both are RLN; an RLN
              // status error does not stop an RLN procedure.
              if (statusMeasurementTypeValue != (int)CommunicationHandler.MeasurementType.RLN || 
                (_settings.MeasurementType != CommunicationHandler.MeasurementType.RLN && _settings.MeasurementType != CommunicationHandler.MeasurementType.IEC))
              {
                SetInternalMeterError((CommunicationHandler.MeterInternalErrorType)statusErrorNumberValue);
              }

              _procedureStage = ProcedureStage.CheckingStatusPeriodically;
            }
            else if (statusMeasurementTypeValue == (int)CommunicationHandler.MeasurementType.MonitorMode && statusProcessStatusValue < (int)CommunicationHandler.MeterMonitorStatus.START_TEST_VALID_LNSWAP)
            {
              SetMeterMonitorStatusError((CommunicationHandler.MeterMonitorStatus)statusProcessStatusValue);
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
            // The first refusal retries the initial status request. A second one in a row raises
            // MeasurementParametersCouldNotBeSet but still restarts from Unknown.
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
          // A prepare refusal sets the stage back to StatusCheckFinished, so the next tick resends
          // the prepare frame. After the second refusal the error is set, but the frame is still
          // sent again.
          if (!_parser.IsAcknowledge(e.Data))
          {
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
          else
          {
            _isRetransmitting = false;
            // The prepare has been accepted, so periodic ticks go back to status requests and a
            // queued Start can now be honoured.
            _forcePrepareMeasurementCommand = false;
            _procedureStage = ProcedureStage.CheckingStatusPeriodically;
            TriggerProcedureStage(500);
          }
          break;

        case ProcedureStage.CheckingStatusPeriodically:
          if (!_parser.IsNotAcknowledge(e.Data))
          {
            results = _parser.Parse(StaticResultEventArgs.StaticResultType.Status, e);
            int statusErrorValue = (int)GetResult(results, Parameter.Status_ErrorNumber).Value;
            int statusProcessValue = (int)GetResult(results, Parameter.Status_ProcessStatus).Value;

            // The first meter error after Prepare is raised directly with the meter error type;
            // later ones go through SetInternalMeterError.
            if (statusErrorValue != (int)CommunicationHandler.MeterInternalErrorType.NoErrors)
            {
              if (!_wasMeasurementReadyNotificationSend)
              {
                _wasMeasurementReadyNotificationSend = true;
                TriggerErrorStatusUpdate(new ProcedureErrorEventArgs((CommunicationHandler.MeterInternalErrorType)statusErrorValue));
              }
              else
              {
                SetInternalMeterError((CommunicationHandler.MeterInternalErrorType)statusErrorValue);
              }
              TriggerProcedureStage(400);
            }
            else if ((statusProcessValue == (int)MeterProcessStatus.FUNC_READY) && _triggerMeasurementStart && !_forcePrepareMeasurementCommand)
            {
              _triggerMeasurementStart = false;
              if (_isAborting)
              {
                // Aborted before the start frame was sent: the error is reported and the loop
                // stays in idle polling.
                SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.ProcedureAborted);
                TriggerProcedureStage(400);
              }
              else
              {
                // The next tick sees PreparingMeasurementFinished and sends the start frame 300 ms
                // later.
                _procedureStage = ProcedureStage.PreparingMeasurementFinished;
                SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
                TriggerProcedureStage(300);
              }
            }
            else if ((statusProcessValue == (int)MeterProcessStatus.FUNC_READY) && !_wasMeasurementReadyNotificationSend)
            {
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

        case ProcedureStage.StartingMeasurementInitiated:
          if (!_parser.IsAcknowledge(e.Data))
          {
            if (_isRetransmitting)
            {
              _isRetransmitting = false;
              SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.MeasurementCouldNotBeStarted);
              // After a second refusal of start, StatusCheckFinished makes the next tick send the
              // prepare frame again, and its acknowledge returns the loop to idle polling.
              _procedureStage = ProcedureStage.StatusCheckFinished;
            }
            else
            {
              _isRetransmitting = true;
              // On the first refusal, PreparingMeasurementFinished makes the next tick resend the
              // start frame.
              _procedureStage = ProcedureStage.PreparingMeasurementFinished;
              SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
            }
            TriggerProcedureStage(500);
          }
          else
          {
            _isRetransmitting = false;
            // Marks the measurement as running; the interrupt check and the 51-poll timeout rely
            // on this flag.
            _isProcedureStarted = true;
            _procedureStage = ProcedureStage.StartingMeasurementFinished;
            TriggerProcedureStage(500);
          }
          break;

        case ProcedureStage.CheckingDataAvailabilityInitiated:
          if (!_parser.IsNotAcknowledge(e.Data))
          {
            results = _parser.Parse(StaticResultEventArgs.StaticResultType.Status, e);
            int statusErrorValue = (int)GetResult(results, Parameter.Status_ErrorNumber).Value;
            bool statusDataAvailableValue = (bool)GetResult(results, Parameter.Status_IsNewMeasurementAvailable).Value;
            int statusProcessValue = (int)GetResult(results, Parameter.Status_ProcessStatus).Value;

            //Check for errors
            if (statusErrorValue != (int)CommunicationHandler.MeterInternalErrorType.NoErrors)
            {
              SetInternalMeterError((CommunicationHandler.MeterInternalErrorType)statusErrorValue);
              _procedureStage = ProcedureStage.CheckingStatusPeriodically;
              TriggerProcedureStage(500);
            }
            //Check for interrupt
            else if (_isProcedureStarted && !statusDataAvailableValue && statusProcessValue != (int)MeterProcessStatus.FUNC_STARTED && statusProcessValue != (int)MeterProcessStatus.FUNC_STARTING)
            {
              _procedureStage = ProcedureStage.CheckingStatusPeriodically;
              SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.ProcedureInterrupted);
              _isProcedureStarted = false;
              TriggerProcedureStage(400);
            }
            //Check if data is available for reading
            else if (statusDataAvailableValue)
            {
              _procedureStage = ProcedureStage.ReceivingDataInitiated;
              SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.NoErrors);
              TriggerProcedureStage(500);
            }
            //Check if measurement is still running
            else
            {
              // Still measuring: the next tick polls again and increments the poll counter.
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
          if (!_parser.IsNotAcknowledge(e.Data))
          {
            // Parsed with the measurement type from the settings, and kept until the next Prepare
            // or read.
            _lastMeasurementResult = _parser.Parse(_settings.MeasurementType, e);

            // IEC skips the stop frame and reports at once; other types send stop first.
            if (_measurementType == CommunicationHandler.MeasurementType.IEC)
            {
              _procedureStage = ProcedureStage.EndingMeasurementFinished;
            }
            else
            {
              _procedureStage = ProcedureStage.ReceivingDataFinished;
            }
            TriggerProcedureStage(300);
          }
          else
          {
            TriggerProcedureStage(500);
          }
          break;

        case ProcedureStage.EndingMeasurementInitiated:
          if (!_parser.IsAcknowledge(e.Data))
          {
            // The first stop refusal resends stop. The second sets
            // MeasurementCouldNotBeProperlyFinsihed but still goes on to report the results.
            if (_isRetransmitting)
            {
              _isRetransmitting = false;
              SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.MeasurementCouldNotBeProperlyFinsihed);
              _procedureStage = ProcedureStage.EndingMeasurementFinished;
              TriggerProcedureStage(500);
            }
            else
            {
              _isRetransmitting = true;
              _procedureStage = ProcedureStage.ReceivingDataFinished;
              TriggerProcedureStage(500);
            }
          }
          else
          {
            _isRetransmitting = false;
            _procedureStage = ProcedureStage.EndingMeasurementFinished;
            TriggerProcedureStage(500);
          }
          break;

        // These stages are driven by the timer, so any frame that arrives in them is ignored.
        case ProcedureStage.PreparingMeasurementFinished:
        case ProcedureStage.StartingMeasurementFinished:
        case ProcedureStage.CheckingDataAvailabilityFinished:
        case ProcedureStage.RequestDataReceiving:
        case ProcedureStage.ReceivingDataFinished:
        default:
          break;
      }
    }
    #endregion // Event handlers
    #endregion // Private

    #region Fields
    /// <summary>
    /// Protected so that a derived procedure can keep its own settings object here; Prepare
    /// replaces it.
    /// </summary>
    protected MeasurementSettings _settings;

    /// <summary>
    /// True after one refused command, so the next refusal of the same command raises an error
    /// instead of retrying.
    /// </summary>
    private bool _isRetransmitting;
    /// <summary>
    /// Set by Prepare and cleared only when the meter acknowledges the prepare frame.
    /// </summary>
    private bool _forcePrepareMeasurementCommand;
    /// <summary>
    /// Set by Start. It is cleared when the start is taken up, on any raised error, and when data
    /// polling begins.
    /// </summary>
    private bool _triggerMeasurementStart;

    /// <summary>
    /// Most recent measurement results.
    /// </summary>
    public List<Result> _lastMeasurementResult;

    /// <summary>
    /// Starts at Unknown, so the first tick after Prepare sends the initial status request.
    /// </summary>
    private ProcedureStage _procedureStage = ProcedureStage.Unknown;

    /// <summary>
    /// Number for how many times status was checked.
    /// </summary>
    private int _statusCheckCounter = 0;

    /// <summary>
    /// Value that says if measurement was ready notification was send or not.
    /// </summary>
    private bool _wasMeasurementReadyNotificationSend;

    /// <summary>
    /// Replaced on each TriggerProcedureStage call; only the latest instance drives the next stage.
    /// </summary>
    private TimerHandler _procedureStageDelay;
    #endregion // Fields
  }
}
