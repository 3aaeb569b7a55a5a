using System;
using System.Net;
using Xunit;

namespace VirtualConsole.Networking.Tftp.Tests {

	public class RefusalTests {

		private static void AssertRefused(TftpTestServer test, Packet request, ErrorCode code, DenyReason reason) {
			test.Send(request, test.EndPoint);
			IPEndPoint from;
			ErrorPacket error = Assert.IsType<ErrorPacket>(test.Receive(out from));
			Assert.Equal(code, error.ErrorCode);

			TransferDeniedEventArgs denied = test.WaitFor<TransferDeniedEventArgs>();
			Assert.Equal(reason, denied.Reason);
			Assert.Equal(request is ReadRequestPacket ? TransferDirection.Outgoing : TransferDirection.Incoming, denied.Direction);
			Assert.Equal(0, test.Server.TransfersCount);
		}

		[Fact]
		public void AccessOff_IsRefused() {
			using (TftpTestServer test = new TftpTestServer()) {
				test.CreateFile("a.bin", 10);
				test.Server.ReadAccess = false;
				AssertRefused(test, new ReadRequestPacket("a.bin", TransferMode.Octet), ErrorCode.AccessViolation, DenyReason.ReadAccessDenied);
			}
			using (TftpTestServer test = new TftpTestServer()) {
				test.Server.WriteAccess = false;
				AssertRefused(test, new WriteRequestPacket("w.bin", TransferMode.Octet), ErrorCode.AccessViolation, DenyReason.WriteAccessDenied);
			}
		}

		[Fact]
		public void MissingFileAndInvalidName_AreRefused() {
			using (TftpTestServer test = new TftpTestServer()) {
				AssertRefused(test, new ReadRequestPacket("missing.bin", TransferMode.Octet), ErrorCode.FileNotFound, DenyReason.FileNotFound);
			}
			using (TftpTestServer test = new TftpTestServer()) {
				AssertRefused(test, new ReadRequestPacket("dir/a.bin", TransferMode.Octet), ErrorCode.Undefined, DenyReason.InvalidFilename);
			}
			using (TftpTestServer test = new TftpTestServer()) {
				// Saving the upload under ".." would fail after its last block was acknowledged.
				AssertRefused(test, new WriteRequestPacket("..", TransferMode.Octet), ErrorCode.Undefined, DenyReason.InvalidFilename);
			}
		}

		[Fact]
		public void FileTooLargeForBlockSize_IsRefusedWithoutWraparound() {
			using (TftpTestServer test = new TftpTestServer()) {
				test.CreateFile("big.bin", 530000);
				ReadRequestPacket request = new ReadRequestPacket("big.bin", TransferMode.Octet);
				request.AddOption("blksize", "8");
				AssertRefused(test, request, ErrorCode.Undefined, DenyReason.BlockSizeTooSmall);
			}
		}

		[Fact]
		public void TransferSizeAboveFreeSpace_IsRefused() {
			using (TftpTestServer test = new TftpTestServer()) {
				WriteRequestPacket request = new WriteRequestPacket("huge.bin", TransferMode.Octet);
				request.AddOption("tsize", Int64.MaxValue.ToString());
				AssertRefused(test, request, ErrorCode.DiskFullOrAllocationExceeded, DenyReason.OutOfSpace);
			}
		}
	}
}
