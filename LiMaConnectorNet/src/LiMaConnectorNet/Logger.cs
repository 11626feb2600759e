/*
 * Appends timestamped lines to a file opened through the C runtime in append mode. Log and
 * ReleaseNativeResources share lock_obj, so a write and the close never overlap. Dispose closes
 * the handle once and nulls it.
 */
using System;
using System.Runtime.InteropServices;
using std;

namespace LiMaConnectorNet {

	public partial class Logger : IDisposable {
		private unsafe FILE* logFile;
		private object lock_obj;

		[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl)]
		private static unsafe extern FILE* fopen(string fileName, string mode);

		[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl)]
		private static unsafe extern int fputs(string str, FILE* file);

		[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl)]
		private static unsafe extern int fflush(FILE* file);

		[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl)]
		private static unsafe extern int fclose(FILE* file);

		public unsafe Logger(string fileName) {
			lock_obj = new object();
			logFile = fopen(fileName, "a");
		}

		public unsafe void Log(string message) {
			lock (lock_obj) {
				// Each line is the local time as yyyy-MM-dd HH:mm:ss, a space, the message and a
				// newline.
				fputs(timeStamp() + " " + message + "\n", logFile);
				// Flushing after every line puts it in the file right away instead of leaving it
				// in the runtime's buffer.
				fflush(logFile);
			}
		}

		static string timeStamp() {
			return (DateTime.Now).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
		}

		private unsafe void ReleaseNativeResources() {
			lock (lock_obj) {
				// The null check makes a second Dispose do nothing.
				if (logFile != null) {
					fclose(logFile);
					logFile = null;
				}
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
