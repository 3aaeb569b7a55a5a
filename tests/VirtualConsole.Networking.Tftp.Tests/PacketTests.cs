using System;
using System.Collections.Generic;
using Xunit;

namespace VirtualConsole.Networking.Tftp.Tests {

	public class PacketTests {

		/// <summary>
		/// Serializes the packet and parses the bytes back, asserting the parsed packet is of type
		/// T.
		/// </summary>
		private static T RoundTrip<T>(Packet packet) where T : Packet {
			return Assert.IsType<T>(Packet.FromArray(packet.ToArray()));
		}

		[Fact]
		public void EachPacketType_RoundTrips() {
			ReadRequestPacket rrqSent = new ReadRequestPacket("a.bin", TransferMode.Octet);
			rrqSent.AddOption("blksize", "1024");
			ReadRequestPacket rrq = RoundTrip<ReadRequestPacket>(rrqSent);
			Assert.Equal("a.bin", rrq.Filename);
			Assert.Equal(TransferMode.Octet, rrq.Mode);
			Assert.Equal(new Dictionary<String, String> { { "blksize", "1024" } }, rrq.Options);

			WriteRequestPacket wrq = RoundTrip<WriteRequestPacket>(new WriteRequestPacket("b.txt", TransferMode.NetAscii));
			Assert.Equal("b.txt", wrq.Filename);
			Assert.Equal(TransferMode.NetAscii, wrq.Mode);
			Assert.Empty(wrq.Options);

			// 258 needs both bytes of the block number, so a byte order slip would show.
			DataPacket data = RoundTrip<DataPacket>(new DataPacket(258, new Byte[] { 1, 2, 3 }));
			Assert.Equal(258, data.BlockNumber);
			Assert.Equal(new Byte[] { 1, 2, 3 }, data.Data);

			// 65535 is the largest 16-bit block number and must not come back negative.
			Assert.Equal(65535, RoundTrip<AckPacket>(new AckPacket(65535)).BlockNumber);

			ErrorPacket error = RoundTrip<ErrorPacket>(new ErrorPacket(ErrorCode.FileNotFound, "nope"));
			Assert.Equal(ErrorCode.FileNotFound, error.ErrorCode);
			Assert.Equal("nope", error.ErrorMessage);

			OAckPacket oack = RoundTrip<OAckPacket>(new OAckPacket(new Dictionary<String, String> { { "tsize", "42" } }));
			Assert.Equal(new Dictionary<String, String> { { "tsize", "42" } }, oack.Options);
		}

		[Fact]
		public void InvalidPackets_Throw() {
			// Unknown opcode 9, then a single byte too short to hold an opcode.
			Assert.Throws<InvalidPacketException>(() => Packet.FromArray(new Byte[] { 0, 9 }));
			Assert.Throws<InvalidPacketException>(() => Packet.FromArray(new Byte[] { 0 }));
			// A read request whose mode "foo" is no transfer mode.
			Assert.Throws<InvalidPacketException>(() => Packet.FromArray(new Byte[] { 0, 1, (Byte)'a', 0, (Byte)'f', (Byte)'o', (Byte)'o', 0 }));
			// An ack with an extra byte after its two-byte block number.
			Assert.Throws<InvalidPacketException>(() => Packet.FromArray(new Byte[] { 0, 4, 0, 1, 2 }));
		}
	}
}
