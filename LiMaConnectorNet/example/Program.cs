using System;

namespace LiMaConnectorNet.Example {

	/// <summary>
	/// Logs two lines to the file given as the only argument and starts and stops a
	/// checkout-state polling handler.
	/// </summary>
	class Program {
		static int Main(string[] args) {
			if (args.Length != 1) {
				Console.WriteLine("usage: LiMaConnectorNet.Example.exe <log file>");
				return 1;
			}
			using (Logger logger = new Logger(args[0])) {
				logger.Log("example started");
				using (CheckoutStatePoolingHander pooling = new CheckoutStatePoolingHander()) {
					Console.WriteLine("polling thread started");
					logger.Log("polling handler started");
				}
				Console.WriteLine("polling thread stopped and joined");
			}
			Console.WriteLine("wrote two lines to " + args[0]);
			return 0;
		}
	}
}
