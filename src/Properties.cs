namespace SymeZa.AirTunes.Server
{
	/// <summary>
	/// The program's settings, set by its start from the command line.
	/// </summary>
	internal static class Properties
	{
		public static string Password { get; set; }

		public static bool PasswordEnabled { get; set; }
	}
}
