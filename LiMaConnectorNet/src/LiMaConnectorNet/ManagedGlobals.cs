/*
 * Holds a static slot for a shared CheckoutStatePoolingHander, set to null by the static
 * constructor. Disposing releases nothing.
 */
using System;

namespace LiMaConnectorNet {
	internal class ManagedGlobals : IDisposable {
		public ManagedGlobals() {}

		static ManagedGlobals() {
			csPooling = null;
		}

		protected unsafe virtual void Dispose(bool disposing) {
		}

		public unsafe void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public static CheckoutStatePoolingHander csPooling;
	}
}
