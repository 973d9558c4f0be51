/*
 * Receives one UDP datagram at a time, waiting on the shared close signaler so that a close
 * request interrupts a blocked receive. IO and socket errors come out as
 * AirTunesConnectionClosedException.
 */
using System.Net;
using System.Net.Sockets;

namespace SymeZa.AirTunes.Server.IPNetworking
{
	internal class UdpClientReader
	{
		public UdpClientReader(UdpClient client, SyncCloseSignaler closeSignaler)
		{
			mUdpClient = client;
			mCloseSignaler = closeSignaler;
		}

		public byte[] RecieveMessage(ref IPEndPoint remoteEP)
		{
			try
			{
				var result = mUdpClient.BeginReceive(SyncCloseSignaler.NothingAsyncCb, null);

				mCloseSignaler.WaitOnAsyncResult(result);

				// remoteEP is overwritten with the sender's endpoint.
				return mUdpClient.EndReceive(result, ref remoteEP);
			}
			catch (System.IO.IOException e)
			{
				throw new AirTunesConnectionClosedException("IO exception on RecieveMessage", e);
			}
			catch (SocketException e)
			{
				throw new AirTunesConnectionClosedException("SocketException exception on RecieveMessage", e);
			}
		}

		private UdpClient mUdpClient;

		private SyncCloseSignaler mCloseSignaler;
	}
}
