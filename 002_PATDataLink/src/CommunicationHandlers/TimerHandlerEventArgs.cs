using System;

namespace PATDataLink.CommunicationHandlers
{
	internal class TimerHandlerEventArgs : EventArgs
	{
		public int CurrentTime { get; private set; }

		public TimerHandlerEventArgs(int currentTime)
		{
			CurrentTime = currentTime;
		}
	}
}
