using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace VirtualConsole.Networking.Tftp.Tests {

	/// <summary>
	/// A real <see cref="TftpServer"/> on 127.0.0.1 at a free port over a new root folder, the events it raised,
	/// and a plain <see cref="UdpClient"/> that plays the TFTP client.
	/// </summary>
	public sealed class TftpTestServer : IDisposable {

		public DirectoryInfo Root { get; private set; }

		public TftpServer Server { get; private set; }

		public IPEndPoint EndPoint { get; private set; }

		public UdpClient Client { get; private set; }

		private readonly List<EventArgs> events = new List<EventArgs>();

		public TftpTestServer(Int32 timeoutInterval = 2000) {
			this.Root = Directory.CreateTempSubdirectory("tftp-test-");
			using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) {
				this.EndPoint = (IPEndPoint)probe.Client.LocalEndPoint;
			}

			this.Server = new TftpServer(this.Root, IPAddress.Loopback, this.EndPoint.Port, timeoutInterval, 5);
			this.Server.ReadAccess = true;
			this.Server.WriteAccess = true;
			this.Server.TransferStarted += (sender, e) => this.Record(e);
			this.Server.TransferProgressChanged += (sender, e) => this.Record(e);
			this.Server.TransferCompleted += (sender, e) => this.Record(e);
			this.Server.TransferAborted += (sender, e) => this.Record(e);
			this.Server.TransferDenied += (sender, e) => this.Record(e);

			this.Client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
		}

		public IPEndPoint ClientEndPoint {
			get {
				return (IPEndPoint)this.Client.Client.LocalEndPoint;
			}
		}

		private void Record(EventArgs e) {
			lock (this.events) {
				this.events.Add(e);
			}
		}

		/// <summary>
		/// Waits up to five seconds for an event of the given type and returns it, or <c>null</c>.
		/// </summary>
		public T WaitFor<T>() where T : EventArgs {
			for (Int32 i = 0; i < 100; i++) {
				lock (this.events) {
					T found = this.events.OfType<T>().FirstOrDefault();
					if (found != null) {
						return found;
					}
				}
				Thread.Sleep(50);
			}
			return null;
		}

		public Byte[] CreateFile(String name, Int32 length) {
			Byte[] content = new Byte[length];
			new Random(length).NextBytes(content);
			File.WriteAllBytes(Path.Combine(this.Root.FullName, name), content);
			return content;
		}

		public void Send(Packet packet, IPEndPoint remoteEndPoint) {
			Byte[] bytes = packet.ToArray();
			this.Client.Send(bytes, bytes.Length, remoteEndPoint);
		}

		/// <summary>
		/// Receives the next packet, or returns <c>null</c> when none comes within the timeout.
		/// </summary>
		public Packet Receive(out IPEndPoint remoteEndPoint, Int32 timeout = 5000) {
			remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
			this.Client.Client.ReceiveTimeout = timeout;
			try {
				return Packet.FromArray(this.Client.Receive(ref remoteEndPoint));
			} catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut) {
				return null;
			}
		}

		/// <summary>
		/// Creates a file of three blocks, requests it and receives DATA 1; returns the transfer's end point.
		/// </summary>
		public IPEndPoint StartDownload() {
			this.CreateFile("a.bin", 3 * 512);
			this.Send(new ReadRequestPacket("a.bin", TransferMode.Octet), this.EndPoint);
			IPEndPoint transferEndPoint;
			Assert.Equal(1, Assert.IsType<DataPacket>(this.Receive(out transferEndPoint)).BlockNumber);
			return transferEndPoint;
		}

		/// <summary>
		/// Requests a write of w.bin, receives ACK 0, sends the block as a full DATA 1 and receives ACK 1; returns
		/// the transfer's end point.
		/// </summary>
		public IPEndPoint StartUpload(Byte[] block) {
			this.Send(new WriteRequestPacket("w.bin", TransferMode.Octet), this.EndPoint);
			IPEndPoint transferEndPoint;
			Assert.Equal(0, Assert.IsType<AckPacket>(this.Receive(out transferEndPoint)).BlockNumber);
			this.Send(new DataPacket(1, block), transferEndPoint);
			Assert.Equal(1, Assert.IsType<AckPacket>(this.Receive(out transferEndPoint)).BlockNumber);
			return transferEndPoint;
		}

		/// <summary>
		/// Whether a temp file holds the content, as the temp file of an upload does while it runs.
		/// </summary>
		public static Boolean TempFolderHolds(Byte[] content) {
			foreach (String file in Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp")) {
				try {
					if (File.ReadAllBytes(file).SequenceEqual(content)) {
						return true;
					}
				} catch (IOException) {
					// Deleted meanwhile by another test's server.
				}
			}
			return false;
		}

		/// <summary>
		/// Sends the read request, acknowledges an OACK with ACK 0, then receives and acknowledges DATA blocks
		/// numbered one up, wrapping after 65535 and skipping a repeated block, until one is shorter than the block size.
		/// </summary>
		public Byte[] Download(ReadRequestPacket request, Int32 blockSize, out OAckPacket oack) {
			this.Send(request, this.EndPoint);
			IPEndPoint transferEndPoint;
			Packet packet = this.Receive(out transferEndPoint);
			oack = packet as OAckPacket;
			if (oack != null) {
				this.Send(new AckPacket(0), transferEndPoint);
				packet = this.Receive(out transferEndPoint);
			}

			MemoryStream content = new MemoryStream();
			UInt16 expected = 1;
			while (true) {
				DataPacket data = Assert.IsType<DataPacket>(packet);
				if (data.BlockNumber != (UInt16)(expected - 1)) {
					Assert.Equal(expected, data.BlockNumber);
					Byte[] bytes = data.Data ?? new Byte[0];
					content.Write(bytes, 0, bytes.Length);
					this.Send(new AckPacket(expected), transferEndPoint);
					if (bytes.Length < blockSize) {
						return content.ToArray();
					}
					expected++;
				}
				packet = this.Receive(out transferEndPoint);
			}
		}

		/// <summary>
		/// Sends the write request, then the content in DATA blocks of the block size, each acknowledged, the
		/// last shorter than the block size, skipping a repeated ACK. Returns the server's first answer (ACK 0 or OACK).
		/// </summary>
		public Packet Upload(WriteRequestPacket request, Byte[] content, Int32 blockSize) {
			this.Send(request, this.EndPoint);
			IPEndPoint transferEndPoint;
			Packet first = this.Receive(out transferEndPoint);
			Assert.True(first is OAckPacket || (first is AckPacket && ((AckPacket)first).BlockNumber == 0), "first answer: " + first);

			for (Int32 offset = 0, block = 1; offset <= content.Length; offset += blockSize, block++) {
				Byte[] bytes = content.Skip(offset).Take(blockSize).ToArray();
				this.Send(new DataPacket((UInt16)block, bytes), transferEndPoint);
				AckPacket ack;
				do {
					ack = Assert.IsType<AckPacket>(this.Receive(out transferEndPoint));
				} while (ack.BlockNumber == block - 1);
				Assert.Equal(block, ack.BlockNumber);
			}
			return first;
		}

		public void Dispose() {
			this.Server.Stop();
			this.Client.Close();
			this.Root.Delete(true);
		}
	}
}
