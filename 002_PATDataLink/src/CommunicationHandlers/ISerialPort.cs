/*
 * Contract between procedures and the serial link, implemented by PATSerialPort. Procedures queue
 * frames with SendMessageFrame and receive answers and failures through the two events. The
 * timeout and CRC action properties let a procedure replace the default error reports with its own
 * handling.
 */
using System;

using PATDataLink.CommunicationHandlers.EventArgsHandlers;
using PATDataLink.MessageFrames.SendFrames;

namespace PATDataLink.CommunicationHandlers
{
	internal interface ISerialPort : IDisposable
	{
		bool IsTimeoutDisabled { get; set; }
		int PossibleTimeout { get; set; }
		CommunicationHandler.ActionHandler TimeoutAction { get; set; }
		CommunicationHandler.ActionHandler CRCInvalidAction { get; set; }

		event EventHandler<PATSerialPortFrameEventArgs> DataFrameReceived;
		event EventHandler<PATSerialPortErrorEventArgs> CommunicationErrorOccured;

		bool OpenPort();
		void SendMessageFrame(SendFrameHandler frameHandler);
		void ClearQueues();
	}
}
