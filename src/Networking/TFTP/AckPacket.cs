using System;
using System.Net;

namespace VirtualConsole.Networking.Tftp
{
  /// <summary>
  /// Represents an ACK packet used in the TFTP protocol.
  /// </summary>
  public class AckPacket : Packet
  {
    /// <summary>
    /// Gets or sets the block number.
    /// </summary>
    /// <value>The block number.</value>
    public ushort BlockNumber { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="AckPacket"/> class.
    /// </summary>
    /// <param name="blockNumber">The block number.</param>
    public AckPacket(ushort blockNumber)
      : base(Opcode.Acknowledgment) => this.BlockNumber = blockNumber;

    /// <summary>
    /// Initializes a new instance of the <see cref="AckPacket"/> class.
    /// </summary>
    /// <param name="packet">The packet byte data.</param>
    /// <exception cref="InvalidPacketException">If the specified packet data does not form a valid ack packet.</exception>
    public AckPacket(byte[] packet)
      : base(Opcode.Acknowledgment)
    {
      if (packet == null)
        throw new ArgumentNullException(nameof(packet));

      // The opcode has already been stripped by the caller, so an ACK body is exactly the two-byte
      // block number.
      if (packet.Length != 2)
        throw new InvalidPacketException("The specified packet data does not form a valid Ack packet.");

      // Block numbers arrive big-endian; for example, bytes 00 05 read as block 5.
      this.BlockNumber = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(packet, 0));
    }

    protected override void WriteContents()
    {
      // The base writes the opcode first, so the block number follows it on the wire.
      base.WriteContents();

      this.Write(this.BlockNumber);
    }

    public override string ToString() => $"AckPacket - Block number {this.BlockNumber}";
  }
}
