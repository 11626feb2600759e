/*
 * Runs a background thread, started by the constructor, that wakes every 100 ms and reads
 * isRunning under m_lock until it is cleared. Dispose(true) leads through ReleaseNativeResources
 * to stopPoolingThread, which clears both flags under the same lock and then waits for the thread
 * to exit.
 */
using System;
using std;
using System.Threading;

namespace LiMaConnectorNet {

	public partial class CheckoutStatePoolingHander : IDisposable {

		private unsafe map* map;

		public object m_lock;

		private Thread poolingThread;

		private bool threadIsStarted;

		private bool isRunning;

		public CheckoutStatePoolingHander() {
			m_lock = new object();
			isRunning = true;
			threadIsStarted = true;
			poolingThread = new Thread(pooling);
			poolingThread.Start();
		}

		private void pooling() {
			while (true) {
				lock (m_lock) {
					if (!isRunning) {
						return;
					}
				}
				Thread.Sleep(100);
			}
		}

		private unsafe void stopPoolingThread() {
			lock (m_lock) {
				threadIsStarted = false;
				isRunning = false;
			}
			// Join blocks the caller until the loop next wakes and sees isRunning false, so it can
			// take up to about one 100 ms sleep.
			poolingThread.Join();

			GC.KeepAlive(this);
		}

		private unsafe void ReleaseNativeResources() {
			// threadIsStarted is cleared by the first stop, so a second Dispose skips the join.
			if (threadIsStarted) {
				stopPoolingThread();
			}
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
