namespace SymeZa.AirTunes.Server.Rtp
{
	/// <summary>
	/// Whole seconds, and the part of a second in units of 1/2^32.
	/// </summary>
	internal struct RtpTimeField
	{
		public uint Integer;
		public uint Fraction;
	}
}
