/*
 * Serves a folder over TFTP on the command-line port with reads and writes allowed, logs each
 * transfer event, and blocks until Ctrl+C, then stops the server.
 */
using System;
using System.IO;
using System.Threading;
using VirtualConsole.Networking.Tftp;

namespace TftpServerExample {

	/// <summary>
	/// Serves a root folder over TFTP until Ctrl+C: dotnet run -- &lt;root folder&gt; &lt;port&gt;
	/// </summary>
	public static class Program {

		public static void Main(String[] args) {
			// With fewer than two arguments this throws, and a non-numeric port makes Int32.Parse
			// throw.
			TftpServer server = new TftpServer(new DirectoryInfo(args[0]), Int32.Parse(args[1]), 1000);
			server.ReadAccess = true;
			server.WriteAccess = true;

			server.TransferStarted += (sender, e) => Console.WriteLine("started {0} {1} {2} bytes", e.Direction, e.Filename, e.FileLength);
			server.TransferCompleted += (sender, e) => Console.WriteLine("completed {0} {1} {2} bytes", e.Direction, e.Filename, e.FileLength);
			server.TransferAborted += (sender, e) => Console.WriteLine("aborted {0} {1} {2}", e.Direction, e.Filename, e.Reason);
			server.TransferDenied += (sender, e) => Console.WriteLine("denied {0} {1} {2}", e.Direction, e.Filename, e.Reason);

			ManualResetEvent stopped = new ManualResetEvent(false);
			Console.CancelKeyPress += (sender, e) => {
				// Cancelling the default termination lets Main return from WaitOne and call
				// server.Stop().
				e.Cancel = true;
				stopped.Set();
			};

			Console.WriteLine("Serving {0} on port {1}. Press Ctrl+C to stop.", args[0], args[1]);
			// Blocks until the Ctrl+C handler sets the event.
			stopped.WaitOne();
			server.Stop();
		}
	}
}
