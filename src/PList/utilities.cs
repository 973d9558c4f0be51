using System;

namespace SymeZa.AirTunes.Server.PList
{
	internal static class Utilities
	{
		/// <summary>
		/// Puts a tab before each line and ends each with a line break; empty lines are left out.
		/// </summary>
		public static string IndentAllLines(string text)
		{
			string output = string.Empty;

			foreach (string line in text.Split(Environment.NewLine))
			{
				output += line.Length > 0 ? "\t" + line + Environment.NewLine : string.Empty;
			}

			return output;
		}
	}
}
