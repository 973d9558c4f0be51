/*
 * Extends 32-bit RTP timestamps to 64 bits by counting wraparounds, and compares 16-bit sequence
 * numbers modulo 65536.
 */
using System;

namespace SymeZa.AirTunes.Server.Rtp
{
	class RtpTimestampFixer
	{
		public ulong FullTimestampForTimestamp(uint timestamp)
		{
			// A value more than 2^31 below the largest seen counts as a wrap. With the largest at
			// 0xFFFFFF00, 0x10 increments the rollover count.
			if ((timestamp < mBiggestTimestamp) && ((mBiggestTimestamp - timestamp) > Int32.MaxValue))
			{
				mBiggestTimestamp = timestamp;
				mRolloverCount++;
			}

			ulong rolloverCount = (ulong)mRolloverCount << 32;
			ulong fullTimestamp = rolloverCount | timestamp;

			if ((timestamp > mBiggestTimestamp) || !mGotFirstPacket) {
				// A value more than 2^31 above the largest seen belongs to the previous cycle, so
				// 2^32 is subtracted and the largest is left unchanged.
				if (((timestamp - mBiggestTimestamp) > Int32.MaxValue) && mGotFirstPacket) {
					fullTimestamp -= (ulong)1 << 32; 
				} else {
					mBiggestTimestamp = timestamp;
				}
			}
			mGotFirstPacket = true;

			return fullTimestamp;
		}

		/// <summary>
		/// True when b is less than 32768 ahead of a, wrapping at 65536: 65530 is before 5, and 5
		/// before 10.
		/// </summary>
		public static bool SeqNumLT(ushort a, ushort b)
		{
			ushort diff = (ushort)(a - b);
			return diff > ((1 << 15) - 1);
		}

		public static bool SeqNumGT(ushort a, ushort b)
		{
			return SeqNumLT(b, a);
		}

		bool mGotFirstPacket;
		uint mRolloverCount;
		uint mBiggestTimestamp;
	}
}
