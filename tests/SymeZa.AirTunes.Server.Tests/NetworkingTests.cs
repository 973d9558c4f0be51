using SymeZa.AirTunes.Server.IPNetworking;
using Xunit;

namespace SymeZa.AirTunes.Server.Tests
{
	public class NetworkingTests
	{
		[Fact]
		public void SignalCloseEndsWaitsUntilReset()
		{
			using (SyncCloseSignaler closeSignaler = new SyncCloseSignaler())
			{
				closeSignaler.SignalClose();
				Assert.Throws<SyncClosedException>(() => closeSignaler.WaitForTimeout(10000));

				closeSignaler.Reset();
				closeSignaler.WaitForTimeout(1);
				Assert.False(closeSignaler.ShouldClose);
			}
		}
	}
}
