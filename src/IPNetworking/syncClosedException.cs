using System;

namespace SymeZa.AirTunes.Server.IPNetworking
{
	/// <summary>
	/// Thrown by a wait once SignalClose was called.
	/// </summary>
	[Serializable]
	public class SyncClosedException : Exception
	{
		public SyncClosedException()
		{
		}
	}
}
