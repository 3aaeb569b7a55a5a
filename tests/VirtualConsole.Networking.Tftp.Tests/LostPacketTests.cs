using System;
using System.Net;
using Xunit;

namespace VirtualConsole.Networking.Tftp.Tests {

	public class LostPacketTests {

		[Fact]
		public void RepeatedAck_ResendsLastData() {
			using (TftpTestServer test = new TftpTestServer()) {
				IPEndPoint tid = test.StartDownload();
				// Acking block 1 moves the transfer on to block 2.
				test.Send(new AckPacket(1), tid);
				DataPacket second = Assert.IsType<DataPacket>(test.Receive(out tid));
				Assert.Equal(2, second.BlockNumber);

				// A repeated ack of block 1 means block 2 was lost, so the server must send block
				// 2 again with the same data rather than move on.
				test.Send(new AckPacket(1), tid);
				DataPacket again = Assert.IsType<DataPacket>(test.Receive(out tid));
				Assert.Equal(2, again.BlockNumber);
				Assert.Equal(second.Data, again.Data);
			}
		}

		[Fact]
		public void NoAnswer_ResendsAfterTimeout_ThenAbortsAfterRetryAttempts() {
			// With RetryAttempts at 2 the client sees block 1 exactly twice, then nothing more,
			// and the transfer aborts with reason "timeout".
			using (TftpTestServer test = new TftpTestServer(200)) {
				test.Server.RetryAttempts = 2;
				IPEndPoint tid = test.StartDownload();
				for (Int32 i = 0; i < 2; i++) {
					Assert.Equal(1, Assert.IsType<DataPacket>(test.Receive(out tid)).BlockNumber);
				}
				Assert.Null(test.Receive(out tid, 600));
				TransferAbortedEventArgs aborted = test.WaitFor<TransferAbortedEventArgs>();
				Assert.Equal("timeout", aborted.Reason);
				Assert.Equal(TransferDirection.Outgoing, aborted.Direction);
				Assert.Equal(0, test.Server.TransfersCount);
			}
			using (TftpTestServer test = new TftpTestServer(200)) {
				test.Server.RetryAttempts = 2;
				Byte[] block = new Byte[512];
				new Random().NextBytes(block);

				// On upload the unanswered ack of block 1 is sent twice before the abort, and the
				// partial data must be dropped from the temp folder.
				IPEndPoint tid = test.StartUpload(block);
				for (Int32 i = 0; i < 2; i++) {
					Assert.Equal(1, Assert.IsType<AckPacket>(test.Receive(out tid)).BlockNumber);
				}
				TransferAbortedEventArgs aborted = test.WaitFor<TransferAbortedEventArgs>();
				Assert.Equal("timeout", aborted.Reason);
				Assert.Equal(TransferDirection.Incoming, aborted.Direction);
				Assert.Equal(0, test.Server.TransfersCount);
				Assert.False(TftpTestServer.TempFolderHolds(block));
			}
		}
	}
}
