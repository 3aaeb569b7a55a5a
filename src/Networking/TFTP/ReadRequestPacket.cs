using System.Collections.Generic;
using System.Text;

namespace VirtualConsole.Networking.Tftp
{
  /// <summary>
  /// Used to represent a read request packet.
  /// </summary>
  public class ReadRequestPacket : RequestPacket
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="ReadRequestPacket"/> class.
    /// </summary>
    /// <param name="filename">The packet filename.</param>
    /// <param name="mode">The transfer mode.</param>
    public ReadRequestPacket(string filename, TransferMode mode) : base(RequestType.Read, filename, mode)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ReadRequestPacket"/> class.
    /// </summary>
    /// <param name="packet">The packet byte data.</param>
    public ReadRequestPacket(byte[] packet) : base(RequestType.Read, packet)
    {
    }

    /// <summary>
    /// Lists each option as key=value on its own line. AppendLine also ends the last entry, so when
    /// options are present the returned text ends with a line break.
    /// </summary>
    public override string ToString()
    {
      if (this.Options.Count > 0)
      {
        StringBuilder options = new StringBuilder();
        foreach (KeyValuePair<string, string> opt in this.Options)
          options.Append(opt.Key).Append('=').Append(opt.Value).AppendLine();

        return $"ReadRequestPacket - Filename {this.Filename}, Mode {this.Mode}, Options {options}";
      }

      return $"ReadRequestPacket - Filename {this.Filename}, Mode {this.Mode}, No options specified";
    }
  }
}
