using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SymeZa.AirTunes.Server.IPNetworking;
using Xunit;

namespace SymeZa.AirTunes.Server.Tests
{
	/// <summary>
	/// Each test starts the server on a free loopback port and plays the sender.
	/// </summary>
	public class ServerTests : IDisposable
	{
		private static readonly StringWriter LogText = new StringWriter();
		private static readonly TextWriter Log = TextWriter.Synchronized(LogText);
		private static readonly byte[] Frame = File.ReadAllBytes("Data/frame.alac");
		private static readonly byte[] FramePcm = File.ReadAllBytes("Data/frame.pcm");

		private readonly int mPort = FreePort();
		private readonly string mPcmPath = Path.GetTempFileName();
		private readonly SyncCloseSignaler mCloseSignaler = new SyncCloseSignaler();
		private readonly Thread mServer;
		private readonly TcpClient mRtsp = new TcpClient();
		private readonly UdpClient mUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

		static ServerTests()
		{
			Console.SetOut(Log);
		}

		public ServerTests()
		{
			Properties.Password = "secret";
			Properties.PasswordEnabled = true;
			mServer = new Thread(new AirTunesServer(mPort, mPcmPath, mCloseSignaler).Run);
			mServer.Start();

			// The UDP socket is bound before the listener starts, so a connection means both are up.
			for (int tries = 0; !mRtsp.Connected; tries++)
			{
				try
				{
					mRtsp.Connect(IPAddress.Loopback, mPort);
				}
				catch (SocketException) when (tries < 100)
				{
					Thread.Sleep(50);
				}
			}

			mUdp.Client.ReceiveTimeout = 5000;
			mUdp.Connect(IPAddress.Loopback, mPort);
		}

		public void Dispose()
		{
			mCloseSignaler.SignalClose();
			Assert.True(mServer.Join(5000));
			mRtsp.Dispose();
			mUdp.Dispose();
			File.Delete(mPcmPath);
		}

		[Fact]
		public void RtspAsksForTheDigestThenAcceptsIt()
		{
			StreamReader reader = new StreamReader(mRtsp.GetStream());
			string request = "ANNOUNCE rtsp://127.0.0.1/1 RTSP/1.0\r\nCSeq: 1\r\nContent-Length: 5\r\n\r\nv=0\r\n";
			Write(request);

			Assert.Equal("RTSP/1.0 401 Unauthorized", reader.ReadLine());
			Assert.Equal("CSeq: 1", reader.ReadLine());
			string challenge = reader.ReadLine();
			Assert.StartsWith("WWW-Authenticate: Digest realm=\"raop\", nonce=\"", challenge);
			Assert.Equal("", reader.ReadLine());

			string nonce = challenge.Split('"')[3];
			string response = RtspTests.Digest("iTunes", "secret", nonce, "ANNOUNCE", "rtsp://127.0.0.1/1");
			Write(request.Replace("CSeq: 1", "CSeq: 2\r\nAuthorization: Digest username=\"iTunes\", realm=\"raop\", nonce=\"" + nonce + "\", uri=\"rtsp://127.0.0.1/1\", response=\"" + response + "\""));

			Assert.Equal("RTSP/1.0 200 OK", reader.ReadLine());
			Assert.Equal("CSeq: 2", reader.ReadLine());
		}

		[Fact]
		public void AudioPacketsAreDecodedIntoThePcmFile()
		{
			mUdp.Send(AudioPacket(0x60, 5));
			WaitForLog("Audio 5 at");
			Stop();

			Assert.Equal(FramePcm, File.ReadAllBytes(mPcmPath));
		}

		[Fact]
		public void SkippedPacketIsAskedForAndItsResendTaken()
		{
			mUdp.Send(AudioPacket(0x60, 65535));
			mUdp.Send(AudioPacket(0x60, 1));

			byte[] resendRequest = Receive(0x55);
			Assert.Equal(new byte[] { 0x80, 0xD5, 0, 0, 0, 0, 0, 1 }, resendRequest);

			byte[] resent = AudioPacket(0x56, 0);
			mUdp.Send(resent);
			WaitForLog("Audio 0 at");
			Stop();

			Assert.Equal(3 * FramePcm.Length, new FileInfo(mPcmPath).Length);
		}

		[Fact]
		public void TimingRequestGoesOutAndRepliesAndSyncAreTaken()
		{
			mUdp.Send(new byte[] { 0x80, 0xD4, 0, 7, 0, 0, 3, 232, 0, 0, 0, 9, 0, 0, 0, 8, 0, 0, 7, 208 });
			WaitForLog("Sync: timestamp 1000, now playing 9.8, next timestamp 2000");

			byte[] timingRequest = Receive(0x52);
			Assert.Equal(32, timingRequest.Length);

			byte[] reply = new byte[32];
			reply[0] = 0x80;
			reply[1] = 0xD3;
			reply[11] = 1;
			reply[19] = 2;
			reply[31] = 3;
			mUdp.Send(reply);
			WaitForLog("Timing: reference 1.0, received 2.0, sent 0.3");
		}

		[Fact]
		public void ProgramStopsOnCtrlCAndExitsZero()
		{
			ProcessStartInfo start = new ProcessStartInfo("dotnet", "SymeZa.AirTunes.Server.dll --port " + FreePort() + " --pcm " + mPcmPath + ".program");
			start.RedirectStandardOutput = true;

			using (Process program = Process.Start(start))
			{
				Assert.StartsWith("Listening", program.StandardOutput.ReadLine());
				Process.Start("kill", "-INT " + program.Id).WaitForExit();

				Assert.True(program.WaitForExit(10000));
				Assert.Equal(0, program.ExitCode);
				Assert.Equal("Stopped.", program.StandardOutput.ReadToEnd().Trim());
			}

			File.Delete(mPcmPath + ".program");
		}

		private void Stop()
		{
			mCloseSignaler.SignalClose();
			Assert.True(mServer.Join(5000));
		}

		private void Write(string text)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			mRtsp.GetStream().Write(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// An audio packet holding the test frame; a resend (0x56) wraps it after four more bytes.
		/// </summary>
		private static byte[] AudioPacket(byte payloadType, ushort sequenceNumber)
		{
			int start = payloadType == 0x56 ? 4 : 0;
			byte[] packet = new byte[start + 12 + Frame.Length];
			packet[0] = packet[start] = 0x80;
			packet[1] = (byte)(0x80 | payloadType);
			packet[start + 1] = 0x60;
			packet[start + 2] = (byte)(sequenceNumber >> 8);
			packet[start + 3] = (byte)sequenceNumber;
			Frame.CopyTo(packet, start + 12);
			return packet;
		}

		private byte[] Receive(byte payloadType)
		{
			IPEndPoint remote = null;
			byte[] packet;

			do
			{
				packet = mUdp.Receive(ref remote);
			}
			while (packet[1] != (0x80 | payloadType));

			return packet;
		}

		private static void WaitForLog(string text)
		{
			for (int tries = 0; tries < 100; tries++)
			{
				lock (Log)
				{
					if (LogText.ToString().Contains(text))
					{
						return;
					}
				}

				Thread.Sleep(50);
			}

			Assert.Fail("not logged: " + text);
		}

		private static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}
}
