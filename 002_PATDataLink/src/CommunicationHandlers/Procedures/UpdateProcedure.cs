/*
 * Drives a meter firmware update over a serial port as a timer-paced state machine. Start checks
 * the info and hex files, takes the two-byte CRC from the info file, subscribes to incoming frames
 * and schedules the first step. Each timer tick (OnProcedureStageDelayTimerElapsed) sends the
 * frame for the current _procedureStage, and each reply (OnSerialPortDataFrameReceived) moves the
 * stage on and schedules the next tick. The sequence runs a status check, an optional meter-mode
 * change with a second status check, initialize update, 249 packages of 512 hex bytes, and then a
 * finish frame carrying the CRC. Progress is reported through StatusUpdate and the end through
 * Completed; failures go through ProcedureError after the procedure detaches from the port and
 * closes the hex file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PATDataLink.CommunicationHandlers.EventArgsHandlers;
using PATDataLink.CommunicationHandlers.ProcedureSettings;
using PATDataLink.MessageFrames;
using PATDataLink.MessageFrames.SendFrames;

namespace PATDataLink.CommunicationHandlers.Procedures {
    /// <summary>
    /// _procedureStage is shared by the timer callback and the frame handler; each side mostly acts
    /// on stages the other one sets, and ReceivingDataInitiated is handled by both.
    /// </summary>
    internal class UpdateProcedure : Procedure {

        /**********************/
        /* Private variables  */
        /**********************/

        private UpdateConfig _updateConfig;
        /// <summary>
        /// Set just before each frame is sent, so the reply handler knows which answer it is
        /// waiting for and the next timer tick knows what to send.
        /// </summary>
        private ProcedureStage _procedureStage;
        /// <summary>
        /// Set after the first rejected finish frame to allow exactly one resend; cleared on
        /// acceptance or on the second rejection.
        /// </summary>
        private bool _isRetransmitting;
        /// <summary>
        /// Bytes at indexes 17 and 18, the last two of the 19-byte info file, passed unchanged to
        /// the finish frame.
        /// </summary>
        private byte[] _infoFileCRCBytes;
        /// <summary>
        /// Open from Start until completion, an error, Dispose or a restart; each package is read
        /// from the stream's current position, so packages go out in file order.
        /// </summary>
        private FileStream _hexFileStream;
        /// <summary>
        /// Reused for every package; 249 × 512 = 127488, the required hex file length, so the file
        /// splits into exactly 249 full packages.
        /// </summary>
        private byte[] _hexFileBuffer;
        /// <summary>
        /// Incremented when a package is sent; it drives both the progress percentage and the check
        /// for the last package.
        /// </summary>
        private int _packagesCounter;
        private SendFrameHandler _frameHandler;


        /**********************/
        /*       Events      */
        /**********************/

        public override event EventHandler<ResultEventArgs> Completed;
        /// <summary>
        /// Carries the Update_Progress percentage as an Int result.
        /// </summary>
        public override event EventHandler<ResultEventArgs> StatusUpdate;
        public override event EventHandler<ProcedureErrorEventArgs> ProcedureError;


        /**********************/
        /*       Objects      */
        /**********************/

        private TimerHandler _procedureStageDelay;


        /**********************/
        /*    Other variables */
        /**********************/

        private int _currentProgress;

        /**********************/
        /* Constructor        */
        /**********************/
        
        internal UpdateProcedure(ISerialPort serialPort, UpdateConfig updateConfig)
            : base(serialPort, CommunicationHandler.MeasurementType.Unknown)
        {
            // The base class gets MeasurementType.Unknown; the config is kept so each Start reads
            // its file paths again.
            _updateConfig = updateConfig;
        }


        /**********************/
        /* Private methods    */
        /**********************/

        private void RaiseProcedureError(ProcedureErrorEventArgs.ProcedureErrorType errorType)
        {
            // Detaching first stops late replies from advancing a stopped procedure; the stream is
            // null-checked because this can run before the hex file was ever opened, as in the
            // missing-file case.
            _serialPort.DataFrameReceived -= OnSerialPortDataFrameReceived;
            _isProcedureStarted = false;
            if (_hexFileStream != null)
            {
                _hexFileStream.Close();
            }

            if (ProcedureError != null)
            {
                ProcedureError(this, new ProcedureErrorEventArgs(errorType));
            }
        }

        /// <summary>
        /// Same teardown as RaiseProcedureError but reports the meter's internal error type; the
        /// close here expects the hex file to have been opened by Start.
        /// </summary>
        private void RaiseInternalMeterError(CommunicationHandler.MeterInternalErrorType internalErrorType)
        {
            _serialPort.DataFrameReceived -= OnSerialPortDataFrameReceived;
            _isProcedureStarted = false;
            _hexFileStream.Close();

            if (ProcedureError != null)
            {
                ProcedureError(this, new ProcedureErrorEventArgs(internalErrorType));
            }
        }

        /// <summary>
        /// Same teardown again, reporting a monitor status value; it also expects the hex file to
        /// be open.
        /// </summary>
        private void RaiseMeterMonitorStatusError(CommunicationHandler.MeterMonitorStatus monitorStatusError)
        {
            _serialPort.DataFrameReceived -= OnSerialPortDataFrameReceived;
            _isProcedureStarted = false;
            _hexFileStream.Close();

            if (ProcedureError != null)
            {
                ProcedureError(this, new ProcedureErrorEventArgs(monitorStatusError));
            }
        }

        /// <summary>
        /// Linear search returning the first result whose Id matches, or null when none does;
        /// callers read .Value directly, so each requested parameter must be present in the parsed
        /// list.
        /// </summary>
        private Result GetResult(List<Result> list, Parameter parameter)
        {
            foreach (Result result in list)
            {
                if (result.Id == parameter)
                {
                    return result;
                }
            }
            return null;
        }


        /**********************/
        /*  Public methods    */
        /**********************/

        /// <summary>
        /// Starts procedure. If it is already started, it will be restarted.
        /// </summary>
        public override void Start()
        {
            // Resetting here makes a restart begin again from package zero and 0% progress.
            _packagesCounter = 0;
            _currentProgress = 0;
            _isProcedureStarted = true;
            // Unknown makes the first timer tick send the initial status request.
            _procedureStage = ProcedureStage.Unknown;

            // File validation
            if ((File.Exists(_updateConfig.InfoFilePath) == false) || (File.Exists(_updateConfig.HexFilePath) == false))
            {
                // _isProcedureStarted was just set to true, but RaiseProcedureError clears it
                // again.
                RaiseProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.Update_FileMissing);
                return;
            }

            FileStream infoFileStream = new FileStream(_updateConfig.InfoFilePath, FileMode.Open, FileAccess.Read);
            // Closing the handle from an earlier run means a restart reopens the hex file at
            // offset 0.
            if (_hexFileStream != null)
            {
                _hexFileStream.Close();
            }
            _hexFileStream = new FileStream(_updateConfig.HexFilePath, FileMode.Open, FileAccess.Read);
            // Exact sizes are required: 19 bytes for the info file and 249 × 512 bytes for the hex
            // file. On a mismatch the info stream is closed here and the hex stream by
            // RaiseProcedureError.
            if ((infoFileStream.Length != 19)
                || (_hexFileStream.Length != 127488))
            {
                infoFileStream.Close();
                RaiseProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.Update_FileIsNotCorrect);
                return;
            }

            byte[] infoFileBuffer = new byte[19];
            _hexFileBuffer = new byte[512]; //For RX-30x
            _packagesCounter = 0;

            //Got Info file CRC
            try
            {
                // Reads the whole 19-byte info file; finally closes the stream even if Read
                // throws.
                infoFileStream.Read(infoFileBuffer, 0, 19);
            }
            finally
            {
                infoFileStream.Close();
            }
            // Copied in file order: index 17 first, then 18.
            _infoFileCRCBytes = new byte[2];
            _infoFileCRCBytes[0] = infoFileBuffer[17];
            _infoFileCRCBytes[1] = infoFileBuffer[18];


            // File validated, start communication
            // Attempt to establish a connection to the meter
            _serialPort.DataFrameReceived -= OnSerialPortDataFrameReceived;
            // Removing before adding keeps exactly one subscription when Start is called again on
            // the same instance.
            _serialPort.DataFrameReceived += OnSerialPortDataFrameReceived;
            // With the stage at Unknown, the first tick 100 ms later sends the status request.
            TriggerProcedureStage(100);
        }

        public override void Dispose()
        {
            // Base cleanup runs first; the hex stream is closed only if it was opened.
            base.Dispose();
            if (_hexFileStream != null)
            {
                _hexFileStream.Close();
            }
        }

        /// <summary>
        /// Resets any earlier timer and starts a fresh one for each step; the delays chosen by
        /// callers pace the meter: 50 ms between packages, 200 ms to 3000 ms around mode and status
        /// changes.
        /// </summary>
        private void TriggerProcedureStage(int delayInMiliseconds)
        {
            if (_procedureStageDelay != null)
            {
                _procedureStageDelay.Reset();
            }

            _procedureStageDelay = new TimerHandler(delayInMiliseconds, -1);
            _procedureStageDelay.TimerElapsed += OnProcedureStageDelayTimerElapsed;
            _procedureStageDelay.Start();
        }

        private void OnProcedureStageDelayTimerElapsed(object sender, EventArgs e)
        {
            // Detaching means this timer's later elapses won't repeat the step just taken.
            _procedureStageDelay.TimerElapsed -= OnProcedureStageDelayTimerElapsed;

            SendDataFrameBuilder dataFrameBuilder = new SendDataFrameBuilder();

            // Each case builds its frame, sets the stage it will wait for, then sends; the stage
            // is set before sending so a quick reply is matched against the new stage.
            switch (_procedureStage)
            {
                case ProcedureStage.Unknown:
                    // Start procedure
                    // Request 'Status' to determine meter status and measurement type
                    _frameHandler = new SendFrameHandler(FrameType.Status);
                    _frameHandler.DataFrame = dataFrameBuilder.StatusFrame();
                    _procedureStage = ProcedureStage.BeginProcedureStatusCheckInitiated;
                    _serialPort.SendMessageFrame(_frameHandler);
                    break;

                // Reached after a status check finds the meter in SoftwareUpdate mode; the reply
                // is expected in StartingMeasurementInitiated.
                case ProcedureStage.StatusCheckFinished:
                    // Status check finished. Meter is now in Update mode.
                    // Request 'Initialize Update' to begin the firmware update process
                    _frameHandler = new SendFrameHandler(FrameType.InitializeUpdate);
                    _frameHandler.DataFrame = dataFrameBuilder.InitializeUpdateFrame();
                    _procedureStage = ProcedureStage.StartingMeasurementInitiated;
                    _serialPort.SendMessageFrame(_frameHandler);
                    break;

                // Leads to ChangingMeterModeFinished and then a second status check before the
                // update starts.
                case ProcedureStage.MeterModeChangeRequired:
                    // Request 'Change Meter Mode' to Software Update Mode
                    _frameHandler = new SendFrameHandler(FrameType.MeterModeChange);
                    _frameHandler.DataFrame = dataFrameBuilder.ChangeMeterModeFrame(CommunicationHandler.MeterMode.SoftwareUpdate);
                    _procedureStage = ProcedureStage.ChangingMeterModeInitiated;
                    _serialPort.SendMessageFrame(_frameHandler);
                    break;

                case ProcedureStage.ChangingMeterModeFinished:
                    // Changing meter mode finished. Meter should now be in Update Mode
                    // Request 'Status' to determine meter status and measurement type
                    _frameHandler = new SendFrameHandler(FrameType.Status);
                    _frameHandler.DataFrame = dataFrameBuilder.StatusFrame();
                    _procedureStage = ProcedureStage.StatusCheckInitiated;
                    _serialPort.SendMessageFrame(_frameHandler);
                    break;

                case ProcedureStage.StartingMeasurementFinished:
                // The reply handler leaves the stage at ReceivingDataInitiated after an ACK for a
                // non-final package, so this shared branch sends the next package.
                case ProcedureStage.ReceivingDataInitiated:
                    // Send data package via "Update Package" message  
                    _frameHandler = new SendFrameHandler(FrameType.UpdatePackage);

                    //Reading next 512 bytes of HEX file and preparing HEX File Binary Update Message (in SendDataFrameBuilder)
                    _hexFileStream.Read(_hexFileBuffer, 0, _hexFileBuffer.Length); // ==> For RX-30x in Update mode, packages are using 512 byte blocks (_hexFileBuffer)
                    //Counting sent packages --> Meter requires 249 packages to proceed further (there is a few seconds delay which device uses to write into Flash memory).
                    _packagesCounter++;

                    // Example: after package 3, 3/249 × 100 = 1.2, giving 1; after package 249 it
                    // is exactly 100.
                    int newProgress = (int)((_packagesCounter / 249f) * 100);
                    // Only a change in the whole-number percentage raises StatusUpdate, so 249
                    // packages produce about 100 events, not 249.
                    if (_currentProgress != newProgress)
                    {
                        _currentProgress = newProgress;
                        if (StatusUpdate != null)
                        {
                            ResultEventArgs progressResults = new ResultEventArgs(CommunicationHandler.MeasurementType.Unknown);
                            progressResults.Parameters.Add(
                                new Result(
                                    Parameter.Update_Progress, 
                                    ResultType.Int, 
                                    UnitType.NoUnit,
                                    _currentProgress
                                )
                            );
                            StatusUpdate(this, progressResults);
                        }
                    }

                    _frameHandler.DataFrame = dataFrameBuilder.UpdatePackageFrame(_hexFileBuffer);
                    // The stage stays ReceivingDataInitiated while the ACK for this package is
                    // awaited.
                    _procedureStage = ProcedureStage.ReceivingDataInitiated;
                    _serialPort.SendMessageFrame(_frameHandler);
                    break;

                case ProcedureStage.ReceivingDataFinished:

                    // Send "Finish Update" message with CRC to finish and validate CRC of transfered file 
                    _frameHandler = new SendFrameHandler(FrameType.FinishUpdate);
                    // Also reached a second time when the first finish frame was rejected; the
                    // same CRC bytes are resent.
                    _frameHandler.DataFrame = dataFrameBuilder.FinishUpdateFrame(_infoFileCRCBytes);
                    _procedureStage = ProcedureStage.ReturningToMonitorModeInitiated;
                    _serialPort.SendMessageFrame(_frameHandler);
                    break;

                case ProcedureStage.ReturningToMonitorModeFinished:
                    // End of a successful run: stop listening, release the hex file, then signal
                    // Completed with an empty result set.
                    _serialPort.DataFrameReceived -= OnSerialPortDataFrameReceived;
                    _hexFileStream.Close();

                    if (Completed != null)
                    {
                        Completed(this, new ResultEventArgs(CommunicationHandler.MeasurementType.Unknown));
                    }
                    break;
            }
        }

        protected override void OnSerialPortDataFrameReceived(object sender, PATSerialPortFrameEventArgs e)
        {
            List<Result> resultList;
            int errorNumber;
            int measurementType;
            int meterMode;
            int processStatus;

            switch (_procedureStage)
            {
                // StatusCheck #1
                case ProcedureStage.BeginProcedureStatusCheckInitiated:
                    // A NACK to the status request changes no stage and schedules no timer, so the
                    // procedure waits for another frame.
                    if (_parser.IsNotAcknowledge(e.Data))
                        return;

                    resultList = _parser.Parse(StaticResultEventArgs.StaticResultType.Status, e);

                    // Error conditions
                    errorNumber = (int)GetResult(resultList, Parameter.Status_ErrorNumber).Value;
                    measurementType = (int) GetResult(resultList, Parameter.Status_MeasurementType).Value;
                    meterMode = (int) GetResult(resultList, Parameter.Status_MeterMode).Value;
                    processStatus = (int) GetResult(resultList, Parameter.Status_ProcessStatus).Value;

                    // Not in update mode
                    // Change to update mode
                    if (meterMode != (int)CommunicationHandler.MeterMode.SoftwareUpdate)
                    {
                        // Not an error yet: the mode change path finishes with a second status
                        // check in StatusCheckInitiated.
                        _procedureStage = ProcedureStage.MeterModeChangeRequired;
                        TriggerProcedureStage(200);
                        break;
                    }

                    // All ok
                    _procedureStage = ProcedureStage.StatusCheckFinished;
                    // Waits 2000 ms before sending Initialize Update.
                    TriggerProcedureStage(2000);
                    break;

                // StatusCheck #2 (before sending binary .hex data)
                case ProcedureStage.StatusCheckInitiated:
                    // Second status check; here a wrong mode is fatal instead of requesting
                    // another change, so each run tries at most one mode change.
                    if (_parser.IsNotAcknowledge(e.Data))
                        return;

                    resultList = _parser.Parse(StaticResultEventArgs.StaticResultType.Status, e);

                    // Error conditions
                    errorNumber = (int)GetResult(resultList, Parameter.Status_ErrorNumber).Value;
                    measurementType = (int)GetResult(resultList, Parameter.Status_MeasurementType).Value;
                    meterMode = (int)GetResult(resultList, Parameter.Status_MeterMode).Value;
                    processStatus = (int)GetResult(resultList, Parameter.Status_ProcessStatus).Value;

                    // Meter is not in the update mode
                    if (meterMode != (int)CommunicationHandler.MeterMode.SoftwareUpdate)
                    {
                        RaiseProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.Update_UpdateModeCouldNotBeAquired);
                        break;
                    }

                    // All ok
                    _procedureStage = ProcedureStage.StatusCheckFinished;
                    TriggerProcedureStage(2000);
                    break;

                case ProcedureStage.ChangingMeterModeInitiated:
                    // Any reply other than an ACK ends the procedure.
                    if (_parser.IsAcknowledge(e.Data))
                    {
                        _procedureStage = ProcedureStage.ChangingMeterModeFinished;
                        // Waits 3000 ms before checking the status again.
                        TriggerProcedureStage(3000);
                        break;
                    }

                    RaiseProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.Update_UpdateModeCouldNotBeAquired);
                    break;

                case ProcedureStage.StartingMeasurementInitiated:
                    // ACK to Initialize Update; the first package follows 200 ms later.
                    if (_parser.IsAcknowledge(e.Data))
                    {
                        _procedureStage = ProcedureStage.StartingMeasurementFinished;
                        TriggerProcedureStage(200);
                        break;
                    }

                    RaiseProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.Update_UpdateModeCouldNotBeAquired);
                    break;

                case ProcedureStage.ReceivingDataInitiated:
                    if (_parser.IsAcknowledge(e.Data))
                    {
                        // If there are more packages, repeat sending package command
                        if (_packagesCounter < 249)
                        {
                            _procedureStage = ProcedureStage.ReceivingDataInitiated;
                        }
                        // If last package was sent, send the finish update command (with CRC)
                        else
                        {
                            _procedureStage = ProcedureStage.ReceivingDataFinished;
                        }

                        TriggerProcedureStage(50);
                        break;
                    }

                    // Any reply other than an ACK to a package aborts; packages are not retried
                    // individually.
                    RaiseProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.Update_PackageTransferError);
                    break;

                case ProcedureStage.ReturningToMonitorModeInitiated:
                    if (_parser.IsAcknowledge(e.Data))
                    {
                        // A successful finish clears the retry flag so a later run starts with a
                        // fresh retry.
                        _isRetransmitting = false;
                        _procedureStage = ProcedureStage.ReturningToMonitorModeFinished;
                        TriggerProcedureStage(2000);
                        break;
                    }

                    // First NACK received, try to finish again
                    if (_isRetransmitting == false)
                    {
                        _isRetransmitting = true;
                        // The retry resends only the finish frame, not the packages.
                        _procedureStage = ProcedureStage.ReceivingDataFinished;
                        TriggerProcedureStage(50);
                        break;
                    }

                    // Second rejection: the flag is cleared before the error is raised.
                    _isRetransmitting = false;
                    RaiseProcedureError(ProcedureErrorEventArgs.ProcedureErrorType.Update_UpdateCouldNotBeFinished);
                    break;

            }
        }
    }
}
