/*
 * Sits between a Windows Forms UI and a meter on a serial link, running one procedure object at a
 * time over a single shared port. Methods that begin a new procedure open the port, then detach,
 * abort and dispose the current procedure unless it can be kept. They reset the port's timeout
 * hooks, build the new procedure, wire its Completed, StatusUpdate and ProcedureError events to
 * the Invoke methods, and prepare or start it. The Invoke methods log each event and forward it to
 * this class's public events, switching to the parent form's thread when called from another
 * thread. Serial port errors abort and drop the current procedure and surface as ProcedureError;
 * closing the parent form or calling Dispose aborts the running procedure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

using PATDataLink.CommunicationHandlers.EventArgsHandlers;
using PATDataLink.CommunicationHandlers.ProcedureSettings;
using PATDataLink.CommunicationHandlers.Procedures;
using PATDataLink.MessageFrames.SendFrames;

namespace PATDataLink.CommunicationHandlers
{
	/// <summary>
	/// Holds at most one procedure in _executingProcedure. Each public method that installs a new
	/// one first removes the forwarding handlers from the old one, then aborts and disposes it, so
	/// events the old procedure raises while aborting never reach this class's subscribers.
	/// </summary>
	public class CommunicationHandler : IDisposable
	{
		#region Private Members

		internal delegate void ActionHandler();
		/// <summary>
		/// Used with Control.Invoke to run the Raise methods on the form's thread; its plain
		/// EventArgs parameter lets one delegate type carry both ResultEventArgs and
		/// ProcedureErrorEventArgs, which each Raise method casts back.
		/// </summary>
		private delegate void InvokeDelegate(object sender, EventArgs args);

		/// <summary>
		/// Created once in the constructor and handed to every procedure, so port settings one
		/// procedure changes stay until the next start method resets them.
		/// </summary>
		private ISerialPort _serialPort;
		/// <summary>
		/// Null when no procedure exists; an aborted procedure stays here until it is replaced,
		/// disposed in Dispose, or dropped by OnParentClosing or InvokeSerialCommunicationError.
		/// </summary>
		private Procedure _executingProcedure = null;

		/// <summary>
		/// Supplies the Closing event that stops a running procedure, and the thread on which the
		/// public events are raised.
		/// </summary>
		private Form _parent;

		/// <summary>
		/// Starts as Default and changes only in ChangeMeterModeCompleted, from the value the
		/// meter-mode procedure reports.
		/// </summary>
		private MeterMode _meterMode;

		#endregion

		#region Enumerations

		/// <summary>
		/// Codes 0x07 to 0x0C have no member here; 0x0F stands for the no-error case.
		/// </summary>
		internal enum MeterInternalErrorType
		{
			VoltageOnTerminals = 0x01,
			Fuse200mAIsDamaged = 0x02,
			Fuse16AIsDamaged = 0x03,
			RPEIsOverheated = 0x04,
			RPEIsNotProperlyConnected = 0x05,
			PECurrentDetected = 0x06,
			E1CriticalError_ServiceRequired = 0x0D,
			E2CriticalError_ServiceRequired = 0x0E,
			NoErrors = 0x0F
		}

		public enum ProcedureState
		{
			Unknown = 0,
			Preparing,
			Starting,
			Running,
			Finished
		}

		public enum MeterMode
		{
			/// <summary>
			/// -1 lies outside the byte codes the other members use, so it cannot match a value
			/// read from the meter.
			/// </summary>
			Unknown = -1,
			Default = 0x00,
			Locked1 = 0x01,
			Locked2 = 0x02,
			SoftwareUpdate = 0x03
		}

		/// <summary>
		/// Only RLN through RCDIEC have a case in the PrepareMeasurement switch; MonitorMode is
		/// what a running MonitorReadingProcedure reports, and Unknown is what
		/// CurrentMeasurementType returns when nothing is running.
		/// </summary>
		public enum MeasurementType
		{
			RLN = 0x01,
			RPE = 0x02,
			RISO = 0x03,
			ISUB = 0x04,
			IPE = 0x05,
			IDELTA = 0x06,
			IT = 0x07,
			S = 0x08,
			HV = 0x09,
			RCD = 0x0A,
			RCDIEC = 0x0B,
			MonitorMode = 0x00,
			ICLAMP = 0x60,
			IEC = 0x61,
			VisualInspection = 0x62,
			Unknown = 0x63
		}

		public enum MeterMonitorStatus
		{
			START_TEST_INVALID = 0x01,
			START_TEST_ULN_INVALID = 0x02,
			START_TEST_F_INVALID = 0x03,
			START_TEST_UNPE_INVALID = 0x04,
			START_TEST_IPE_INVALID = 0x05,
			START_TEST_COEFS_CRC_INVALID = 0x06,
			START_TEST_VALID_LNSWAP = 0x0E,
			START_TEST_VALID = 0x0F
		}

		// The IEC value the meter reports while the IEC test still has steps to go; any other value ends the test
		internal enum IEC
		{
			PATReadedFinish = 1
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Passes straight through to the port; the start methods reset TimeoutAction,
		/// CRCInvalidAction and PossibleTimeout but leave this flag as set.
		/// </summary>
		public bool IsTimeoutDisabled
		{
			get { return _serialPort.IsTimeoutDisabled; }
			set { _serialPort.IsTimeoutDisabled = value; }
		}

		/// <summary>
		/// Logger is static, so this switch affects logging for every instance, not just this one.
		/// </summary>
		public bool IsLoggerEnabled
		{
			get
			{
				return Logger.IsLoggerEnabled;
			}
			set
			{
				Logger.IsLoggerEnabled = value;
			}
		}

		/// <summary>
		/// Returns Unknown both when there is no procedure and when the current one is no longer in
		/// progress, so a finished RLN procedure reads as Unknown.
		/// </summary>
		public MeasurementType CurrentMeasurementType
		{
			get
			{
				if (_executingProcedure != null)
				{
					if (_executingProcedure.IsProcedureInProgress)
					{
						return _executingProcedure.CurrentMeasurementType;
					}
				}
				return MeasurementType.Unknown;
			}
		}

		#endregion

		#region Events

		/// <summary>
		/// Raised on the parent form's thread when the procedure reports from another thread; the
		/// sender is always this handler, not the procedure.
		/// </summary>
		public event EventHandler<ResultEventArgs> ProcedureCompleted = null;
		public event EventHandler<ResultEventArgs> ProcedureStatusUpdate = null;
		public event EventHandler<ProcedureErrorEventArgs> ProcedureError = null;

		#endregion

		#region Constructor

		/// <summary>
		/// The parent must be non-null, since its Closing event is subscribed at once; opening the
		/// port waits until the first procedure starts.
		/// </summary>
		public CommunicationHandler(Form parent, DataLinkSettings dataLinkSettings)
		{
			Logger.CleanupLog(2);

			_parent = parent;
			_parent.Closing += new CancelEventHandler(OnParentClosing);

			_meterMode = MeterMode.Default;

			_serialPort = new PATSerialPort(dataLinkSettings);
			// Any error the port reports goes through InvokeSerialCommunicationError, which drops
			// the current procedure before reporting the error.
			_serialPort.CommunicationErrorOccured += new EventHandler<PATSerialPortErrorEventArgs>(InvokeSerialCommunicationError);

			Logger.LogInfo(DateTime.Today.ToShortDateString() + " - Log session started");
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Static, so the UI can write to the same log without an instance; the prefix marks these
		/// lines as coming from the UI.
		/// </summary>
		public static void LogExternalInfo(string information)
		{
			Logger.LogInfo("        UI: " + information);
		}

		/// <summary>
		/// Works on a file only and does not touch the port or the current procedure.
		/// </summary>
		public List<Result> ParseFirmwareInformationFile(string path)
		{
			Parsers.FileParser parser = new Parsers.FileParser();
			return parser.ParseFirmwareInformationFile(path);
		}

		/// <summary>
		/// Like the other start methods, but the new procedure also has ChangeMeterModeCompleted
		/// attached, which records the mode the meter reports back.
		/// </summary>
		public void ChangeMeterModeProcedure(MeterMode meterMode)
		{
			try
			{
				Logger.LogInfo("    (01B) - ChangeMeterModeProcedure");

				// If the port cannot be opened the current procedure is left untouched and the
				// failure is reported as ProcedureError, which first aborts and drops it.
				if (!_serialPort.OpenPort())
				{
					InvokeSerialCommunicationError(this, new PATSerialPortErrorEventArgs(PATSerialPortErrorEventArgs.PATSerialPortErrorType.SerialPortCouldNotBeOpened));
					return;
				}
				if (_executingProcedure != null)
				{
					// Handlers are removed with new delegate instances; this works because
					// delegate equality compares target and method, so these match the ones added
					// earlier.
					_executingProcedure.Completed -= new EventHandler<ResultEventArgs>(InvokeProcedureCompleted);
					_executingProcedure.StatusUpdate -= new EventHandler<ResultEventArgs>(InvokeProcedureStatusUpdate);
					_executingProcedure.ProcedureError -= new EventHandler<ProcedureErrorEventArgs>(InvokeProcedureError);

					_executingProcedure.Abort();
					_executingProcedure.Dispose();
					_executingProcedure = null;
				}

				// Clears whatever timeout and CRC callbacks the previous procedure left on the
				// shared port and restores the timeout value to 4000 before the next procedure
				// uses it.
				_serialPort.TimeoutAction = null;
				_serialPort.CRCInvalidAction = null;
				_serialPort.PossibleTimeout = 4000;

				_executingProcedure = new MeterModeProcedure(_serialPort, meterMode);
				// Added before InvokeProcedureCompleted, and multicast delegates run in the order
				// added, so _meterMode is already updated when subscribers hear of completion.
				_executingProcedure.Completed += new EventHandler<ResultEventArgs>(ChangeMeterModeCompleted);
				_executingProcedure.Completed += new EventHandler<ResultEventArgs>(InvokeProcedureCompleted);
				_executingProcedure.StatusUpdate += new EventHandler<ResultEventArgs>(InvokeProcedureStatusUpdate);
				_executingProcedure.ProcedureError += new EventHandler<ProcedureErrorEventArgs>(InvokeProcedureError);

				_executingProcedure.Start();

				Logger.LogInfo("    (01E) - ChangeMeterModeProcedure");
			}
			catch (Exception e)
			{
				Logger.LogInfo(e.ToString() + "\n" + e.StackTrace);
			}
		}

		/// <summary>
		/// Creates and prepares a procedure for the given type without starting it;
		/// StartMeasurement() then starts it.
		/// </summary>
		public void PrepareMeasurement(MeasurementSettings settings)
		{
			try
			{
				Logger.LogInfo("    (02B) - PrepareMeasurement");

				if (!_serialPort.OpenPort())
				{
					InvokeSerialCommunicationError(this, new PATSerialPortErrorEventArgs(PATSerialPortErrorEventArgs.PATSerialPortErrorType.SerialPortCouldNotBeOpened));
					return;
				}
				if (_executingProcedure != null)
				{
					// An existing procedure is kept and only prepared again when it is in
					// progress, not yet started, and of the same type; for example a second RPE
					// prepare before start reuses the RPE procedure, while an RLN prepare replaces
					// it.
					if (_executingProcedure.IsProcedureInProgress &&
						!_executingProcedure.IsProcedureStarted &&
						settings.MeasurementType == _executingProcedure.CurrentMeasurementType)
					{
						_executingProcedure.Prepare(settings);
						return;
					}
					_executingProcedure.Completed -= new EventHandler<ResultEventArgs>(InvokeProcedureCompleted);
					_executingProcedure.StatusUpdate -= new EventHandler<ResultEventArgs>(InvokeProcedureStatusUpdate);
					_executingProcedure.ProcedureError -= new EventHandler<ProcedureErrorEventArgs>(InvokeProcedureError);

					_executingProcedure.Abort();
					_executingProcedure.Dispose();
					_executingProcedure = null;
				}

				_serialPort.TimeoutAction = null;
				_serialPort.CRCInvalidAction = null;
				_serialPort.PossibleTimeout = 4000;

				// The settings object must be the subclass matching its MeasurementType; otherwise
				// the cast throws, the catch below logs it, and _executingProcedure stays null.
				switch (settings.MeasurementType)
				{
					case MeasurementType.RLN:
						_executingProcedure = new RLNProcedure(_serialPort, (RLNSettings)settings);
						break;

					case MeasurementType.IEC:
						_executingProcedure = new IECProcedure(_serialPort, (IECSettings)settings);
						break;

					case MeasurementType.RPE:
						_executingProcedure = new RPEProcedure(_serialPort, (RPESettings)settings);
						break;

					case MeasurementType.RISO:
						_executingProcedure = new RISOProcedure(_serialPort, (RISOSettings)settings);
						break;

					case MeasurementType.ISUB:
						_executingProcedure = new ISUBProcedure(_serialPort, (ISUBSettings)settings);
						break;

					case MeasurementType.HV:
						_executingProcedure = new HVTestProcedure(_serialPort, (HVTestSettings)settings);
						break;

					case MeasurementType.IPE:
						_executingProcedure = new IPEProcedure(_serialPort, (IPESettings)settings);
						break;

					case MeasurementType.IDELTA:
						_executingProcedure = new IDELTAProcedure(_serialPort, (IDELTASettings)settings);
						break;

					case MeasurementType.IT:
						_executingProcedure = new ITProcedure(_serialPort, (ITSettings)settings);
						break;

					case MeasurementType.S:
						_executingProcedure = new POWERProcedure(_serialPort, (POWERSettings)settings);
						break;

					case MeasurementType.RCD:
						_executingProcedure = new RCDProcedure(_serialPort, (RCDSettings)settings);
						break;

					case MeasurementType.RCDIEC:
						_executingProcedure = new RCDIECProcedure(_serialPort, (RCDIECSettings)settings);
						break;

					// MonitorMode, ICLAMP, IEC-unlisted types such as VisualInspection and Unknown
					// end here; the exception is caught and logged, so the caller sees no error
					// event and no procedure exists afterwards.
					default:
						throw new Exception();
				}
				_executingProcedure.Completed += new EventHandler<ResultEventArgs>(InvokeProcedureCompleted);
				_executingProcedure.StatusUpdate += new EventHandler<ResultEventArgs>(InvokeProcedureStatusUpdate);
				_executingProcedure.ProcedureError += new EventHandler<ProcedureErrorEventArgs>(InvokeProcedureError);

				// Prepare only; the procedure reports IsProcedureStarted as false until
				// StartMeasurement() starts it.
				_executingProcedure.Prepare(settings);

				Logger.LogInfo("    (02E) - PrepareMeasurement");
			}
			catch (Exception e)
			{
				Logger.LogInfo(e.ToString() + "\n" + e.StackTrace);
			}
		}

		/// <summary>
		/// Starts whatever PrepareMeasurement set up; it does nothing when no procedure exists, and
		/// does not open the port, relying on the earlier prepare call for that.
		/// </summary>
		public void StartMeasurement()
		{
			try
			{
				Logger.LogInfo("    (03B) - StartMeasurement");

				if (_executingProcedure != null)
				{
					// A second call while the procedure is started returns early, so the same
					// procedure is never started twice.
					if (_executingProcedure.IsProcedureStarted)
					{
						return;
					}

					_executingProcedure.Start();
				}

				Logger.LogInfo("    (03E) - StartMeasurement");
			}
			catch (Exception e)
			{
				Logger.LogInfo(e.ToString() + "\n" + e.StackTrace);
			}
		}

		/// <summary>
		/// Replaces any current procedure and prepares and starts in one call, but only for
		/// RCD-type measurements.
		/// </summary>
		public void StartMeasurement(MeasurementSettings settings)
		{	
			try
			{
				Logger.LogInfo("    (03B) - PrepareAndStartMeasurement");

				if (!_serialPort.OpenPort())
				{
					InvokeSerialCommunicationError(this, new PATSerialPortErrorEventArgs(PATSerialPortErrorEventArgs.PATSerialPortErrorType.SerialPortCouldNotBeOpened));
					return;
				}
				if (_executingProcedure != null)
				{
					_executingProcedure.Completed -= new EventHandler<ResultEventArgs>(InvokeProcedureCompleted);
					_executingProcedure.StatusUpdate -= new EventHandler<ResultEventArgs>(InvokeProcedureStatusUpdate);
					_executingProcedure.ProcedureError -= new EventHandler<ProcedureErrorEventArgs>(InvokeProcedureError);

					_executingProcedure.Abort();
					_executingProcedure.Dispose();
					_executingProcedure = null;
				}

				_serialPort.TimeoutAction = null;
				_serialPort.CRCInvalidAction = null;
				_serialPort.PossibleTimeout = 4000;

				// Every type other than RCDIEC is built as an RCDProcedure, so settings must be
				// RCDSettings in that case or the cast throws and is only logged.
				_executingProcedure = settings.MeasurementType == MeasurementType.RCDIEC ? (Procedure)new RCDIECProcedure(_serialPort, (RCDIECSettings)settings) : new RCDProcedure(_serialPort, (RCDSettings)settings);
				_executingProcedure.Completed += new EventHandler<ResultEventArgs>(InvokeProcedureCompleted);
				_executingProcedure.StatusUpdate += new EventHandler<ResultEventArgs>(InvokeProcedureStatusUpdate);
				_executingProcedure.ProcedureError += new EventHandler<ProcedureErrorEventArgs>(InvokeProcedureError);

				// Start receives the settings directly, unlike the parameterless start path, which
				// relies on a separate Prepare.
				_executingProcedure.Start(settings);

				Logger.LogInfo("    (03E) - PrepareAndStartMeasurement");
			}
			catch (Exception e)
			{
				Logger.LogInfo(e.ToString() + "\n" + e.StackTrace);
			}
		}

		/// <summary>
		/// Same teardown and setup sequence as the other start methods, with a VersionProcedure
		/// that needs no input.
		/// </summary>
		public void StartRequestVersionProcedure()
		{
			try
			{
				Logger.LogInfo("    (04B) - StartRequestVersionProcedure");

				if (!_serialPort.OpenPort())
				{
					InvokeSerialCommunicationError(this, new PATSerialPortErrorEventArgs(PATSerialPortErrorEventArgs.PATSerialPortErrorType.SerialPortCouldNotBeOpened));
					return;
				}
				if (_executingProcedure != null)
				{
					_executingProcedure.Completed -= new EventHandler<ResultEventArgs>(InvokeProcedureCompleted);
					_executingProcedure.StatusUpdate -= new EventHandler<ResultEventArgs>(InvokeProcedureStatusUpdate);
					_executingProcedure.ProcedureError -= new EventHandler<ProcedureErrorEventArgs>(InvokeProcedureError);

					_executingProcedure.Abort();
					_executingProcedure.Dispose();
					_executingProcedure = null;
				}

				_serialPort.TimeoutAction = null;
				_serialPort.CRCInvalidAction = null;
				_serialPort.PossibleTimeout = 4000;

				_executingProcedure = new VersionProcedure(_serialPort);
				_executingProcedure.Completed += new EventHandler<ResultEventArgs>(InvokeProcedureCompleted);
				_executingProcedure.StatusUpdate += new EventHandler<ResultEventArgs>(InvokeProcedureStatusUpdate);
				_executingProcedure.ProcedureError += new EventHandler<ProcedureErrorEventArgs>(InvokeProcedureError);

				_executingProcedure.Start();

				Logger.LogInfo("    (04E) - StartRequestVersionProcedure");
			}
			catch (Exception e)
			{
				Logger.LogInfo(e.ToString() + "\n" + e.StackTrace);
			}
		}

		public void StartGetDateTimeProcedure()
		{
			try
			{
				Logger.LogInfo("    (05B) - StartGetDateTimeProcedure");

				if (!_serialPort.OpenPort())
				{
					InvokeSerialCommunicationError(this, new PATSerialPortErrorEventArgs(PATSerialPortErrorEventArgs.PATSerialPortErrorType.SerialPortCouldNotBeOpened));
					return;
				}
				if (_executingProcedure != null)
				{
					_executingProcedure.Completed -= new EventHandler<ResultEventArgs>(InvokeProcedureCompleted);
					_executingProcedure.StatusUpdate -= new EventHandler<ResultEventArgs>(InvokeProcedureStatusUpdate);
					_executingProcedure.ProcedureError -= new EventHandler<ProcedureErrorEventArgs>(InvokeProcedureError);

					_executingProcedure.Abort();
					_executingProcedure.Dispose();
					_executingProcedure = null;
				}

				_serialPort.TimeoutAction = null;
				_serialPort.CRCInvalidAction = null;
				_serialPort.PossibleTimeout = 4000;

				_executingProcedure = new GetDateTimeProcedure(_serialPort);
				_executingProcedure.Completed += new EventHandler<ResultEventArgs>(InvokeProcedureCompleted);
				_executingProcedure.StatusUpdate += new EventHandler<ResultEventArgs>(InvokeProcedureStatusUpdate);
				_executingProcedure.ProcedureError += new EventHandler<ProcedureErrorEventArgs>(InvokeProcedureError);

				_executingProcedure.Start();

				Logger.LogInfo("    (05E) - StartGetDateTimeProcedure");
			}
			catch (Exception e)
			{
				Logger.LogInfo(e.ToString() + "\n" + e.StackTrace);
			}
		}

		public void StartSetDateTimeProcedure(DateTime dateTime)
		{
			try
			{
				Logger.LogInfo("    (06B) - StartSetDateTimeProcedure");

				if (!_serialPort.OpenPort())
				{
					InvokeSerialCommunicationError(this, new PATSerialPortErrorEventArgs(PATSerialPortErrorEventArgs.PATSerialPortErrorType.SerialPortCouldNotBeOpened));
					return;
				}
				if (_executingProcedure != null)
				{
					_executingProcedure.Completed -= new EventHandler<ResultEventArgs>(InvokeProcedureCompleted);
					_executingProcedure.StatusUpdate -= new EventHandler<ResultEventArgs>(InvokeProcedureStatusUpdate);
					_executingProcedure.ProcedureError -= new EventHandler<ProcedureErrorEventArgs>(InvokeProcedureError);

					_executingProcedure.Abort();
					_executingProcedure.Dispose();
					_executingProcedure = null;
				}

				_serialPort.TimeoutAction = null;
				_serialPort.CRCInvalidAction = null;
				_serialPort.PossibleTimeout = 4000;

				// The date and time are handed to the procedure at construction; this method does
				// not change them.
				_executingProcedure = new SetDateTimeProcedure(_serialPort, dateTime);
				_executingProcedure.Completed += new EventHandler<ResultEventArgs>(InvokeProcedureCompleted);
				_executingProcedure.StatusUpdate += new EventHandler<ResultEventArgs>(InvokeProcedureStatusUpdate);
				_executingProcedure.ProcedureError += new EventHandler<ProcedureErrorEventArgs>(InvokeProcedureError);

				_executingProcedure.Start();

				Logger.LogInfo("    (06E) - StartSetDateTimeProcedure");
			}
			catch (Exception e)
			{
				Logger.LogInfo(e.ToString() + "\n" + e.StackTrace);
			}
		}

		public void StartGetCalibrationDateTimeProcedure()
		{
			try
			{
				Logger.LogInfo("    (07B) - StartGetCalibrationDateTimeProcedure");

				if (!_serialPort.OpenPort())
				{
					InvokeSerialCommunicationError(this, new PATSerialPortErrorEventArgs(PATSerialPortErrorEventArgs.PATSerialPortErrorType.SerialPortCouldNotBeOpened));
					return;
				}
				if (_executingProcedure != null)
				{
					_executingProcedure.Completed -= new EventHandler<ResultEventArgs>(InvokeProcedureCompleted);
					_executingProcedure.StatusUpdate -= new EventHandler<ResultEventArgs>(InvokeProcedureStatusUpdate);
					_executingProcedure.ProcedureError -= new EventHandler<ProcedureErrorEventArgs>(InvokeProcedureError);

					_executingProcedure.Abort();
					_executingProcedure.Dispose();
					_executingProcedure = null;
				}

				_serialPort.TimeoutAction = null;
				_serialPort.CRCInvalidAction = null;
				_serialPort.PossibleTimeout = 4000;

				_executingProcedure = new GetCalibrationDateTimeProcedure(_serialPort);
				_executingProcedure.Completed += new EventHandler<ResultEventArgs>(InvokeProcedureCompleted);
				_executingProcedure.StatusUpdate += new EventHandler<ResultEventArgs>(InvokeProcedureStatusUpdate);
				_executingProcedure.ProcedureError += new EventHandler<ProcedureErrorEventArgs>(InvokeProcedureError);

				_executingProcedure.Start();

				Logger.LogInfo("    (07E) - StartGetCalibrationDateTimeProcedure");
			}
			catch (Exception e)
			{
				Logger.LogInfo(e.ToString() + "\n" + e.StackTrace);
			}
		}

		public void StartRequestStatusProcedure()
		{
			try
			{
				Logger.LogInfo("    (08B) - StartRequestStatusProcedure");

				if (!_serialPort.OpenPort())
				{
					InvokeSerialCommunicationError(this, new PATSerialPortErrorEventArgs(PATSerialPortErrorEventArgs.PATSerialPortErrorType.SerialPortCouldNotBeOpened));
					return;
				}
				if (_executingProcedure != null)
				{
					_executingProcedure.Completed -= new EventHandler<ResultEventArgs>(InvokeProcedureCompleted);
					_executingProcedure.StatusUpdate -= new EventHandler<ResultEventArgs>(InvokeProcedureStatusUpdate);
					_executingProcedure.ProcedureError -= new EventHandler<ProcedureErrorEventArgs>(InvokeProcedureError);

					_executingProcedure.Abort();
					_executingProcedure.Dispose();
					_executingProcedure = null;
				}

				_serialPort.TimeoutAction = null;
				_serialPort.CRCInvalidAction = null;
				_serialPort.PossibleTimeout = 4000;

				_executingProcedure = new StatusProcedure(_serialPort);
				_executingProcedure.Completed += new EventHandler<ResultEventArgs>(InvokeProcedureCompleted);
				_executingProcedure.StatusUpdate += new EventHandler<ResultEventArgs>(InvokeProcedureStatusUpdate);
				_executingProcedure.ProcedureError += new EventHandler<ProcedureErrorEventArgs>(InvokeProcedureError);

				_executingProcedure.Start();

				Logger.LogInfo("    (08E) - StartRequestStatusProcedure");
			}
			catch (Exception e)
			{
				Logger.LogInfo(e.ToString() + "\n" + e.StackTrace);
			}
		}

		/// <summary>
		/// Always replaces the current procedure, even a running measurement, with one that carries
		/// the stop request.
		/// </summary>
		public void StartStopMeasurementProcedure()
		{
			try
			{
				Logger.LogInfo("    (08B) - StartStopMeasurementProcedure");

				if (!_serialPort.OpenPort())
				{
					InvokeSerialCommunicationError(this, new PATSerialPortErrorEventArgs(PATSerialPortErrorEventArgs.PATSerialPortErrorType.SerialPortCouldNotBeOpened));
					return;
				}
				if (_executingProcedure != null)
				{
					_executingProcedure.Completed -= new EventHandler<ResultEventArgs>(InvokeProcedureCompleted);
					_executingProcedure.StatusUpdate -= new EventHandler<ResultEventArgs>(InvokeProcedureStatusUpdate);
					_executingProcedure.ProcedureError -= new EventHandler<ProcedureErrorEventArgs>(InvokeProcedureError);

					_executingProcedure.Abort();
					_executingProcedure.Dispose();
					_executingProcedure = null;

					// Only this method pauses, for 100 before building the next procedure, and
					// only when an old procedure was torn down.
					System.Threading.Thread.Sleep(100);
				}

				_serialPort.TimeoutAction = null;
				_serialPort.CRCInvalidAction = null;
				_serialPort.PossibleTimeout = 4000;

				_executingProcedure = new StopMeasurementProcedure(_serialPort);
				_executingProcedure.Completed += new EventHandler<ResultEventArgs>(InvokeProcedureCompleted);
				_executingProcedure.StatusUpdate += new EventHandler<ResultEventArgs>(InvokeProcedureStatusUpdate);
				_executingProcedure.ProcedureError += new EventHandler<ProcedureErrorEventArgs>(InvokeProcedureError);

				_executingProcedure.Start();

				Logger.LogInfo("    (08E) - StartStopMeasurementProcedure");
			}
			catch (Exception e)
			{
				Logger.LogInfo(e.ToString() + "\n" + e.StackTrace);
			}
		}

		public void StartUpdateProcedure(UpdateConfig updateConfig)
		{
			try
			{
				Logger.LogInfo("    (09B) - StartUpdateProcedure");

				if (!_serialPort.OpenPort())
				{
					InvokeSerialCommunicationError(this, new PATSerialPortErrorEventArgs(PATSerialPortErrorEventArgs.PATSerialPortErrorType.SerialPortCouldNotBeOpened));
					return;
				}
				if (_executingProcedure != null)
				{
					_executingProcedure.Completed -= new EventHandler<ResultEventArgs>(InvokeProcedureCompleted);
					_executingProcedure.StatusUpdate -= new EventHandler<ResultEventArgs>(InvokeProcedureStatusUpdate);
					_executingProcedure.ProcedureError -= new EventHandler<ProcedureErrorEventArgs>(InvokeProcedureError);

					_executingProcedure.Abort();
					_executingProcedure.Dispose();
					_executingProcedure = null;
				}

				_serialPort.TimeoutAction = null;
				_serialPort.CRCInvalidAction = null;
				_serialPort.PossibleTimeout = 4000;

				// The update configuration goes to the procedure unchanged; this method does not
				// check it.
				_executingProcedure = new UpdateProcedure(_serialPort, updateConfig);
				_executingProcedure.Completed += new EventHandler<ResultEventArgs>(InvokeProcedureCompleted);
				_executingProcedure.StatusUpdate += new EventHandler<ResultEventArgs>(InvokeProcedureStatusUpdate);
				_executingProcedure.ProcedureError += new EventHandler<ProcedureErrorEventArgs>(InvokeProcedureError);

				_executingProcedure.Start();

				Logger.LogInfo("    (09E) - StartUpdateProcedure");
			}
			catch (Exception e)
			{
				Logger.LogInfo(e.ToString() + "\n" + e.StackTrace);
			}
		}

		public void StartPCAdapterProcedure(byte[] bytesToSend)
		{
			try
			{
				Logger.LogInfo("    (10B) - StartPCAdapterProcedure");

				if (!_serialPort.OpenPort())
				{
					InvokeSerialCommunicationError(this, new PATSerialPortErrorEventArgs(PATSerialPortErrorEventArgs.PATSerialPortErrorType.SerialPortCouldNotBeOpened));
					return;
				}
				if (_executingProcedure != null)
				{
					_executingProcedure.Completed -= new EventHandler<ResultEventArgs>(InvokeProcedureCompleted);
					_executingProcedure.StatusUpdate -= new EventHandler<ResultEventArgs>(InvokeProcedureStatusUpdate);
					_executingProcedure.ProcedureError -= new EventHandler<ProcedureErrorEventArgs>(InvokeProcedureError);

					_executingProcedure.Abort();
					_executingProcedure.Dispose();
					_executingProcedure = null;
				}

				_serialPort.TimeoutAction = null;
				_serialPort.CRCInvalidAction = null;
				_serialPort.PossibleTimeout = 4000;

				// The frame built from the caller's bytes is set after construction and before
				// Start, which is the only point where the procedure can use it.
				_executingProcedure = new ExternalAdapterProcedure(_serialPort);
				((ExternalAdapterProcedure)_executingProcedure).Frame = new CommandFrame(bytesToSend);
				_executingProcedure.Completed += new EventHandler<ResultEventArgs>(InvokeProcedureCompleted);
				_executingProcedure.StatusUpdate += new EventHandler<ResultEventArgs>(InvokeProcedureStatusUpdate);
				_executingProcedure.ProcedureError += new EventHandler<ProcedureErrorEventArgs>(InvokeProcedureError);

				_executingProcedure.Start();

				Logger.LogInfo("    (10E) - StartPCAdapterProcedure");
			}
			catch (Exception e)
			{
				Logger.LogInfo(e.ToString() + "\n" + e.StackTrace);
			}
		}

		public void StartMonitorProcedure()
		{
			try
			{
				Logger.LogInfo("    (11B) - StartMonitorProcedure");

				if (!_serialPort.OpenPort())
				{
					InvokeSerialCommunicationError(this, new PATSerialPortErrorEventArgs(PATSerialPortErrorEventArgs.PATSerialPortErrorType.SerialPortCouldNotBeOpened));
					return;
				}
				if (_executingProcedure != null)
				{
					// A monitor procedure still in progress is kept running with its handlers
					// attached, so repeated calls do not restart monitoring.
					if (_executingProcedure.CurrentMeasurementType == MeasurementType.MonitorMode && _executingProcedure.IsProcedureInProgress)
					{
						//WARNING! Just let it run
						return;
					}
					else
					{
						_executingProcedure.Completed -= new EventHandler<ResultEventArgs>(InvokeProcedureCompleted);
						_executingProcedure.StatusUpdate -= new EventHandler<ResultEventArgs>(InvokeProcedureStatusUpdate);
						_executingProcedure.ProcedureError -= new EventHandler<ProcedureErrorEventArgs>(InvokeProcedureError);

						_executingProcedure.Abort();
						_executingProcedure.Dispose();
						_executingProcedure = null;
					}
				}

				_serialPort.TimeoutAction = null;
				_serialPort.CRCInvalidAction = null;
				_serialPort.PossibleTimeout = 4000;

				_executingProcedure = new MonitorReadingProcedure(_serialPort);
				_executingProcedure.Completed += new EventHandler<ResultEventArgs>(InvokeProcedureCompleted);
				_executingProcedure.StatusUpdate += new EventHandler<ResultEventArgs>(InvokeProcedureStatusUpdate);
				_executingProcedure.ProcedureError += new EventHandler<ProcedureErrorEventArgs>(InvokeProcedureError);

				_executingProcedure.Start();

				Logger.LogInfo("    (11E) - StartMonitorProcedure");
			}
			catch (Exception e)
			{
				Logger.LogInfo(e.ToString() + "\n" + e.StackTrace);
			}
		}

		/// <summary>
		/// Removes every subscriber from the three public events; procedures keep running, but
		/// their events are no longer passed on.
		/// </summary>
		public void ClearEventHandlers()
		{
			try
			{
				ProcedureCompleted = null;
				ProcedureStatusUpdate = null;
				ProcedureError = null;
			}
			catch (Exception e)
			{
				Logger.LogInfo(e.ToString() + "\n" + e.StackTrace);
			}
		}

		/// <summary>
		/// Aborts without detaching or disposing, so the procedure stays current and any events it
		/// raises while aborting still reach subscribers.
		/// </summary>
		public void AbortProcedure()
		{
			try
			{
				Logger.LogInfo("    (12B) - AbortProcedure");

				if (_executingProcedure != null)
				{
					_executingProcedure.Abort();
				}

				Logger.LogInfo("    (12E) - AbortProcedure");
			}
			catch (Exception e)
			{
				Logger.LogInfo(e.ToString() + "\n" + e.StackTrace);
			}
		}

		#endregion

		#region IDisposable Members

		/// <summary>
		/// Subscribers are cleared first, so events raised while the procedure aborts are logged
		/// but reach no one; the port is released last, after the procedure that used it.
		/// </summary>
		public void Dispose()
		{
			try
			{
				Logger.LogInfo("    (13B) - Dispose");

				ClearEventHandlers();
				_parent.Closing -= new CancelEventHandler(OnParentClosing);

				if (_executingProcedure != null)
				{
					_executingProcedure.Abort();
					_executingProcedure.Dispose();
					_executingProcedure = null;
				}
				// Clearing _serialPort makes a second Dispose skip this block, but later calls to
				// members that use the port will fail.
				if (_serialPort != null)
				{
					_serialPort.CommunicationErrorOccured -= new EventHandler<PATSerialPortErrorEventArgs>(InvokeSerialCommunicationError);
					_serialPort.Dispose();
					_serialPort = null;
				}
				Logger.LogInfo("+++++++++++++++++ Log session ended +++++++++++++++++");

				Logger.LogInfo("    (13E) - Dispose");
			}
			catch (Exception e)
			{
				Logger.LogInfo("Exception raised: " + e.Message + "\n" + e.StackTrace);
			}
		}

		#endregion

		#region Private Methods

		#region Callbacks

		/// <summary>
		/// When a procedure has started, the first close is cancelled, the procedure is aborted and
		/// dropped, and Close is called again; that second Closing finds no procedure and lets the
		/// form close.
		/// </summary>
		private void OnParentClosing(object sender, CancelEventArgs e)
		{
			try
			{
				if (_executingProcedure != null)
				{
					if (_executingProcedure.IsProcedureStarted)
					{
						e.Cancel = true;
						AbortProcedure();
					}

					// Disposed without detaching handlers, unlike the start methods.
					_executingProcedure.Dispose();
					_executingProcedure = null;
					if (e.Cancel)
					{
						_parent.Close();
					}
				}
			}
			catch (Exception exception)
			{
				Logger.LogInfo(exception.ToString() + "\n" + exception.StackTrace);
			}
		}

		/// <summary>
		/// Detaches itself on first use, so only the first completion of this procedure can set the
		/// meter mode.
		/// </summary>
		private void ChangeMeterModeCompleted(object sender, ResultEventArgs args)
		{
			_executingProcedure.Completed -= ChangeMeterModeCompleted;

			// The mode is taken only when the first parameter carries the new-mode id; any other
			// payload leaves _meterMode unchanged.
			if (args.Parameters.Count >= 1)
			{
				if (args.Parameters[0].Id == Parameter.MeterMode_NewMeterMode)
				{
					_meterMode = (MeterMode)args.Parameters[0].Value;
				}
			}
		}

		#region Raise and Invoke ...

		/// <summary>
		/// Run on the form's thread through Control.Invoke; the null check is repeated because
		/// subscribers may have been cleared between the caller's check and this call.
		/// </summary>
		private void RaiseProcedureCompleted(object sender, EventArgs args)
		{
			if (ProcedureCompleted != null)
			{
				ProcedureCompleted(sender, (ResultEventArgs)args);
			}
		}

		private void RaiseProcedureStatusUpdate(object sender, EventArgs args)
		{
			if (ProcedureStatusUpdate != null)
			{
				ProcedureStatusUpdate(sender, (ResultEventArgs)args);
			}
		}

		private void RaiseProcedureError(object sender, EventArgs args)
		{
			if (ProcedureError != null)
			{
				ProcedureError(sender, (ProcedureErrorEventArgs)args);
			}
		}

		/// <summary>
		/// Control.Invoke blocks the calling thread until the subscribers on the form's thread
		/// return, so the end log line always follows their work.
		/// </summary>
		private void InvokeProcedureCompleted(object sender, ResultEventArgs args)
		{
			Logger.LogInfo("    (B)EVENT - ProcedureCompleted" + args.Type.ToString());

			if (ProcedureCompleted != null)
			{
				if (_parent.InvokeRequired)
				{
					_parent.Invoke(new InvokeDelegate(RaiseProcedureCompleted), new object[] { this, args });
				}
				else
				{
					RaiseProcedureCompleted(this, args);
				}
			}

			Logger.LogInfo("    (E)EVENT - ProcedureCompleted" + args.Type.ToString());
		}

		private void InvokeProcedureStatusUpdate(object sender, ResultEventArgs args)
		{
			Logger.LogInfo("    (B)EVENT - StatusUpdate" + args.Type.ToString());

			// Copies the event to a local first, so the null check and the direct call use the
			// same handler list.
			EventHandler<ResultEventArgs> statusUpdate = ProcedureStatusUpdate;
			if (statusUpdate != null)
			{
				if (_parent.InvokeRequired)
				{
					_parent.Invoke(new InvokeDelegate(RaiseProcedureStatusUpdate), new object[] { this, args });
				}
				else
				{
					statusUpdate(this, args);
				}
			}

			Logger.LogInfo("    (E)EVENT - StatusUpdate" + args.Type.ToString());
		}

		/// <summary>
		/// Same routing as for completion; the sender passed to subscribers is this handler, not
		/// the procedure that raised the error.
		/// </summary>
		private void InvokeProcedureError(object sender, ProcedureErrorEventArgs args)
		{
			Logger.LogInfo("    (B)EVENT - ProcedureError" + args.ErrorType.ToString());

			if (ProcedureError != null)
			{
				if (_parent.InvokeRequired)
				{
					_parent.Invoke(new InvokeDelegate(RaiseProcedureError), new object[] { this, args });
				}
				else
				{
					ProcedureError(this, args);
				}
			}

			Logger.LogInfo("    (E)EVENT - ProcedureError" + args.ErrorType.ToString());
		}

		/// <summary>
		/// Drops the current procedure before reporting, so after a port error
		/// CurrentMeasurementType reads Unknown and StartMeasurement() does nothing until a new
		/// procedure is prepared.
		/// </summary>
		private void InvokeSerialCommunicationError(object sender, PATSerialPortErrorEventArgs args)
		{
			AbortProcedure();
			if (_executingProcedure != null)
			{
				_executingProcedure.Dispose();
				_executingProcedure = null;
			}
			// The port error type is wrapped in ProcedureErrorEventArgs, so subscribers see port
			// failures and procedure failures through the same event.
			InvokeProcedureError(sender, new ProcedureErrorEventArgs(args.ErrorType));
		}

		#endregion

		#endregion

		#endregion

	}
}
