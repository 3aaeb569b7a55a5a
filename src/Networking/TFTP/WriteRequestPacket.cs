using System.Collections.Generic;
using System.Text;

namespace VirtualConsole.Networking.Tftp
{
  /// <summary>
  /// Used to represent a write request packet.
  /// </summary>
  public class WriteRequestPacket : RequestPacket
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="WriteRequestPacket"/> class.
    /// </summary>
    /// <param name="filename">The packet filename.</param>
    /// <param name="mode">The transfer mode.</param>
    public WriteRequestPacket(string filename, TransferMode mode) : base(RequestType.Write, filename, mode)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="WriteRequestPacket"/> class.
    /// </summary>
    /// <param name="packet">The packet byte data.</param>
    public WriteRequestPacket(byte[] packet) : base(RequestType.Write, packet)
    {
    }

    /// <summary>
    /// Each option is written as key=value on its own line via AppendLine, so with options the text
    /// spans several lines and ends with a newline.
    /// </summary>
    public override string ToString()
    {
      // With no options the shorter form is returned instead of an empty option list.
      if (this.Options.Count > 0)
      {
        StringBuilder options = new StringBuilder();
        foreach (KeyValuePair<string, string> opt in this.Options)
          options.Append(opt.Key).Append('=').Append(opt.Value).AppendLine();

        return $"WriteRequestPacket - Filename {this.Filename}, Mode {this.Mode}, Options {options}";
      }

      return $"WriteRequestPacket - Filename {this.Filename}, Mode {this.Mode}, No options specified";
    }
  }
}
