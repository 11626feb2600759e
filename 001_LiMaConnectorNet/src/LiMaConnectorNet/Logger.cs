using System;
using std;

namespace LiMaConnectorNet {

	public partial class Logger : IDisposable {
		private unsafe be* logFile;
		private object lock_obj;

		static string timeStamp() {
			// Yields 24-hour local time with seconds and no zone; ToLocalTime leaves an
			// already-local value unchanged.
			return (DateTime.Now).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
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
