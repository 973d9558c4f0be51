using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using SymeZa.AirTunes.Server.IPNetworking;
using SymeZa.AirTunes.Server.Rtsp;
using Xunit;

namespace SymeZa.AirTunes.Server.Tests
{
	public class RtspTests
	{
		private const string Uri = "rtsp://127.0.0.1/1";

		public RtspTests()
		{
			Properties.Password = "secret";
			Properties.PasswordEnabled = true;
		}

		/// <summary>
		/// MD5(MD5(user:raop:password):nonce:MD5(method:uri)), in upper-case hex as the server writes it.
		/// </summary>
		internal static string Digest(string user, string password, string nonce, string method, string uri)
		{
			Func<string, string> md5 = text => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text)));
			return md5(md5(user + ":raop:" + password) + ":" + nonce + ":" + md5(method + ":" + uri));
		}

		[Fact]
		public void DigestIsCheckedAgainstPasswordMethodAndUri()
		{
			string nonce = RtspAuthorizer.GenerateUnauthorizedHeaders()["WWW-Authenticate"].Split('"')[3];
			string response = Digest("u", "secret", nonce, "ANNOUNCE", Uri);
			string good = "Digest username=\"u\", realm=\"raop\", nonce=\"" + nonce + "\", uri=\"" + Uri + "\", response=\"" + response + "\"";

			Assert.True(RtspAuthorizer.IsAuthStringGood(good, "ANNOUNCE", Uri));
			Assert.True(RtspAuthorizer.IsAuthStringGood(good.Replace(response, response.ToLowerInvariant()), "ANNOUNCE", Uri));
			Assert.False(RtspAuthorizer.IsAuthStringGood(good, "OPTIONS", "*"));
			Assert.False(RtspAuthorizer.IsAuthStringGood(good.Replace(response, Digest("u", "wrong", nonce, "ANNOUNCE", Uri)), "ANNOUNCE", Uri));
			Assert.False(RtspAuthorizer.IsAuthStringGood(good.Replace(nonce, "N").Replace(response, Digest("u", "secret", "N", "ANNOUNCE", Uri)), "ANNOUNCE", Uri));
			Assert.False(RtspAuthorizer.IsAuthStringGood(good.Replace("Digest ", "Basic "), "ANNOUNCE", Uri));
			Assert.False(RtspAuthorizer.IsAuthStringGood(good.Replace("nonce=", "once="), "ANNOUNCE", Uri));
		}

		[Fact]
		public void LinesSplitAcrossReadsAreJoinedAndAClosedPeerEndsReading()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();

			using (TcpClient peer = new TcpClient())
			using (SyncCloseSignaler closeSignaler = new SyncCloseSignaler())
			{
				peer.Connect((IPEndPoint)listener.LocalEndpoint);
				using (TcpClient server = listener.AcceptTcpClient())
				{
					StreamLineReader reader = new StreamLineReader(server.GetStream(), closeSignaler);

					peer.GetStream().Write(Encoding.UTF8.GetBytes("OPTIONS * RT"));
					peer.GetStream().Flush();
					System.Threading.Thread.Sleep(100);
					peer.GetStream().Write(Encoding.UTF8.GetBytes("SP/1.0\r\n\r\nbody"));

					Assert.Equal("OPTIONS * RTSP/1.0", reader.ReadLine());
					Assert.Equal("", reader.ReadLine());
					Assert.Equal("body", Encoding.UTF8.GetString(reader.ReadBytes(4)));

					peer.Close();
					Assert.Throws<AirTunesConnectionClosedException>(() => reader.ReadLine());
				}
			}

			listener.Stop();
		}
	}
}
