using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SymeZa.AirTunes.Server.IPNetworking;
using SymeZa.AirTunes.Server.Rtp;
using SymeZa.AirTunes.Server.Rtp.Audio;
using SymeZa.AirTunes.Server.Rtsp;

namespace SymeZa.AirTunes.Server
{
	/// <summary>
	/// Answers RTSP over TCP and takes RTP over one UDP socket, both on one loopback port, until
	/// its close signaler is signalled. Decoded audio is appended to a file of PCM.
	/// </summary>
	internal class AirTunesServer
	{
		private const int TimingIntervalMs = 3000;

		public AirTunesServer(int port, string pcmPath, SyncCloseSignaler closeSignaler)
		{
			mPort = port;
			mPcmPath = pcmPath;
			mCloseSignaler = closeSignaler;
			mResendManager.PacketLatency = 250;
		}

		public void Run()
		{
			using (mUdpClient = new UdpClient(new IPEndPoint(IPAddress.Loopback, mPort)))
			using (mPcm = new FileStream(mPcmPath, FileMode.Append))
			using (mDecoder = new Decoder(352))
			{
				TcpListener listener = new TcpListener(IPAddress.Loopback, mPort);
				listener.Start();
				Logger.Write("Listening for RTSP and RTP on 127.0.0.1:{0}", mPort);

				UdpClientReader udpReader = new UdpClientReader(mUdpClient, mCloseSignaler);
				StartThread(() => RunUntilClosed(() => ReceiveRtp(udpReader)));
				StartThread(() => RunUntilClosed(SendTimingRequest));
				RunUntilClosed(() => AcceptConnection(listener));

				listener.Stop();

				foreach (Thread thread in mThreads.ToArray())
				{
					thread.Join();
				}
			}
		}

		private void StartThread(ThreadStart start)
		{
			Thread thread = new Thread(start);

			lock (mThreads)
			{
				mThreads.Add(thread);
			}

			thread.Start();
		}

		private static void RunUntilClosed(Action step)
		{
			try
			{
				while (true)
				{
					step();
				}
			}
			catch (SyncClosedException)
			{
			}
		}

		private void AcceptConnection(TcpListener listener)
		{
			IAsyncResult result = listener.BeginAcceptTcpClient(SyncCloseSignaler.NothingAsyncCb, null);
			mCloseSignaler.WaitOnAsyncResult(result);
			TcpClient client = listener.EndAcceptTcpClient(result);
			StartThread(() => ServeConnection(client));
		}

		private void ServeConnection(TcpClient client)
		{
			using (client)
			{
				NetworkStream stream = client.GetStream();
				StreamLineReader reader = new StreamLineReader(stream, mCloseSignaler);

				try
				{
					RunUntilClosed(() =>
					{
						RtspRequest request = new RtspRequest(reader);
						bool authorized = RtspAuthorizer.IsRequestAuthorized(request);

						string response = authorized ? "RTSP/1.0 200 OK\r\n" : "RTSP/1.0 401 Unauthorized\r\n";
						response += "CSeq: " + request.GetHeaderValue("CSeq") + "\r\n";

						if (!authorized)
						{
							foreach (KeyValuePair<string, string> header in RtspAuthorizer.GenerateUnauthorizedHeaders())
							{
								response += header.Key + ": " + header.Value + "\r\n";
							}
						}

						byte[] responseBytes = System.Text.Encoding.UTF8.GetBytes(response + "\r\n");
						stream.Write(responseBytes, 0, responseBytes.Length);
						Logger.Write("RTSP {0} {1}: {2}", request.Method, request.Uri, authorized ? 200 : 401);
					});
				}
				catch (Exception e) when (e is AirTunesConnectionClosedException || e is IOException)
				{
					Logger.Write("RTSP connection closed: {0}", e.Message);
				}
			}
		}

		private void ReceiveRtp(UdpClientReader udpReader)
		{
			IPEndPoint sender = null;
			byte[] data;

			try
			{
				data = udpReader.RecieveMessage(ref sender);
			}
			catch (AirTunesConnectionClosedException e)
			{
				Logger.Write("RTP receive failed: {0}", e.Message);
				return;
			}

			mSender = sender;
			RtpHeader header = new RtpHeader(data);

			switch (header.PayloadType)
			{
				case 0x60:
					ReceiveAudio(header, data);
					return;
				case 0x56:
					byte[] original = new byte[data.Length - 4];
					Array.Copy(data, 4, original, 0, original.Length);
					ReceiveAudio(new RtpHeader(original), original);
					return;
				case 0x54:
					RtpSyncHeader sync = RtpSyncHeader.PacketFromData(header, data);

					if (sync != null)
					{
						Logger.Write("Sync: timestamp {0}, now playing {1}.{2}, next timestamp {3}", sync.Timestamp, sync.NowPlaying.Integer, sync.NowPlaying.Fraction, sync.NextTimestamp);
						return;
					}
					break;
				case 0x53:
					RtpTimingPacket timing = RtpTimingPacket.PacketFromData(header, data);

					if (timing != null)
					{
						Logger.Write("Timing: reference {0}.{1}, received {2}.{3}, sent {4}.{5}", timing.ReferenceTime.Integer, timing.ReferenceTime.Fraction, timing.ReceivedTime.Integer, timing.ReceivedTime.Fraction, timing.SentTime.Integer, timing.SentTime.Fraction);
						return;
					}
					break;
			}

			Logger.Write("Dropped a packet of type 0x{0:X2}, {1} bytes", header.PayloadType, data.Length);
		}

		private void ReceiveAudio(RtpHeader header, byte[] data)
		{
			ushort sequenceNumber = header.SequenceNumber;
			Endian.LEArray(data, 4, 4);
			ulong timestamp = mTimestampFixer.FullTimestampForTimestamp(BitConverter.ToUInt32(data, 4));

			ushort expected = (ushort)(mResendManager.CurrentSequenceNumber + 1);

			if (mGotAudio && RtpTimestampFixer.SeqNumGT(sequenceNumber, expected))
			{
				mResendManager.AddMissingSequenceRange(new RtpResendRange(expected, (ushort)(sequenceNumber - expected)));
			}

			mResendManager.MarkSequenceNumberReceived(sequenceNumber);

			if (!mGotAudio || RtpTimestampFixer.SeqNumGT(sequenceNumber, mResendManager.CurrentSequenceNumber))
			{
				mResendManager.CurrentSequenceNumber = sequenceNumber;
			}

			mGotAudio = true;

			foreach (RtpResendRange range in mResendManager.GetSequencesToResend())
			{
				Send(new RtpResendHeader(new RtpHeader(true, 0x55, 0), range.Location, range.Length).PacketData, mSender);
				Logger.Write("Asked for resend of {0}", range);
			}

			byte[] payload = new byte[data.Length - 12];
			Array.Copy(data, 12, payload, 0, payload.Length);
			byte[] pcm = mDecoder.DecodeData(payload);
			mPcm.Write(pcm, 0, pcm.Length);
			Logger.Write("Audio {0} at {1}: {2} PCM bytes", sequenceNumber, timestamp, pcm.Length);
		}

		private void SendTimingRequest()
		{
			mCloseSignaler.WaitForTimeout(TimingIntervalMs);
			IPEndPoint sender = mSender;

			if (sender != null)
			{
				TimeSpan now = RtpTiming.Now;
				RtpTimeField sentTime = new RtpTimeField { Integer = (uint)now.TotalSeconds, Fraction = (uint)(now.TotalSeconds % 1 * 4294967296.0) };
				Send(new RtpTimingPacket(new RtpHeader(true, 0x52, 0), sentTime).PacketData, sender);
			}
		}

		private void Send(byte[] packet, IPEndPoint remote)
		{
			mUdpClient.Send(packet, packet.Length, remote);
		}

		private int mPort;
		private string mPcmPath;
		private SyncCloseSignaler mCloseSignaler;
		private List<Thread> mThreads = new List<Thread>();
		private UdpClient mUdpClient;
		private FileStream mPcm;
		private Decoder mDecoder;
		private RtpTimestampFixer mTimestampFixer = new RtpTimestampFixer();
		private RtpResendManager mResendManager = new RtpResendManager();
		private bool mGotAudio;
		private volatile IPEndPoint mSender;
	}
}
