using System;

namespace SymeZa.AirTunes.Server
{
	internal static class Logger
	{
		public static void Write(string message)
		{
			Console.WriteLine(message);
		}

		public static void Write(string format, params object[] args)
		{
			Console.WriteLine(format, args);
		}
	}
}
