/*
 * Represents a 32-byte timing packet in both directions. The public constructor builds an outgoing
 * packet with a sent time for PacketData to serialize. PacketFromData parses received bytes into a
 * timestamp and reference, received and sent RtpTimeField values. PacketData takes bytes 0–3 from
 * the RtpHeader, and each later 4-byte field passes through Endian.LEArray when read and when
 * written.
 */
using System;
using System.Text;

namespace SymeZa.AirTunes.Server.Rtp
{
	internal class RtpTimingPacket
	{
		public const int kRTPTimingPacketSize = 32;

		/// <summary>
		/// Only the header and sent time are set here. The timestamp stays 0, and the reference and
		/// received times keep their default values when serialized.
		/// </summary>
		public RtpTimingPacket(RtpHeader header, RtpTimeField sentTime)
		{
			mRTPHeader = header;
			mSendTime = sentTime;
		}

		/// <summary>
		/// Offsets are 4 for the timestamp, 8/12 for the reference integer/fraction, 16/20 for
		/// received and 24/28 for sent. Bytes 0–3 are not parsed.
		/// </summary>
		RtpTimingPacket(RtpHeader header, byte[] packetData)
		{
			mRTPHeader = header;
			Endian.LEArray(packetData, 4, 4);
			mTimestamp = BitConverter.ToUInt32(packetData, 4);

			Endian.LEArray(packetData, 8, 4);
			mReferenceTime.Integer = BitConverter.ToUInt32(packetData, 8);

			Endian.LEArray(packetData, 12, 4);
			mReferenceTime.Fraction = BitConverter.ToUInt32(packetData, 12);

			Endian.LEArray(packetData, 16, 4);
			mReceievedTime.Integer = BitConverter.ToUInt32(packetData, 16);

			Endian.LEArray(packetData, 20, 4);
			mReceievedTime.Fraction = BitConverter.ToUInt32(packetData, 20);

			Endian.LEArray(packetData, 24, 4);
			mSendTime.Integer = BitConverter.ToUInt32(packetData, 24);

			Endian.LEArray(packetData, 28, 4);
			mSendTime.Fraction = BitConverter.ToUInt32(packetData, 28);
		}

		public byte[] PacketData
		{
			get {
				// The layout matches the parsing constructor's offsets, so each field returns to
				// the position it was read from.
				byte[] data = new byte[RtpTimingPacket.kRTPTimingPacketSize];
				Array.Copy (mRTPHeader.PacketData, 0, data, 0, 4);
				byte[] ts = BitConverter.GetBytes(mTimestamp);
				Endian.LEArray(ts);
				Array.Copy(ts, 0, data, 4, 4);

				byte[] refTimeInt = BitConverter.GetBytes(mReferenceTime.Integer);
				Endian.LEArray (refTimeInt);
				Array.Copy(refTimeInt, 0, data, 8, 4);

				byte[] refTimeFrac = BitConverter.GetBytes(mReferenceTime.Fraction);
				Endian.LEArray (refTimeFrac);
				Array.Copy(refTimeFrac, 0, data, 12, 4);

				byte[] receivedTimeInt = BitConverter.GetBytes(mReceievedTime.Integer);
				Endian.LEArray (receivedTimeInt);
				Array.Copy(receivedTimeInt, 0, data, 16, 4);

				byte[] receivedTimeFrac = BitConverter.GetBytes(mReceievedTime.Fraction);
				Endian.LEArray (receivedTimeFrac);
				Array.Copy(receivedTimeFrac, 0, data, 20, 4);

				byte[] sentTimeInt = BitConverter.GetBytes(mSendTime.Integer);
				Endian.LEArray (sentTimeInt);
				Array.Copy(sentTimeInt, 0, data, 24, 4);

				byte[] sentTimeFrac = BitConverter.GetBytes(mSendTime.Fraction);
				Endian.LEArray (sentTimeFrac);
				Array.Copy(sentTimeFrac, 0, data, 28, 4);

				return data;
			}
		}

		/// <summary>
		/// Any length other than 32 yields null, so callers must check the result before use.
		/// </summary>
		public static RtpTimingPacket PacketFromData(RtpHeader header, byte[] packetData)
		{
			if (packetData.Length != kRTPTimingPacketSize) {
				return null; }

			return new RtpTimingPacket(header, packetData);
		}

		public RtpTimeField ReferenceTime { get { return mReferenceTime; } }

		public RtpTimeField ReceivedTime { get { return mReceievedTime; } }

		public RtpTimeField SentTime { get { return mSendTime; } }

		RtpHeader mRTPHeader;
		uint mTimestamp;
		RtpTimeField mReferenceTime;
		RtpTimeField mReceievedTime;
		RtpTimeField mSendTime;
	}
}
