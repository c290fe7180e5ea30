/*
 * Event data carrying one error kind, fixed at construction; PATSerialPort raises it for a bad
 * CRC, a missing answer, a failed read and a failed write.
 */
using System;

namespace PATDataLink.CommunicationHandlers.EventArgsHandlers {
	/// <summary>
	/// Serial Port Error Event Args
	/// </summary>
	internal class PATSerialPortErrorEventArgs : EventArgs {
		public enum PATSerialPortErrorType {
			CRCIsNotCorrect,
			MeterIsNotResponding,
			SerialPortError,
			SerialPortCouldNotBeOpened,
			SendingError
		}

		private PATSerialPortErrorType _errorType;

		public PATSerialPortErrorType ErrorType {
			get { return _errorType; }
		}

		public PATSerialPortErrorEventArgs(PATSerialPortErrorType errorType)
		{
			_errorType = errorType;
		}
	}
}
