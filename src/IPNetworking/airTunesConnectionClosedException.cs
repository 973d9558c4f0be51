/*
 * Signals that a network connection has ended. The stream and UDP readers throw it on a zero-byte
 * read, and they wrap IO or socket errors in it as the inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace SymeZa.AirTunes.Server.IPNetworking
{
	[Serializable]
	public class AirTunesConnectionClosedException : Exception
	{
		//
		// For guidelines regarding the creation of new exception types, see
		//    http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpgenref/html/cpconerrorraisinghandlingguidelines.asp
		// and
		//    http://msdn.microsoft.com/library/default.asp?url=/library/en-us/dncscol/html/csharp07192001.asp
		//

		public AirTunesConnectionClosedException()
		{
		}

		public AirTunesConnectionClosedException(string message) : base(message)
		{
		}

		public AirTunesConnectionClosedException(string message, Exception innerException) : base(message, innerException)
		{
		}

		/// <summary>
		/// The serialization constructor lets the base class restore the message and inner
		/// exception when this serializable exception is deserialized.
		/// </summary>
		protected AirTunesConnectionClosedException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
