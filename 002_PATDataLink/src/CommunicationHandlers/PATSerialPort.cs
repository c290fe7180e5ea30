/*
 * Sends request frames to the meter one at a time and turns the bytes that come back into frame
 * events. SendMessageFrame queues a frame, and SendQueuedFrames writes queued frames until one
 * expects a fixed-length answer. The reader thread started by OpenPort feeds bytes into that
 * answer frame, or collects them when none is awaited and reports them as one variable-length
 * frame after a read times out. A completed answer, a not-acknowledge or a passed deadline frees
 * the slot and sends the next queued frame. The queue, answer frame and deadline change only under
 * _lock.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

using PATDataLink.CommunicationHandlers.EventArgsHandlers;
using PATDataLink.Config;
using PATDataLink.MessageFrames;
using PATDataLink.MessageFrames.ReceivedFrames;
using PATDataLink.MessageFrames.SendFrames;

namespace PATDataLink.CommunicationHandlers
{
	// Mono's SerialPort never raises DataReceived, so a background thread reads the port.
	internal class PATSerialPort : ISerialPort
	{
		#region Private Members

		/// <summary>
		/// Guards _sendQueue, _answerFrame, _answerType and _answerDeadline, which callers and the
		/// reader thread both touch.
		/// </summary>
		private readonly object _lock = new object();
		private readonly SerialPort _serialPort = new SerialPort();
		private readonly DataLinkSettings _dataLinkSettings;
		private readonly Queue<SendFrameHandler> _sendQueue = new Queue<SendFrameHandler>();

		/// <summary>
		/// The answer frame being filled; non-null means a request awaits its answer, which holds
		/// back further sends and routes received bytes into it.
		/// </summary>
		private FixedLengthFrame _answerFrame;
		private FrameType _answerType;
		/// <summary>
		/// UTC time after which CheckTimeout gives up on the awaited answer.
		/// </summary>
		private DateTime _answerDeadline;

		/// <summary>
		/// Volatile so the reader thread sees Dispose without taking the lock; once it is set, the
		/// read loop ends and read failures are no longer reported.
		/// </summary>
		private volatile bool _isDisposed;

		#endregion

		#region Public Properties

		/// <summary>
		/// Suppresses MeterIsNotResponding when no TimeoutAction is set.
		/// </summary>
		public bool IsTimeoutDisabled { get; set; }
		/// <summary>
		/// Milliseconds, 4000 by default, read each time a fixed-length request is written.
		/// </summary>
		public int PossibleTimeout { get; set; }
		/// <summary>
		/// When set, these two actions are called instead of raising MeterIsNotResponding or
		/// CRCIsNotCorrect.
		/// </summary>
		public CommunicationHandler.ActionHandler TimeoutAction { get; set; }
		public CommunicationHandler.ActionHandler CRCInvalidAction { get; set; }

		#endregion

		#region Events

		public event EventHandler<PATSerialPortFrameEventArgs> DataFrameReceived;
		public event EventHandler<PATSerialPortErrorEventArgs> CommunicationErrorOccured;

		#endregion

		#region Constructor

		public PATSerialPort(DataLinkSettings dataLinkSettings)
		{
			_dataLinkSettings = dataLinkSettings;
			PossibleTimeout = 4000;
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Setup is skipped if the port is already open, and each successful open starts a new
		/// reader thread. Any configure or open failure is swallowed, so the caller learns of it
		/// only from the false return.
		/// </summary>
		public bool OpenPort()
		{
			lock (_lock)
			{
				if (!_serialPort.IsOpen)
				{
					try
					{
						SerialConfigurator.Configure(_serialPort, _dataLinkSettings);
						// A 50 ms read timeout wakes the reader loop regularly so it can flush
						// unexpected bytes, check the answer deadline and notice Dispose.
						_serialPort.ReadTimeout = 50;
						_serialPort.Open();

						Thread reader = new Thread(ReadPort);
						// A background thread does not keep the process alive.
						reader.IsBackground = true;
						reader.Start();
					}
					catch (Exception)
					{
					}
				}
				return _serialPort.IsOpen;
			}
		}

		/// <summary>
		/// The frame is written at once only if no answer is awaited; otherwise it waits until
		/// ReceiveByte or CheckTimeout frees the slot. The error event is raised after leaving the
		/// lock so handlers never run while it is held.
		/// </summary>
		public void SendMessageFrame(SendFrameHandler frameHandler)
		{
			bool isSent;
			lock (_lock)
			{
				_sendQueue.Enqueue(frameHandler);
				isSent = SendQueuedFrames();
			}
			if (!isSent)
			{
				RaiseCommunicationError(PATSerialPortErrorEventArgs.PATSerialPortErrorType.SendingError);
			}
		}

		/// <summary>
		/// Drops queued frames and any awaited answer; bytes arriving afterwards count as
		/// unexpected.
		/// </summary>
		public void ClearQueues()
		{
			lock (_lock)
			{
				_sendQueue.Clear();
				_answerFrame = null;
			}
		}

		/// <summary>
		/// The flag is set first, so when closing makes the pending read fail, the reader exits
		/// without raising SerialPortError.
		/// </summary>
		public void Dispose()
		{
			_isDisposed = true;
			ClearQueues();
			_serialPort.Close();
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Number of answer bytes expected for each request type, given to FixedLengthFrame; every
		/// unlisted type, e.g. MeterModeChange, expects 3.
		/// </summary>
		private static int AnswerLength(FrameType frameType)
		{
			switch (frameType)
			{
				case FrameType.Status:
					return 4;
				case FrameType.Version:
					return 25;
				case FrameType.GetDateTime:
					return 8;
				case FrameType.ReadMeasurement:
					return 26;
				default:
					return 3;
			}
		}

		// Called under the lock; false when a write failed.
		private bool SendQueuedFrames()
		{
			// Stops as soon as an answer is awaited, so at most one fixed-length request is
			// outstanding; a VariableLength frame sets no answer, so the next queued frame follows
			// it at once.
			while (_answerFrame == null && _sendQueue.Count > 0)
			{
				SendFrameHandler frameHandler = _sendQueue.Dequeue();
				try
				{
					_serialPort.Write(frameHandler.DataFrame.Data, 0, frameHandler.DataFrame.Length);
				}
				catch (Exception)
				{
					// The failed frame is already dequeued and is dropped; frames behind it stay
					// queued.
					return false;
				}
				if (frameHandler.FrameType != FrameType.VariableLength)
				{
					_answerFrame = new FixedLengthFrame(AnswerLength(frameHandler.FrameType));
					_answerType = frameHandler.FrameType;
					// The deadline counts from the successful write, e.g. 4000 ms after it with
					// the default PossibleTimeout.
					_answerDeadline = DateTime.UtcNow.AddMilliseconds(PossibleTimeout);
				}
			}
			return true;
		}

		private void ReadPort()
		{
			byte[] buffer = new byte[1024];
			List<byte> unexpectedBytes = new List<byte>();

			while (!_isDisposed)
			{
				int count = 0;
				bool isReadFailed = false;
				try
				{
					count = _serialPort.Read(buffer, 0, buffer.Length);
					// A zero-byte read is treated like a failed read; a timeout is not a failure
					// and leaves count at 0.
					isReadFailed = count == 0;
				}
				catch (TimeoutException)
				{
				}
				catch (Exception)
				{
					isReadFailed = true;
				}

				if (isReadFailed)
				{
					// On a real failure the port is closed and the queues are cleared so a later
					// OpenPort starts fresh; the thread ends either way.
					if (!_isDisposed)
					{
						ClearQueues();
						_serialPort.Close();
						RaiseCommunicationError(PATSerialPortErrorEventArgs.PATSerialPortErrorType.SerialPortError);
					}
					return;
				}

				for (int i = 0; i < count; i++)
				{
					ReceiveByte(buffer[i], unexpectedBytes);
				}

				// count is 0 here only after a read timeout, i.e. 50 ms of silence, so bytes that
				// arrived with no request pending are reported together as one VariableLength
				// frame.
				if (count == 0 && unexpectedBytes.Count > 0)
				{
					RaiseDataFrameReceived(unexpectedBytes.ToArray(), FrameType.VariableLength);
					unexpectedBytes.Clear();
				}

				// Runs on every pass, so an overdue answer is noticed no later than about one read
				// timeout after its deadline.
				CheckTimeout();
			}
		}

		/// <summary>
		/// Adds one byte to the awaited answer. Once the frame is complete or flagged
		/// IsNotAcknowledge, it is detached under the lock and the next queued frame is sent. Only
		/// after that, outside the lock, is the frame checked and reported.
		/// </summary>
		private void ReceiveByte(byte next, List<byte> unexpectedBytes)
		{
			FixedLengthFrame frame;
			FrameType frameType;
			CommunicationHandler.ActionHandler crcInvalidAction;
			bool isSent;

			lock (_lock)
			{
				if (_answerFrame == null)
				{
					unexpectedBytes.Add(next);
					return;
				}
				_answerFrame.AddByte(next);
				if (!_answerFrame.IsDataFrameComplete && !_answerFrame.IsNotAcknowledge)
				{
					return;
				}
				frame = _answerFrame;
				frameType = _answerType;
				crcInvalidAction = CRCInvalidAction;
				_answerFrame = null;
				isSent = SendQueuedFrames();
			}

			if (!isSent)
			{
				RaiseCommunicationError(PATSerialPortErrorEventArgs.PATSerialPortErrorType.SendingError);
			}

			// A bad CRC goes to CRCInvalidAction when set, otherwise to the CRCIsNotCorrect error,
			// and the frame itself is not reported.
			if (!frame.IsFrameCRCCorrect)
			{
				if (crcInvalidAction != null)
				{
					crcInvalidAction();
				}
				else
				{
					RaiseCommunicationError(PATSerialPortErrorEventArgs.PATSerialPortErrorType.CRCIsNotCorrect);
				}
				return;
			}

			// Copies bytes 0 through LastIndex, e.g. LastIndex 3 gives a 4-byte array, so the
			// event carries only the received frame.
			byte[] data = new byte[frame.LastIndex + 1];
			Array.Copy(frame.Data, data, data.Length);
			RaiseDataFrameReceived(data, frameType);
		}

		/// <summary>
		/// Gives up on an overdue answer: frees the slot and sends the next queued frame, then
		/// calls TimeoutAction, or raises MeterIsNotResponding unless IsTimeoutDisabled is set.
		/// </summary>
		private void CheckTimeout()
		{
			CommunicationHandler.ActionHandler timeoutAction;
			bool isSent;

			lock (_lock)
			{
				if (_answerFrame == null || DateTime.UtcNow < _answerDeadline)
				{
					return;
				}
				timeoutAction = TimeoutAction;
				_answerFrame = null;
				isSent = SendQueuedFrames();
			}

			if (!isSent)
			{
				RaiseCommunicationError(PATSerialPortErrorEventArgs.PATSerialPortErrorType.SendingError);
			}

			if (timeoutAction != null)
			{
				timeoutAction();
			}
			else if (!IsTimeoutDisabled)
			{
				RaiseCommunicationError(PATSerialPortErrorEventArgs.PATSerialPortErrorType.MeterIsNotResponding);
			}
		}

		private void RaiseDataFrameReceived(byte[] data, FrameType frameType)
		{
			// Copying the handler to a local means an unsubscribe between the null check and the
			// call cannot cause a null call; handlers run on the calling thread, usually the
			// reader thread.
			EventHandler<PATSerialPortFrameEventArgs> dataFrameReceived = DataFrameReceived;
			if (dataFrameReceived != null)
			{
				dataFrameReceived(this, new PATSerialPortFrameEventArgs(data, frameType));
			}
		}

		private void RaiseCommunicationError(PATSerialPortErrorEventArgs.PATSerialPortErrorType errorType)
		{
			EventHandler<PATSerialPortErrorEventArgs> communicationErrorOccured = CommunicationErrorOccured;
			if (communicationErrorOccured != null)
			{
				communicationErrorOccured(this, new PATSerialPortErrorEventArgs(errorType));
			}
		}

		#endregion
	}
}
