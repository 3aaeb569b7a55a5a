using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace VirtualConsole.Networking.Tftp.Tests {

	public class UploadTests {

		[Fact]
		public void Upload_LandsInRootAndRaisesEvents_AndSameNameIsSavedAsCopy() {
			using (TftpTestServer test = new TftpTestServer()) {
				Byte[] content = new Byte[3 * 512 + 300];
				new Random().NextBytes(content);

				Assert.IsType<AckPacket>(test.Upload(new WriteRequestPacket("up.bin", TransferMode.Octet), content, 512));
				TransferCompletedEventArgs completed = test.WaitFor<TransferCompletedEventArgs>();
				Assert.Equal(TransferDirection.Incoming, completed.Direction);
				Assert.Equal(content.Length, completed.FileLength);
				Assert.Equal(TransferDirection.Incoming, test.WaitFor<TransferStartedEventArgs>().Direction);
				Assert.Equal(content, File.ReadAllBytes(Path.Combine(test.Root.FullName, "up.bin")));
				Assert.False(TftpTestServer.TempFolderHolds(content));

				Byte[] second = new Byte[100];
				test.Upload(new WriteRequestPacket("up.bin", TransferMode.Octet), second, 512);
				String copy = Path.Combine(test.Root.FullName, "up-Copy(1).bin");
				for (Int32 i = 0; i < 100 && !File.Exists(copy); i++) {
					System.Threading.Thread.Sleep(50);
				}
				Assert.Equal(second, File.ReadAllBytes(copy));
				Assert.Equal(content, File.ReadAllBytes(Path.Combine(test.Root.FullName, "up.bin")));
			}
		}

		[Fact]
		public void Upload_WithOptions_EchoesThemAndUsesTheBlockSize() {
			using (TftpTestServer test = new TftpTestServer()) {
				// With a block size of 1024 the 600-byte second block is the last; with 512 it would not be.
				Byte[] content = new Byte[1024 + 600];
				new Random(2).NextBytes(content);
				WriteRequestPacket request = new WriteRequestPacket("opt.bin", TransferMode.Octet);
				request.AddOption("blksize", "1024");
				request.AddOption("tsize", content.Length.ToString());

				OAckPacket oack = Assert.IsType<OAckPacket>(test.Upload(request, content, 1024));
				Assert.Equal(new Dictionary<String, String> { { "blksize", "1024" }, { "tsize", "1624" } }, oack.Options);
				Assert.Equal(content.Length, test.WaitFor<TransferCompletedEventArgs>().FileLength);
				Assert.Equal(content, File.ReadAllBytes(Path.Combine(test.Root.FullName, "opt.bin")));
			}
		}
	}
}
