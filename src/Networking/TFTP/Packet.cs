/*
 * Base class for the TFTP packets: ToArray serializes a packet and FromArray parses one. ToArray
 * gives the packet a fresh MemoryStream and BinaryWriter, then calls the virtual WriteContents.
 * Overrides call the base version first so the two-byte opcode leads, then append their own fields
 * through the protected Write overloads. FromArray reads the opcode from the first two bytes and
 * passes the remaining bytes to the matching subclass constructor.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace VirtualConsole.Networking.Tftp
{
  public abstract class Packet
  {
    private readonly Opcode opcode;
    private MemoryStream? data;
    private BinaryWriter? dataWriter;

    public Opcode Opcode => this.opcode;

    /// <summary>
    /// Null-forgiving accessor; each Write overload calls EnsureDataWriter before using it.
    /// </summary>
    private BinaryWriter DataWriter => dataWriter!;

    public Packet(Opcode opcode) => this.opcode = opcode;

    /// <summary>
    /// Lazily creates the stream and writer so a Write called outside ToArray still has a target.
    /// </summary>
    private void EnsureDataWriter()
    {
      this.data ??= new MemoryStream();

      this.dataWriter ??= new BinaryWriter(this.data);
    }

    /// <summary>
    /// Writes the string as ASCII bytes followed by a zero terminator, the field format
    /// RequestPacket splits on when parsing.
    /// </summary>
    protected void Write(string value)
    {
      this.EnsureDataWriter();
      byte[] chars = Encoding.ASCII.GetBytes(value);
      this.DataWriter.Write(chars);
      this.DataWriter.Write((byte)0);
    }

    protected void Write(byte[] value)
    {
      this.EnsureDataWriter();
      this.DataWriter.Write(value);
    }

    protected void Write(byte value)
    {
      this.EnsureDataWriter();
      this.DataWriter.Write(value);
    }

    protected void Write(sbyte value)
    {
      this.EnsureDataWriter();
      this.DataWriter.Write(value);
    }

    /// <summary>
    /// Only this overload converts to network byte order. For example, 0x0102 becomes 0x0201 on a
    /// little-endian host, and BinaryWriter then emits bytes 01 02.
    /// </summary>
    protected void Write(ushort value)
    {
      this.EnsureDataWriter();
      this.DataWriter.Write((ushort)IPAddress.HostToNetworkOrder((short)value));
    }

    protected void Write(uint value)
    {
      this.EnsureDataWriter();
      this.DataWriter.Write(value);
    }

    protected void Write(ulong value)
    {
      this.EnsureDataWriter();
      this.DataWriter.Write(value);
    }

    protected void Write(short value)
    {
      this.EnsureDataWriter();
      this.DataWriter.Write(value);
    }

    protected void Write(int value)
    {
      this.EnsureDataWriter();
      this.DataWriter.Write(value);
    }

    protected void Write(long value)
    {
      this.EnsureDataWriter();
      this.DataWriter.Write(value);
    }

    protected void Write(float value)
    {
      this.EnsureDataWriter();
      this.DataWriter.Write(value);
    }

    protected void Write(double value)
    {
      this.EnsureDataWriter();
      this.DataWriter.Write(value);
    }

    public virtual byte[] ToArray()
    {
      // Replacing the stream on every call keeps repeated calls from appending to earlier output.
      this.data = new MemoryStream();
      this.dataWriter = new BinaryWriter(this.data);

      this.WriteContents();

      return this.data.ToArray();
    }

    /// <summary>
    /// Gets a new Packet from an array of bytes.
    /// </summary>
    /// <param name="packet">The packet data to read from.</param>
    public static Packet FromArray(byte[] packet)
    {
      if (packet == null)
        throw new ArgumentNullException(nameof(packet));

      if (packet.Length < 2)
        throw new InvalidPacketException("No opcode was present.");

      // Opcode bytes 00 04 give opVal 4 on any host.
      ushort opVal = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(packet, 0));

      if (!Enum.IsDefined(typeof(Opcode), opVal))
        throw new InvalidPacketException($"An unrecognised opcode '{opVal}' was detected.");

      Opcode op = (Opcode)opVal;
      byte[]? packetData = null;
      // With exactly two bytes, packetData stays null and is passed on as is.
      if (packet.Length > 2)
      {
        packetData = new byte[packet.Length - 2];
        Buffer.BlockCopy(packet, 2, packetData, 0, packet.Length - 2);
      }
      switch (op)
      {
        case Opcode.ReadRequest:
          return new ReadRequestPacket(packetData!);

        case Opcode.WriteRequest:
          return new WriteRequestPacket(packetData!);

        case Opcode.Data:
          return new DataPacket(packetData!);

        case Opcode.Acknowledgment:
          return new AckPacket(packetData!);

        case Opcode.Error:
          return new ErrorPacket(packetData!);

        case Opcode.OptionAcknowledgment:
          return new OAckPacket(packetData!);
      }

      // Reached when an opcode is defined in the enum but has no case above.
      throw new InvalidPacketException("An unknown opcode was specified.");
    }

    /// <summary>
    /// Emits the opcode as two big-endian bytes, so every packet starts with its opcode.
    /// </summary>
    protected virtual void WriteContents() => this.Write((ushort)this.opcode);
  }
}
