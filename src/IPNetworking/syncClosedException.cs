using System;

namespace SymeZa.AirTunes.Server.IPNetworking
{
	[Serializable]
	public class SyncClosedException : Exception
	{
		public SyncClosedException()
		{
		}

		public SyncClosedException(string message) : base(message)
		{
		}

		public SyncClosedException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
