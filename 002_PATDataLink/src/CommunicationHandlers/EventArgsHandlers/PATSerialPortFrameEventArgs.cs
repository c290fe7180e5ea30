using System;
using PATDataLink.MessageFrames;

namespace PATDataLink.CommunicationHandlers.EventArgsHandlers {
	/// <summary>
	/// Received frame (with its CRC) and the type of the request it answers
	/// </summary>
	internal class PATSerialPortFrameEventArgs : EventArgs {
		private byte[] _data;
		private FrameType _type;

		public byte[] Data {
			get { return _data; }
		}

		public FrameType Type {
			get { return _type; }
		}

		/// <summary>
		/// Data is stored as given, not copied. VariableLength marks bytes that arrived while no
		/// answer was awaited.
		/// </summary>
		public PATSerialPortFrameEventArgs(byte[] data, FrameType type)
		{
			_data = data;
			_type = type;
		}
	}
}
