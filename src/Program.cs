using System;
using System.Globalization;
using SymeZa.AirTunes.Server.IPNetworking;

namespace SymeZa.AirTunes.Server
{
	internal static class Program
	{
		/// <summary>
		/// --port N (RTSP over TCP and RTP over UDP, default 5000), --password P, --pcm FILE (where
		/// the decoded audio goes, default airtunes.pcm).
		/// </summary>
		private static int Main(string[] args)
		{
			int port = 5000;
			string pcmPath = "airtunes.pcm";

			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
					case "--port":
						port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
						break;
					case "--password":
						Properties.Password = args[i + 1];
						Properties.PasswordEnabled = true;
						break;
					case "--pcm":
						pcmPath = args[i + 1];
						break;
				}
			}

			using (SyncCloseSignaler closeSignaler = new SyncCloseSignaler())
			{
				Console.CancelKeyPress += (sender, e) =>
				{
					e.Cancel = true;
					closeSignaler.SignalClose();
				};

				new AirTunesServer(port, pcmPath, closeSignaler).Run();
			}

			Logger.Write("Stopped.");
			return 0;
		}
	}
}
