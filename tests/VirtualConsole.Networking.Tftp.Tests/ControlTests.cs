using System;
using System.Net;
using Xunit;

namespace VirtualConsole.Networking.Tftp.Tests {

	/// <summary>
	/// Tests for cancelling a single transfer and for stopping the whole server.
	/// </summary>
	public class ControlTests {

		[Fact]
		public void CancelTransfer_SendsErrorAndAborts() {
			using (TftpTestServer test = new TftpTestServer()) {
				IPEndPoint tid = test.StartDownload();
				Assert.Equal(1, test.Server.TransfersCount);

				// Cancelling by the client endpoint must send the client an error packet, raise an
				// aborted event and leave no transfer open.
				test.Server.CancelTransfer(test.ClientEndPoint);
				Assert.IsType<ErrorPacket>(test.Receive(out tid));
				Assert.Equal("cancellation by user", test.WaitFor<TransferAbortedEventArgs>().Reason);
				Assert.Equal(0, test.Server.TransfersCount);
			}
			using (TftpTestServer test = new TftpTestServer()) {
				Byte[] block = new Byte[512];
				new Random().NextBytes(block);
				test.StartUpload(block);

				test.Server.CancelTransfer(test.ClientEndPoint);
				Assert.Equal(TransferDirection.Incoming, test.WaitFor<TransferAbortedEventArgs>().Direction);
				// A cancelled upload must leave none of its received data in the temp folder.
				Assert.False(TftpTestServer.TempFolderHolds(block));
			}
		}

		[Fact]
		public void Stop_EndsOpenTransferAndAnswersNoNewRequest() {
			using (TftpTestServer test = new TftpTestServer()) {
				IPEndPoint tid = test.StartDownload();

				test.Server.Stop();
				Assert.Equal(0, test.Server.TransfersCount);
				// After Stop, neither an ack to the transfer's own endpoint nor a new read request
				// to the server endpoint gets an answer.
				test.Send(new AckPacket(1), tid);
				Assert.Null(test.Receive(out tid, 500));
				test.Send(new ReadRequestPacket("a.bin", TransferMode.Octet), test.EndPoint);
				Assert.Null(test.Receive(out tid, 500));
			}
			using (TftpTestServer test = new TftpTestServer()) {
				Byte[] block = new Byte[512];
				new Random().NextBytes(block);
				test.StartUpload(block);

				test.Server.Stop();
				Assert.False(TftpTestServer.TempFolderHolds(block));
			}
		}
	}
}
