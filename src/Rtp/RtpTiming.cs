/*
 * Measures elapsed time from the class's static initialization and holds the 44100-per-second
 * timestamp rate.
 */
using System;

namespace SymeZa.AirTunes.Server.Rtp
{
	public sealed class RtpTiming
	{
		private RtpTiming ()
		{
		}

		public static TimeSpan Now
		{
			get {
				return DateTime.Now - StartupTime;
			}
		}

		internal const double kTimestampsPerSec = 44100;
		internal readonly static DateTime StartupTime = DateTime.Now;
	}
}
