/*
 * Lets a blocking wait be cancelled from another thread. Each wait blocks on a manual-reset event
 * together with an async result or a timeout. Once SignalClose sets the event, it stays set until
 * Reset, so every later wait throws SyncClosedException.
 */
using System;
using System.Threading;

namespace SymeZa.AirTunes.Server.IPNetworking
{
	internal class SyncCloseSignaler : ICloseSignaler, IDisposable
	{
        private bool mShouldClose;

        private EventWaitHandle mStoppingEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

        #region ICloseSignaler Members

        public void WaitOnAsyncResult(IAsyncResult ar)
		{
			const int WaitStopping = 0;

			// WaitAny returns the lowest signalled index, so if the close event and the read
			// complete together, closing wins.
			int result = EventWaitHandle.WaitAny(new WaitHandle[]
			{
				mStoppingEvent,
				ar.AsyncWaitHandle
			});

			if (result == WaitStopping)
			{
				throw new SyncClosedException();
			}
		}

		public void WaitForTimeout(int milliseconds)
		{
			const int WaitStopping = 0;

			// On timeout WaitAny returns WaitHandle.WaitTimeout rather than 0, so the method
			// simply returns.
			int result = EventWaitHandle.WaitAny(
				new WaitHandle[] { mStoppingEvent },
				milliseconds, true);

			if (result == WaitStopping)
			{
				throw new SyncClosedException();
			}
		}

		public void SignalClose()
		{
			mShouldClose = true;
			mStoppingEvent.Set();
		}

		public void Reset()
		{
			mShouldClose = false;
			mStoppingEvent.Reset();
		}

		public bool ShouldClose => mShouldClose;

		#endregion

		public static void NothingAsyncCb(IAsyncResult ar)
		{
			// Let the C# garbage collector to pick up the async objects after their stack is cleared.
		}

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				mStoppingEvent.Dispose();
			}
		}

		~SyncCloseSignaler()
		{
			Dispose(false);
		}

		#endregion
	}
}
