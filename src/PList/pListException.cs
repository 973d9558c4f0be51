using System;

namespace SymeZa.AirTunes.Server.PList
{
	[Serializable]
	public class PListException : Exception
	{
		public PListException(string message) : base(message)
		{
		}
	}
}
