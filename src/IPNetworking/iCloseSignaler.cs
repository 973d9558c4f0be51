using System;

namespace SymeZa.AirTunes.Server.IPNetworking
{
	internal interface ICloseSignaler
	{
		void WaitOnAsyncResult(IAsyncResult ar);

		void WaitForTimeout(int milliseconds);

		void SignalClose();

		void Reset();

		bool ShouldClose { get; }
	}
}
