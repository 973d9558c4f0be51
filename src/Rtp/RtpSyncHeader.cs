/*
 * Parses a 20-byte sync packet into an RTP timestamp, a now-playing RtpTimeField and the next
 * timestamp. PacketFromData returns null for any other length.
 */
using System;

namespace SymeZa.AirTunes.Server.Rtp
{
	internal class RtpSyncHeader
	{
		public const int kRTPSyncHeaderSize = 20;

		private RtpSyncHeader(RtpHeader header, byte[] packetData)
		{
			// Fields sit at offsets 4, 8, 12 and 16. Each passes through Endian.LEArray before
			// BitConverter reads it, and bytes 0–3 are not read.
			Endian.LEArray(packetData, 4, 4);
			mTimestamp = BitConverter.ToUInt32(packetData, 4);

			Endian.LEArray(packetData, 8, 4);
			mNowPlaying.Integer = BitConverter.ToUInt32(packetData, 8);

			Endian.LEArray(packetData, 12, 4);
			mNowPlaying.Fraction = BitConverter.ToUInt32(packetData, 12);

			Endian.LEArray(packetData, 16, 4);
			mNextTimestamp = BitConverter.ToUInt32(packetData, 16);
		}

		public static RtpSyncHeader PacketFromData(RtpHeader header, byte[] packetData)
		{
			if (packetData.Length != kRTPSyncHeaderSize) {
				return null; }

			return new RtpSyncHeader(header, packetData);
		}

		public uint Timestamp { get { return mTimestamp; } }

		public RtpTimeField NowPlaying { get { return mNowPlaying; } }

		public uint NextTimestamp { get { return mNextTimestamp; } }

		uint mTimestamp;
		RtpTimeField mNowPlaying;
		uint mNextTimestamp;
	};
}
