using System;

namespace SymeZa.AirTunes.Server.Rtp
{
	/// <summary>
	/// Turns big-endian network values into the machine's order, and back, in place.
	/// </summary>
	internal static class Endian
	{
		public static void LEArray(byte[] data)
		{
			LEArray(data, 0, data.Length);
		}

		public static void LEArray(byte[] data, int offset, int count)
		{
			if (BitConverter.IsLittleEndian)
			{
				Array.Reverse(data, offset, count);
			}
		}
	}
}
