using System;
using System.Threading;

namespace PATDataLink.CommunicationHandlers
{
	internal class TimerHandler
	{
		#region Private Members

		private readonly object _lock = new object();
		private readonly int _delayInMiliseconds;
		private readonly int _periodInMiliseconds;

		private Timer _timer;
		private int _generation;
		private int _tickCount;
		private int _limit;
		private int _currentTime;

		#endregion

		#region Public Properties

		// Milliseconds that CurrentTime starts from.
		public int CurrentTimeOffset { get; set; }

		// Seconds counted by CountUp.
		public int CurrentTime
		{
			get { return _currentTime; }
		}

		#endregion

		#region Events

		public event EventHandler TimerElapsed;
		public event EventHandler<TimerHandlerEventArgs> TimerTick;

		#endregion

		#region Constructor

		public TimerHandler(int delayInMiliseconds, int periodInMiliseconds)
		{
			_delayInMiliseconds = delayInMiliseconds;
			_periodInMiliseconds = periodInMiliseconds;
		}

		#endregion

		#region Public Methods

		public void Start()
		{
			lock (_lock)
			{
				Reset();
				_timer = new Timer(OnTimerElapsed, _generation, _delayInMiliseconds, Timeout.Infinite);
			}
		}

		public void CountUp(int limit)
		{
			lock (_lock)
			{
				Reset();
				_limit = limit;
				_tickCount = 0;
				_currentTime = CurrentTimeOffset / 1000;
				_timer = new Timer(OnTimerTick, _generation, _delayInMiliseconds, _periodInMiliseconds);
			}
		}

		public void Reset()
		{
			lock (_lock)
			{
				_generation++;
				if (_timer != null)
				{
					_timer.Dispose();
					_timer = null;
				}
			}
		}

		#endregion

		#region Private Methods

		private void OnTimerElapsed(object generation)
		{
			lock (_lock)
			{
				if ((int)generation != _generation)
				{
					return;
				}
				Reset();
			}

			EventHandler timerElapsed = TimerElapsed;
			if (timerElapsed != null)
			{
				timerElapsed(this, EventArgs.Empty);
			}
		}

		private void OnTimerTick(object generation)
		{
			int currentTime;
			lock (_lock)
			{
				if ((int)generation != _generation)
				{
					return;
				}
				_currentTime = (CurrentTimeOffset + _tickCount * _periodInMiliseconds) / 1000;
				_tickCount++;
				currentTime = _currentTime;
				if (_limit != -1 && _currentTime >= _limit)
				{
					Reset();
				}
			}

			EventHandler<TimerHandlerEventArgs> timerTick = TimerTick;
			if (timerTick != null)
			{
				timerTick(this, new TimerHandlerEventArgs(currentTime));
			}
		}

		#endregion
	}
}
