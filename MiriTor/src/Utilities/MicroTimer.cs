using System;
using System.Diagnostics;

namespace MiriTor.Utilities
{
	/// <summary>
	/// Time stamps from the monotonic system clock (Stopwatch), so stamps taken by different
	/// processes on one machine can be compared.
	/// </summary>
	public class MicroTimer
	{
		/// <summary>
		/// Microseconds on the system clock.
		/// </summary>
		public ulong GetUS()
		{
			long ticks = Stopwatch.GetTimestamp();
			return (ulong)(ticks / Stopwatch.Frequency * 1000000 + ticks % Stopwatch.Frequency * 1000000 / Stopwatch.Frequency);
		}

		/// <summary>
		/// Milliseconds on the system clock; wraps after 49.7 days.
		/// </summary>
		public uint GetMS()
		{
			return unchecked((uint)(GetUS() / 1000));
		}

		/// <summary>
		/// 16-bit millisecond timestamp; wraps every 65.536 s, so differences are taken unchecked.
		/// </summary>
		public ushort GetShortTS()
		{
			return unchecked((ushort)GetMS());
		}
	}
}
