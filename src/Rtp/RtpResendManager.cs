/*
 * Tracks RTP sequence numbers reported missing and decides which to request again.
 * AddMissingSequenceRange registers numbers, and MarkSequenceNumberReceived forgets them.
 * GetSequencesToResend uses CurrentSequenceNumber and PacketLatency, which must be set beforehand;
 * it expires stale entries and returns the numbers that are due as sorted, contiguous ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SymeZa.AirTunes.Server.Rtp
{
	internal class RtpResendManager
	{
		public RtpResendManager ()
		{
			mPackets = new Dictionary<ushort, AFSRTPResendPacket>();
		}

		public ushort CurrentSequenceNumber
		{
			set {
				mCurSeqNum = value;
			}
			get {
				return mCurSeqNum;
			}
		}

		public ushort PacketLatency
		{
			set {
				mPacketLatency = value;
			}

			get {
				return mPacketLatency;
			}
		}

		public void AddMissingSequenceRange(RtpResendRange range)
		{
			// The loop stops at Max using != rather than <, so a range can wrap: Location 65534
			// with Length 4 yields 65534, 65535, 0 and 1. Length 0 adds nothing, and numbers
			// already tracked are skipped.
			for (ushort i=range.Location; i!=range.Max; i++)
			{				
				if (!mPackets.ContainsKey(i)) {
					mPackets.Add(i, new AFSRTPResendPacket(i));
				}
			}
		}

		public RtpResendRange[] GetSequencesToResend()
		{
			List<ushort> sequencesToResend = new List<ushort>();
			List<ushort> sequencesToRemove = new List<ushort>();

			foreach (var entry in mPackets)
			{
				AFSRTPResendPacket packet = entry.Value;
				// Differences wrap at 65536: current 3 and packet 65534 give 5.
				ushort curDiff = (ushort)(mCurSeqNum - packet.SequenceNumber);
				ushort lastResendDiff = (ushort)(mCurSeqNum - packet.LastResentSequenceNumber);

				// Entries older than the latency, or ahead of the current number, are removed
				// after the loop. They can still be requested one last time in this same pass.
				if ((curDiff > mPacketLatency) 
					|| (RtpTimestampFixer.SeqNumGT(packet.SequenceNumber, mCurSeqNum)))
				{
					sequencesToRemove.Add(packet.SequenceNumber);
				}

				// A new entry's last-resent number equals its own, so it is requested as soon as
				// the current number moves past it. Later requests come at growing intervals. For
				// packet 100 first asked at 108, the next request comes only once the current
				// number passes 164.
				if (lastResendDiff > (curDiff * 7/8))
				{
					packet.LastResentSequenceNumber = mCurSeqNum;
					sequencesToResend.Add(packet.SequenceNumber);
				}
			}

			foreach (var seqNum in sequencesToRemove)
			{
				mPackets.Remove (seqNum);
			}

			// The sort is numeric, so 65535 and 0 end up in separate ranges.
			sequencesToResend.Sort();
			if (sequencesToResend.Count > 15)
			{
				Logger.Write ("Warning: asking for a large resend of {0} packets.", sequencesToResend.Count);
			}
			List<RtpResendRange> resendRanges = new List<RtpResendRange> ();

			RtpResendRange curRange = new RtpResendRange();
			foreach (var seqNum in sequencesToResend)
			{
				// Consecutive numbers extend the open range: 5, 6, 7, 9 become {5, 3} and {9, 1}.
				// A first number of 0 matches the empty initial range's Max and yields {0, 1}.
				if (seqNum == curRange.Max)
				{
					curRange.Length++;
				}
				else
				{
					if (curRange.Length > 0)
					{
						resendRanges.Add (curRange);
					}
					curRange = new RtpResendRange(seqNum, 1);
				}
			}
			if (curRange.Length > 0)
			{
				resendRanges.Add (curRange);
			}

			return resendRanges.ToArray ();
		}

		public void MarkSequenceNumberReceived(ushort seqNum)
		{
			mPackets.Remove (seqNum);
		}

		Dictionary<ushort, AFSRTPResendPacket> mPackets;

		ushort mCurSeqNum;
		ushort mPacketLatency;
	}

	/// <summary>
	/// Remembers the current sequence number at which this entry was last requested. It starts at
	/// the entry's own number.
	/// </summary>
	class AFSRTPResendPacket
	{
		public AFSRTPResendPacket(ushort seqNum) 
		{
			mSeqNum = seqNum;
			mLastResentSeqNum = mSeqNum;
		}

		public ushort SequenceNumber { get { return mSeqNum; } }

		public ushort LastResentSequenceNumber
		{
			get { 
				return mLastResentSeqNum; 
			}
			set { 
				mLastResentSeqNum = value; 
			}
		}

		ushort mSeqNum;
		ushort mLastResentSeqNum;
	}

	internal struct RtpResendRange
	{
		public ushort Location;
		public ushort Length;

		public RtpResendRange(ushort location, ushort length) 
		{ 
			this.Location = location; this.Length = length; 
		} 
		public RtpResendRange(ushort location) : this(location, 0) {}

		public ushort Max
		{
			// One past the last number, wrapping at 65536.
			get { return (ushort)(Location + Length); }
		}

		public override string ToString()
		{
			return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{{{0}, {1}}}", Location, Length);
		}
	}
}
