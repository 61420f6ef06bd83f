// Stand-in for the outside Libronix.Utility.Threading library: the work state and timer that the
// sync library calls.
using System;
using System.Diagnostics;

namespace Libronix.Utility.Threading
{
	public interface IWorkState
	{
		bool Canceled { get; }
	}

	public sealed class TimeoutTimer
	{
		public TimeoutTimer(TimeSpan timeout)
		{
			m_timeout = timeout;
			m_stopwatch = Stopwatch.StartNew();
		}

		public bool TimedOut => m_stopwatch.Elapsed >= m_timeout;

		public int RemainingMilliseconds => (int) Math.Max(0, Math.Min(int.MaxValue, (m_timeout - m_stopwatch.Elapsed).TotalMilliseconds));

		private readonly TimeSpan m_timeout;
		private readonly Stopwatch m_stopwatch;
	}
}
