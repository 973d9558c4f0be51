/*
 * Decodes ALAC audio frames through an ALACWrapper. If decoding throws, it logs the error and
 * returns the input bytes unchanged. Dispose releases the wrapper.
 */
using System;
using System.Text;

namespace SymeZa.AirTunes.Server.Rtp.Audio
{
	sealed class Decoder : IDisposable
	{
		public Decoder (int frames)
		{
			_Alac = new ALACWrapper ();
		}

		public byte[] DecodeData (byte[] data)
		{
			try {
				uint actuallyDecoded = 0;
				return _Alac.DecodeFrame(data, ref actuallyDecoded);
			} catch (Exception ex) {
				Logger.Write ("Got bad alac data.");
				Logger.Write (ex.ToString());
				// A bad frame is passed through as-is instead of being dropped, so the caller
				// still gets an array back.
				return data;
			}
		}

		#region IDisposable implementation		
		~Decoder() {
			Dispose(false);
		}
		
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		private void Dispose(bool disposing) {
			if (disposing) {
				_Alac.Dispose ();
				_Alac = null;
			}
		}
		#endregion

		ALACWrapper _Alac;
	}
}
