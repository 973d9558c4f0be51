using System.IO;
using SymeZa.AirTunes.Server.Rtp;
using SymeZa.AirTunes.Server.Rtp.Audio;
using Xunit;

namespace SymeZa.AirTunes.Server.Tests
{
	public class RtpTests
	{
		[Theory]
		[InlineData(65530, 5, true)]
		[InlineData(5, 10, true)]
		[InlineData(10, 5, false)]
		[InlineData(7, 7, false)]
		public void SequenceNumbersCompareAcrossTheWrap(int a, int b, bool before)
		{
			Assert.Equal(before, RtpTimestampFixer.SeqNumLT((ushort)a, (ushort)b));
			Assert.Equal(before, RtpTimestampFixer.SeqNumGT((ushort)b, (ushort)a));
		}

		[Fact]
		public void ResendRangeWrapsAndMergesConsecutiveNumbers()
		{
			RtpResendManager manager = new RtpResendManager { PacketLatency = 250 };
			manager.AddMissingSequenceRange(new RtpResendRange(65534, 4));
			manager.MarkSequenceNumberReceived(0);
			manager.CurrentSequenceNumber = 3;

			Assert.Equal(new[] { new RtpResendRange(1, 1), new RtpResendRange(65534, 2) }, manager.GetSequencesToResend());
		}

		[Fact]
		public void ResendsBackOffAndStopPastTheLatency()
		{
			RtpResendManager manager = new RtpResendManager { PacketLatency = 250 };
			manager.AddMissingSequenceRange(new RtpResendRange(100, 1));
			int[] askedAt = { 101, 109, 173 };
			int asked = 0;

			for (ushort current = 101; current < 1000; current++)
			{
				manager.CurrentSequenceNumber = current;

				if (manager.GetSequencesToResend().Length > 0)
				{
					Assert.Equal(askedAt[asked++], current);
				}
			}

			Assert.Equal(askedAt.Length, asked);
		}

		[Fact]
		public void TimestampsExtendAcrossRollover()
		{
			RtpTimestampFixer fixer = new RtpTimestampFixer();

			Assert.Equal(0xFFFFFF00UL, fixer.FullTimestampForTimestamp(0xFFFFFF00));
			Assert.Equal(0x100000010UL, fixer.FullTimestampForTimestamp(0x10));
			Assert.Equal(0xFFFFFFF0UL, fixer.FullTimestampForTimestamp(0xFFFFFFF0));
			Assert.Equal(0x100000020UL, fixer.FullTimestampForTimestamp(0x20));
		}

		[Fact]
		public void SyncAndTimingPacketsFollowTheirLayoutsAndRejectOtherLengths()
		{
			RtpHeader header = new RtpHeader(true, 0x54, 7);
			RtpSyncHeader sync = RtpSyncHeader.PacketFromData(header, new byte[] { 0x80, 0xD4, 0, 7, 0, 0, 1, 0, 0, 0, 0, 2, 0, 0, 0, 3, 0, 0, 0, 4 });

			Assert.Equal(256u, sync.Timestamp);
			Assert.Equal(2u, sync.NowPlaying.Integer);
			Assert.Equal(3u, sync.NowPlaying.Fraction);
			Assert.Equal(4u, sync.NextTimestamp);
			Assert.Null(RtpSyncHeader.PacketFromData(header, new byte[21]));

			byte[] request = new RtpTimingPacket(new RtpHeader(true, 0x52, 7), new RtpTimeField { Integer = 5, Fraction = 0x01020304 }).PacketData;
			Assert.Equal(new byte[] { 0x80, 0xD2, 0, 7 }, request[0..4]);
			Assert.Equal(new byte[] { 0, 0, 0, 5, 1, 2, 3, 4 }, request[24..32]);

			request[19] = 9;
			RtpTimingPacket reply = RtpTimingPacket.PacketFromData(header, request);
			Assert.Equal(9u, reply.ReceivedTime.Integer);
			Assert.Equal(0x01020304u, reply.SentTime.Fraction);
			Assert.Null(RtpTimingPacket.PacketFromData(header, new byte[31]));
		}

		[Fact]
		public void DecoderGivesTheFramesSamplesAndBadDataBackUnchanged()
		{
			using (Decoder decoder = new Decoder(352))
			{
				Assert.Equal(File.ReadAllBytes("Data/frame.pcm"), decoder.DecodeData(File.ReadAllBytes("Data/frame.alac")));

				byte[] bad = { 0xFF, 0xFF, 0xFF, 0xFF };
				Assert.Same(bad, decoder.DecodeData(bad));
			}
		}
	}
}
