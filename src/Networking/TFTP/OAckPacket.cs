using System;
using System.Collections.Generic;
using System.Text;

namespace VirtualConsole.Networking.Tftp
{
    /// <summary>
    /// Provides the Option Acknowledgment packet functionality.
    /// </summary>
    public class OAckPacket : Packet
    {
        /// <summary>
        /// Gets the option collection.
        /// </summary>
        /// <value>The options.</value>
        public IDictionary<string, string> Options
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OAckPacket"/> class.
        /// </summary>
        public OAckPacket()
            : this(new Dictionary<string, string>())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OAckPacket"/> class.
        /// </summary>
        /// <param name="options">The options.</param>
        public OAckPacket(IDictionary<string, string> options)
            : base(Opcode.OptionAcknowledgment)
        {
            Options = options;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OAckPacket"/> class.
        /// </summary>
        /// <param name="packet">The packet.</param>
        public OAckPacket(byte[] packet)
            : this()
        {
            // A null array keeps the empty dictionary created by the chained constructor.
            if (packet != null)
            {
                string optionString = Encoding.ASCII.GetString(packet);
                // Options arrive as name, zero byte, value, zero byte. For example,
                // "blksize\0512\0" splits into "blksize", "512" and a trailing empty element.
                string[] optionElements = optionString.Split('\0');

                Options = new Dictionary<string, string>();

                // The Length - 1 bound stops before an unpaired last element, so the trailing
                // empty string or a name without a value is ignored.
                for (int i = 0; i < optionElements.Length - 1; i += 2)
                {
                    // Add throws ArgumentException if the same option name appears twice in one
                    // packet.
                    Options.Add(optionElements[i], optionElements[i + 1]);
                }
            }
        }

        /// <summary>
        /// Adds the option and value pair to the option list.
        /// </summary>
        /// <param name="option">The option.</param>
        /// <param name="value">The value.</param>
        public void AddOption(string option, string value)
        {
            // Options is the dictionary passed to the constructor, so this also changes the
            // caller's instance. A duplicate option name throws.
            Options.Add(option, value);
        }

        /// <summary>
        /// Writes the packet content.
        /// </summary>
        protected override void WriteContents()
        {
            base.WriteContents();

            // Each pair is written as name then value, the layout the byte-array constructor
            // splits back apart, in the dictionary's enumeration order.
            foreach (KeyValuePair<string, string> pair in Options)
            {
                Write(pair.Key);
                Write(pair.Value);
            }
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents this instance.</returns>
        public override string ToString()
        {
            if (Options.Count > 0)
            {
                StringBuilder optionBuilder = new StringBuilder();

                foreach (KeyValuePair<string, string> pair in Options)
                {
                    optionBuilder.Append(pair.Key).Append('=').Append(pair.Value).AppendLine();
                }

                return string.Format("OAckPacket - Options {0}", optionBuilder);
            }

            return "OAckPacket - No options specified";
        }
    }
}
