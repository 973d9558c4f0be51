/*
 * Builds an 8-byte resend request: the first 4 bytes of the RtpHeader's packet data, then the
 * missed sequence number and the count, each written as 2 bytes after Endian.LEArray.
 */
using System;
using System.Text;

namespace SymeZa.AirTunes.Server.Rtp
{
	class RtpResendHeader
	{
		public RtpResendHeader(RtpHeader header, ushort missedSeqNum, ushort count)
		{
			mHeader = header;
			mMissedSeqNum = missedSeqNum;
			mCount = count;
		}

		public byte[] PacketData
		{
			get {
				byte[] data = new byte [2 + 2 + 2 + 2];
				Array.Copy(mHeader.PacketData, 0, data, 0, 4);

				byte[] seqNum = BitConverter.GetBytes(mMissedSeqNum);
				Endian.LEArray (seqNum);
				Array.Copy(seqNum, 0, data, 4, 2);

				byte[] count = BitConverter.GetBytes(mCount);
				Endian.LEArray(count);
				Array.Copy(count, 0, data, 6, 2);
				return data;
			}
		}

		RtpHeader mHeader;
		ushort mMissedSeqNum;
		ushort mCount;
	}
}
