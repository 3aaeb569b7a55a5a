/*
 * Models the TFTP read and write requests, which differ only in opcode. The parsing constructor
 * decodes the bytes after the opcode as zero-separated ASCII fields: filename, mode, then option
 * name/value pairs. WriteContents emits the fields in the same order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace VirtualConsole.Networking.Tftp;

/// <summary>
/// Used to represent a Read/Write request packet.
/// </summary>
public abstract class RequestPacket : Packet
{
  public enum RequestType
  {
    Read,

    Write
  }

  ///<summary>
  /// Gets or sets the filename of the file requested.
  ///</summary>
  ///<value>The filename.</value>
  public string Filename { get; private set; }

  ///<summary>
  /// Gets or sets the transfer mode to use.
  ///</summary>
  ///<value>The mode.</value>
  public TransferMode Mode { get; private set; }

  public IDictionary<string, string> Options { get; private set; }

  public RequestPacket(RequestType type, string filename, TransferMode mode)
    : base(type == RequestType.Read ? Opcode.ReadRequest : Opcode.WriteRequest)
  {
    this.Options = new Dictionary<string, string>();
    this.Filename = filename;
    this.Mode = mode;
  }

  public RequestPacket(RequestType type, byte[] packet)
    : base(type == RequestType.Read ? Opcode.ReadRequest : Opcode.WriteRequest)
  {
    if (packet == null)
      throw new ArgumentNullException(nameof(packet));

    // Parses the bytes that follow the opcode.
    string pckt = Encoding.ASCII.GetString(packet);
    string[] split = pckt.Split('\0');
    // Input with no zero byte yields one field and is rejected.
    if (split.Length < 2)
      throw new InvalidPacketException("The specified packet does not form a valid Request packet.");

    this.Filename = split[0];
    try
    {
      // The mode is matched case-insensitively, and the ArgumentException from an unknown mode is
      // rethrown as InvalidPacketException.
      this.Mode = this.GetTransferMode(split[1]);
    }
    catch (ArgumentException)
    {
      throw new InvalidPacketException($"Unknown transfer mode '{split[1]}' requested.");
    }

    this.Options = new Dictionary<string, string>();

    // For "a\0octet\0blksize\01024\0" the split gives five fields, the last one empty, so only i=2
    // runs and adds blksize=1024. An unpaired trailing name is skipped, and a repeated name throws
    // from Dictionary.Add.
    for (int i = 2; i < split.Length - 1; i += 2)
      this.Options.Add(split[i], split[i + 1]);
  }

  /// <summary>
  /// Throws if the option name is already present.
  /// </summary>
  public void AddOption(string option, string value) => this.Options.Add(option, value);

  private TransferMode GetTransferMode(string mode)
  {
    switch (mode.ToLower())
    {
      case "netascii": return TransferMode.NetAscii;
      case "octet": return TransferMode.Octet;
      case "mail": return TransferMode.Mail;
    }

    throw new ArgumentException("The specified transfer mode is unknown.", nameof(mode));
  }

  protected override void WriteContents()
  {
    base.WriteContents();

    this.Write(this.Filename);
    this.Write(this.Mode.GetModeString());

    // Each option follows the mode as a zero-terminated name and value, in dictionary enumeration
    // order.
    foreach (KeyValuePair<string, string> opt in this.Options)
    {
      this.Write(opt.Key);
      this.Write(opt.Value);
    }
  }
}
