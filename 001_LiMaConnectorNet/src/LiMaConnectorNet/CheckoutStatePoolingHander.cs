using System;
using std;
using System.Threading;
using msclr;

namespace LiMaConnectorNet {

	public partial class CheckoutStatePoolingHander : IDisposable {

		private unsafe bf* map;

		public object m_lock;

		private Thread poolingThread;

		private bool threadIsStarted;

		private bool isRunning;

		private unsafe void stopPoolingThread() {
			lock (m_lock) {
				threadIsStarted = false;
				isRunning = false;
			}
			// Join runs after the lock is released, so the thread can still take m_lock while
			// exiting.
			poolingThread.Join();

			// Keeps this object reachable until the join returns.
			GC.KeepAlive(this);
		}

		protected unsafe virtual void Dispose(bool disposing) {
			if (disposing) {
				ReleaseNativeResources();
			}
		}

		public unsafe void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
	}
}
