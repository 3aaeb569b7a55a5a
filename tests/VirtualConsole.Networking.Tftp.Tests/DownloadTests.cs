using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Xunit;

namespace VirtualConsole.Networking.Tftp.Tests {

	public class DownloadTests {

		[Fact]
		public void Download_ReturnsFileAndRaisesEvents() {
			using (TftpTestServer test = new TftpTestServer()) {
				// Three full 512-byte blocks plus a 100-byte fourth, so the short last block ends
				// the transfer.
				Byte[] content = test.CreateFile("a.bin", 3 * 512 + 100);

				OAckPacket oack;
				Assert.Equal(content, test.Download(new ReadRequestPacket("a.bin", TransferMode.Octet), 512, out oack));
				// A request without options gets no OAck; data starts at once.
				Assert.Null(oack);

				TransferStartedEventArgs started = test.WaitFor<TransferStartedEventArgs>();
				Assert.Equal(TransferDirection.Outgoing, started.Direction);
				Assert.NotNull(test.WaitFor<TransferProgressChangedEventArgs>());
				TransferCompletedEventArgs completed = test.WaitFor<TransferCompletedEventArgs>();
				Assert.Equal(TransferDirection.Outgoing, completed.Direction);
				Assert.Equal(content.Length, completed.FileLength);
				Assert.Equal(0, test.Server.TransfersCount);

				// A file that cannot be opened, here locked by another writer, gets no answer and stops nothing.
				IPEndPoint from;
				using (new FileStream(Path.Combine(test.Root.FullName, "a.bin"), FileMode.Open, FileAccess.Write, FileShare.None)) {
					test.Send(new ReadRequestPacket("a.bin", TransferMode.Octet), test.EndPoint);
					Assert.Null(test.Receive(out from, 1000));
				}
			}
		}

		[Fact]
		public void Download_OfBlockSizeMultiple_EndsWithEmptyBlock_AndDropsLeadingSlash() {
			using (TftpTestServer test = new TftpTestServer()) {
				// 1024 bytes are exactly two full blocks, and a full block means more follows, so
				// the server must send an empty third block.
				Byte[] content = test.CreateFile("b.bin", 2 * 512);

				// Download returns only on a block shorter than 512: here the empty block 3.
				OAckPacket oack;
				// The leading slash is expected to be dropped, so "/b.bin" resolves to the file
				// under the root.
				Assert.Equal(content, test.Download(new ReadRequestPacket("/b.bin", TransferMode.Octet), 512, out oack));
				Assert.NotNull(test.WaitFor<TransferCompletedEventArgs>());
			}
		}

		/// <summary>
		/// Asks for a.bin with the given blksize and tsize "0", expects data in blocks of
		/// usedBlockSize and returns the options echoed in the OAck.
		/// </summary>
		private static IDictionary<String, String> DownloadWithOptions(TftpTestServer test, String blockSize, Int32 usedBlockSize, Byte[] content) {
			ReadRequestPacket request = new ReadRequestPacket("a.bin", TransferMode.Octet);
			request.AddOption("blksize", blockSize);
			request.AddOption("tsize", "0");

			OAckPacket oack;
			Assert.Equal(content, test.Download(request, usedBlockSize, out oack));
			return oack.Options;
		}

		[Fact]
		public void Options_AreAnsweredWithOAck_AndBlockSizeOutOfRangeIsLeftOut() {
			using (TftpTestServer test = new TftpTestServer()) {
				Byte[] content = test.CreateFile("a.bin", 2500);
				// A tsize of 0 in the request is answered with the real file length, 2500.
				Assert.Equal(new Dictionary<String, String> { { "blksize", "1024" }, { "tsize", "2500" } }, DownloadWithOptions(test, "1024", 1024, content));
			}
			using (TftpTestServer test = new TftpTestServer()) {
				Byte[] content = test.CreateFile("a.bin", 2500);
				// A blksize of 7 is not accepted, so it is left out of the OAck and data comes in
				// the default 512-byte blocks.
				Assert.Equal(new Dictionary<String, String> { { "tsize", "2500" } }, DownloadWithOptions(test, "7", 512, content));
			}
		}

		[Fact]
		public void BlockWraparound_DownloadsFilePast65535Blocks() {
			using (TftpTestServer test = new TftpTestServer()) {
				test.Server.BlockWraparound = true;
				// 530000 bytes in 8-byte blocks make 66250 full blocks, more than a 16-bit block
				// number can count.
				Byte[] content = test.CreateFile("big.bin", 530000);
				ReadRequestPacket request = new ReadRequestPacket("big.bin", TransferMode.Octet);
				request.AddOption("blksize", "8");

				// Download checks each block number, so block 65535 must be followed by block 0.
				OAckPacket oack;
				Assert.Equal(content, test.Download(request, 8, out oack));
				Assert.Equal(content.Length, test.WaitFor<TransferCompletedEventArgs>().FileLength);
			}
		}
	}
}
