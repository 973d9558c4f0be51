/*
 * Turns a NetworkStream into CRLF-terminated UTF-8 lines and fixed-length byte blocks. ReadOnce
 * pulls up to 4096 bytes at a time into mBuffer, waiting through the close signaler so that a
 * SignalClose call interrupts a blocked read. ReadLine and ReadBytes both consume from that same
 * buffer, so a header line followed by a body can be read in order without losing bytes that
 * arrived together. A zero-byte read means the peer closed, and it raises
 * AirTunesConnectionClosedException.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace SymeZa.AirTunes.Server.IPNetworking
{
	internal class StreamLineReader
	{
		public StreamLineReader(NetworkStream stream, SyncCloseSignaler closeSignaler)
		{
			mStream = stream;
			mCloseSignaler = closeSignaler;
		}

		public string ReadLine()
		{
			string line;

			// Reads more only when no complete line is buffered; only IOException is turned into a
			// connection-closed exception here.
			while ((line = ReadLineFromBuffer()) == null)
			{
				try
				{
					ReadOnce();
				}
				catch (System.IO.IOException e)
				{
					throw new AirTunesConnectionClosedException("IOException on ReadLine", e);
				}
			}

			return line;
		}

		public byte[] ReadBytes(int bytes)
		{
			while (mBuffer == null || mBuffer.Length < bytes)
			{
				ReadOnce();
			}

			byte[] output = new byte[bytes];

			Array.Copy(mBuffer, output, bytes);

			int remainder = mBuffer.Length - bytes;

			if (remainder > 0)
			{
				byte[] newBuffer = new byte[remainder];
				Array.Copy(mBuffer, bytes, newBuffer, 0, remainder);
				mBuffer = newBuffer;
			}
			else
			{
				mBuffer = null;
			}

			return output;
		}

		private string ReadLineFromBuffer()
		{
			string output = null;

			if (mBuffer == null)
			{
				return output;
			}

			// Find CRLF in the buffer. Once found, return, adjust the mBuffer appropriately.
			byte lastChar = 0;

			bool foundCrlf = false;

			int idx;

			for (idx = 0; idx < mBuffer.Length; idx++)
			{
				// lastChar starts at 0, so a lone LF at index 0 never matches; idx stops on the LF
				// of the first CR LF pair.
				if (lastChar == 13 && mBuffer[idx] == 10)
				{
					foundCrlf = true;
					break;
				}

				lastChar = mBuffer[idx];
			}

			if (foundCrlf)
			{
				// This includes the CRLF, so it's actually bigger than the output line length
				int outputStrLength = idx - 1;

				// Example: for the buffer 'OK' CR LF, the loop ends at idx 3, so the line is 2
				// bytes and remainder is 4 - 4 = 0, which leaves mBuffer null.
				output = Encoding.UTF8.GetString(mBuffer, 0, outputStrLength);

				// Cut off the bits we used, save the rest

				int remainder = mBuffer.Length - (outputStrLength + 2);

				if (remainder > 0)
				{
					byte[] newBuffer = new byte[remainder];

					Array.Copy(mBuffer, outputStrLength + 2, newBuffer, 0, remainder);

					mBuffer = newBuffer;
				}
				else
				{
					mBuffer = null;
				}
			}

			return output;
		}

		private void ReadOnce()
		{
			const int MaxSizeOfRead = 4096;

			byte[] newBytes = new byte[MaxSizeOfRead];

			IAsyncResult result = mStream.BeginRead(newBytes, 0, newBytes.Length, SyncCloseSignaler.NothingAsyncCb, null);

			// Throws SyncClosedException if the signaler is closed before data arrives, so EndRead
			// is reached only when the read has completed.
			mCloseSignaler.WaitOnAsyncResult(result);

			int bytes = mStream.EndRead(result);

			if (bytes > 0 && mBuffer != null)
			{
				byte[] swapBuffer = new byte[mBuffer.Length + bytes];

				Array.Copy(mBuffer, 0, swapBuffer, 0, mBuffer.Length);
				Array.Copy(newBytes, 0, swapBuffer, mBuffer.Length, bytes);

				mBuffer = swapBuffer;
			}
			else if (bytes > 0)
			{
				mBuffer = new byte[bytes];
				Array.Copy(newBytes, mBuffer, bytes);
			}
			else if (bytes == 0)
			{
				throw new AirTunesConnectionClosedException();
			}
		}

		private NetworkStream mStream;

		private byte[] mBuffer;

		private SyncCloseSignaler mCloseSignaler;
	}
}
