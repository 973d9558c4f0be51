using System;

namespace SymeZa.AirTunes.Server.PList
{
	[Serializable]
	public class PListException : Exception
	{
		public PListException()
		{
		}

		public PListException(string message) : base(message)
		{
		}

		public PListException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
