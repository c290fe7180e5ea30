/*
 * Base class for one meter measurement procedure that talks to the meter over a serial port. The
 * first construction builds the status, stop, start and read send-frame handlers and a
 * received-message parser, all held in static fields. Each instance keeps its own port,
 * measurement type and started and in-progress flags. Abort and Dispose detach the data-frame
 * handler from the port. The error setters raise ProcedureError only when the error type differs
 * from the last one reported.
 */
using System;
using System.Collections.Generic;
using PATDataLink.CommunicationHandlers.Exceptions;
using PATDataLink.MessageFrames.SendFrames;
using PATDataLink.MessageFrames;
using PATDataLink.CommunicationHandlers.Parsers;
using System.Threading;
using PATDataLink.CommunicationHandlers.EventArgsHandlers;
using PATDataLink.CommunicationHandlers.ProcedureSettings;





namespace PATDataLink.CommunicationHandlers.Procedures
{
    /// <summary>
    /// Every public and protected member is virtual, so a derived procedure can replace the start,
    /// abort, error and frame-handling steps while keeping the shared frames and flags.
    /// </summary>
    internal class Procedure : IDisposable
    {

        /// <summary>
        /// Stages mostly come in Initiated/Finished pairs, some with a periodic-check or Required
        /// stage between them; Updating and Unknown stand alone.
        /// </summary>
        internal enum ProcedureStage
        {
            Unknown,

            BeginProcedureStatusCheckInitiated,
            BeginProcedureStatusCheckFinished,

            ReturnToMonitorModeRequired,
            ReturningToMonitorModeInitiated,
            ReturningToMonitorModeFinished,

            StatusCheckInitiated,
            StatusCheckFinished,

            PreparingMeasurementInitiated,
            CheckingStatusPeriodically,
            PreparingMeasurementFinished,

            StartingMeasurementInitiated,
            StartingMeasurementFinished,

            CheckingDataAvailabilityInitiated,
            CheckingDataAvailabilityFinished,

            RequestDataReceiving,
            ReceivingDataInitiated,
            ReceivingDataFinished,

            EndingMeasurementInitiated,
            CheckingProcedureStopedStatusPeriodically,
            EndingMeasurementFinished,

            LeavingMeasurementModeInitiated,
            LeavingMeasurementModeFinished,

            RetrievingAdditionalErrorInformationInitiated,
            RetrievingAdditionalErrorInformationFinished,

            MeterModeChangeRequired,
            ChangingMeterModeInitiated,
            ChangingMeterModeFinished,

            Updating,
        }


        /// <summary>
        /// Explicit values 0 to 9, so casting a status number from 0 to 9 to this enum gives the
        /// named member.
        /// </summary>
        internal enum MeterProcessStatus
        {
            FUNC_IDLE = 0,
            FUNC_BUSY = 1,
            FUNC_INITING = 2,
            FUNC_INIT_ERROR = 3,
            FUNC_READY = 4,
            FUNC_STARTING = 5,
            FUNC_NOT_STARTED = 6,
            FUNC_STARTED = 7,
            FUNC_STOPPING = 8,
            FUNC_STOPPED = 9
        };


        protected ISerialPort _serialPort;

        /// <summary>
        /// Static, so every Procedure instance sends through the same handler objects; the
        /// constructor fills each one only while it is still null.
        /// </summary>
        protected static SendFrameHandler _statusFrameHandler;
        protected static SendFrameHandler _stopMeasurementFrameHandler;
        protected static SendFrameHandler _startMeasurementFrameHandler;
        protected static SendFrameHandler _readMeasurementFrameHandler;
        protected static ReceivedMessageParser _parser;
        /// <summary>
        /// Per-instance handlers, not shared between procedures like the static ones above.
        /// </summary>
        protected SendFrameHandler _frameHandler;
        protected SendFrameHandler _prepareMeasurementFrameHandler;


        /// <summary>
        /// Stays Unknown only until the constructor overwrites it with the type passed in.
        /// </summary>
        protected CommunicationHandler.MeasurementType _measurementType = CommunicationHandler.MeasurementType.Unknown;


        //Currently active measurement type  
        public CommunicationHandler.MeasurementType CurrentMeasurementType
        {
            get { return _measurementType; }
        }
        //Form started procedure 
        protected bool _isProcedureStarted;
        /// <summary>
        /// Set by Start and cleared by Abort; a second Start before Abort throws.
        /// </summary>
        public bool IsProcedureStarted
        {
            get
            {
                return _isProcedureStarted;
            }
        }
        //Procedure is really in progress
        protected bool _isProcedureInProgress;
        /// <summary>
        /// In this class only Prepare sets this, and nothing here clears it.
        /// </summary>
        public bool IsProcedureInProgress
        {
            get
            {
                return _isProcedureInProgress;
            }
        }

        protected bool _isAborting;
        public bool IsAborting
        {
            get { return _isAborting; }
        }

        protected bool _isDisposing;

        /// <summary>
        /// Virtual events; handlers attached here are invoked only by this class's own raise calls.
        /// </summary>
        public virtual event EventHandler<ResultEventArgs> Completed;


        public virtual event EventHandler<ResultEventArgs> StatusUpdate;


        public virtual event EventHandler<ProcedureErrorEventArgs> ProcedureError;


        protected ManualResetEvent _disposedManualResetEvent = new ManualResetEvent(false);

        protected ProcedureErrorEventArgs.ProcedureErrorType _statusError;



        /// <summary>
        /// Keeps the port and type. For example, the first instance built creates four frame
        /// handlers and the parser, and later instances reuse them unchanged.
        /// </summary>
        public Procedure(ISerialPort serialPort, CommunicationHandler.MeasurementType type)
        {
            _serialPort = serialPort;
            _measurementType = type;

            // One builder supplies the data frame for each handler that still needs creating.
            SendDataFrameBuilder sendDataFrameBuilder = new SendDataFrameBuilder();

            // Each static handler is built once; later constructions skip these blocks.
            if(_statusFrameHandler == null)
            {
                _statusFrameHandler = new SendFrameHandler(FrameType.Status);
                _statusFrameHandler.DataFrame = sendDataFrameBuilder.StatusFrame();
            }
            if(_stopMeasurementFrameHandler == null)
            {
                _stopMeasurementFrameHandler = new SendFrameHandler(FrameType.StopMeasurement);
                _stopMeasurementFrameHandler.DataFrame = sendDataFrameBuilder.StopMeasurementFrame();
            }
            if(_startMeasurementFrameHandler == null)
            {
                _startMeasurementFrameHandler = new SendFrameHandler(FrameType.StartMeasurement);
                _startMeasurementFrameHandler.DataFrame = sendDataFrameBuilder.StartMeasurementFrame();
            }
            if(_readMeasurementFrameHandler == null)
            {
                _readMeasurementFrameHandler = new SendFrameHandler(FrameType.ReadMeasurement);
                _readMeasurementFrameHandler.DataFrame = sendDataFrameBuilder.ReadMeasurementFrame();
            }

            if (_parser == null)
            {
                _parser = new ReceivedMessageParser();
            }
        }
        /// <summary>
        /// Only marks the procedure in progress; settings is not read here.
        /// </summary>
        public virtual void Prepare(MeasurementSettings settings)
        {

            _isProcedureInProgress = true;

        }

        /// <summary>
        /// Guards against a second start: the flag stays true until Abort clears it, so Start,
        /// Start again throws ProcedureAlreadyInProgressException.
        /// </summary>
        public virtual void Start()
        {
            if(_isProcedureStarted)
            {
                throw new ProcedureAlreadyInProgressException();
            }
            _isProcedureStarted = true;
        }

        /// <summary>
        /// In this class this overload always throws.
        /// </summary>
        public virtual void Start(MeasurementSettings settings)
        {
            throw new Exception("Use only for RCD measurements");
        }

        /// <summary>
        /// Detaches from the port first so no later frame reaches the handler, then reports
        /// ProcedureAborted, then clears the started flag so Start can run again.
        /// </summary>
        public virtual void Abort()
        {
            _serialPort.DataFrameReceived -= OnSerialPortDataFrameReceived;

            if (ProcedureError != null)
            {
                // Raised directly rather than through the error setters, so an abort is reported
                // even when the last error type matches.
                ProcedureError(this, new ProcedureErrorEventArgs(ProcedureErrorEventArgs.ProcedureErrorType.ProcedureAborted));
            }

            _isProcedureStarted = false;
        }

        /// <summary>
        /// Only detaches the frame handler; the null check lets Dispose run when no port was given.
        /// </summary>
        public virtual void Dispose()
        {

            if (_serialPort != null)
            {
                _serialPort.DataFrameReceived -= OnSerialPortDataFrameReceived;
            }
        }

        /// <summary>
        /// Linear scan returning the first result whose Id matches. For example, with ids [A, B, B]
        /// and parameter B it returns the item at index 1; with an empty list or no match it
        /// returns null.
        /// </summary>
        protected Result GetResult(List<Result> list, Parameter parameter)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Id == parameter)
                {
                    return list[i];
                }
            }
            return null;
        }


        #region Process Error Functions

        /// <summary>
        /// Raises at most once per run of equal error types: calling with type X twice raises one
        /// event, and X, Y, X raises three. The procedure state is reported as Unknown.
        /// </summary>
        protected virtual void SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType errorType)
        {
            ProcedureErrorEventArgs args = new ProcedureErrorEventArgs(errorType);
            args.ErrorProcedureState = CommunicationHandler.ProcedureState.Unknown;
            if (_statusError != args.ErrorType)
            {
                _statusError = args.ErrorType;
                TriggerErrorStatusUpdate(args);
            }
        }

        /// <summary>
        /// Same deduplication, keyed on the ErrorType the event args derive from the internal meter
        /// error.
        /// </summary>
        protected virtual void SetInternalMeterError(CommunicationHandler.MeterInternalErrorType internalErrorType)
        {
            ProcedureErrorEventArgs args = new ProcedureErrorEventArgs(internalErrorType);

            args.ErrorProcedureState = CommunicationHandler.ProcedureState.Unknown;
            if (_statusError != args.ErrorType)
            {
                _statusError = args.ErrorType;
                TriggerErrorStatusUpdate(args);
            }
        }

        /// <summary>
        /// Same deduplication, keyed on the ErrorType the event args derive from the monitor
        /// status.
        /// </summary>
        protected virtual void SetMeterMonitorStatusError(CommunicationHandler.MeterMonitorStatus monitorStatusError)
        {
            ProcedureErrorEventArgs args = new ProcedureErrorEventArgs(monitorStatusError);
            args.ErrorProcedureState = CommunicationHandler.ProcedureState.Unknown;
            if (_statusError != args.ErrorType)
            {
                _statusError = args.ErrorType;
                TriggerErrorStatusUpdate(args);
            }
        }

        /// <summary>
        /// Same as the one-argument form, but the caller's procedure state is passed on instead of
        /// Unknown.
        /// </summary>
        protected virtual void SetProcedureError(ProcedureErrorEventArgs.ProcedureErrorType errorType, CommunicationHandler.ProcedureState procedureState)
        {
            ProcedureErrorEventArgs args = new ProcedureErrorEventArgs(errorType);
            args.ErrorProcedureState = procedureState;
            if (_statusError != args.ErrorType)
            {
                _statusError = args.ErrorType;
                TriggerErrorStatusUpdate(args);
            }
        }

        protected virtual void SetInternalMeterError(CommunicationHandler.MeterInternalErrorType internalErrorType, CommunicationHandler.ProcedureState procedureState)
        {
            ProcedureErrorEventArgs args = new ProcedureErrorEventArgs(internalErrorType);
            args.ErrorProcedureState = procedureState;
            if (_statusError != args.ErrorType)
            {
                _statusError = args.ErrorType;
                TriggerErrorStatusUpdate(args);
            }
        }

        protected virtual void SetMeterMonitorStatusError(CommunicationHandler.MeterMonitorStatus monitorStatusError, CommunicationHandler.ProcedureState procedureState)
        {
            ProcedureErrorEventArgs args = new ProcedureErrorEventArgs(monitorStatusError);
            args.ErrorProcedureState = procedureState;
            if (_statusError != args.ErrorType)
            {
                _statusError = args.ErrorType;
                TriggerErrorStatusUpdate(args);
            }
        }


        /// <summary>
        /// Single point that raises ProcedureError for the setters; with no subscribers the error
        /// is dropped, though _statusError was already updated.
        /// </summary>
        protected virtual void TriggerErrorStatusUpdate(ProcedureErrorEventArgs args)
        {
            if (ProcedureError != null)
            {
                ProcedureError(this, args);
            }
        }

        #endregion Process Error Functions

        /// <summary>
        /// Removes itself from DataFrameReceived, so one subscription handles a single frame.
        /// </summary>
        protected virtual void OnSerialPortDataFrameReceived(object sender, PATSerialPortFrameEventArgs e)
        {
            _serialPort.DataFrameReceived -= OnSerialPortDataFrameReceived;
        }
    }
}
