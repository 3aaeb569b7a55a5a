using System;
using System.Net;
using System.Text;

namespace VirtualConsole.Networking.Tftp
{
    /// <summary>
    /// Provides the Error packet functionality.
    /// </summary>
    public class ErrorPacket : Packet
    {
        /// <summary>
        /// Gets the error code.
        /// </summary>
        /// <value>The error code.</value>
        public ErrorCode ErrorCode
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the error message.
        /// </summary>
        /// <value>The error message.</value>
        public string ErrorMessage
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorPacket"/> class.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        /// <param name="errorMessage">The error message.</param>
        public ErrorPacket(ErrorCode errorCode, string errorMessage)
            : base(Opcode.Error)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorPacket"/> class.
        /// </summary>
        /// <param name="packet">The packet.</param>
        public ErrorPacket(byte[] packet)
            : base(Opcode.Error)
        {
            if (packet == null)
            {
                throw new ArgumentNullException("packet");
            }

            // The array starts at the two-byte error code, so a shorter array cannot be parsed.
            if (packet.Length < 2)
            {
                throw new InvalidPacketException("The specified packet data does not form a valid Error packet.");
            }

            // The code is big-endian on the wire; for example, bytes 0x00 0x01 give 1, which is
            // FileNotFound.
            ushort errorValue = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(packet, 0));

            // The value is a ushort, matching the enum's underlying type. Codes outside the enum
            // fall back to Undefined instead of throwing.
            if (Enum.IsDefined(typeof(ErrorCode), errorValue))
            {
                ErrorCode = (ErrorCode)errorValue;
            }
            else
            {
                ErrorCode = ErrorCode.Undefined;
            }

            int errorMessageLength = packet.Length - 2;

            // With no bytes after the code, ErrorMessage stays null.
            if (errorMessageLength > 0)
            {
                // TrimEnd drops the terminating zero byte or bytes, so the message holds only its
                // text.
                ErrorMessage = Encoding.ASCII.GetString(packet, 2, errorMessageLength).TrimEnd('\0');
            }
        }

        /// <summary>
        /// Writes the packet content.
        /// </summary>
        protected override void WriteContents()
        {
            base.WriteContents();

            // The code is written as its ushort value, the same form the byte-array constructor
            // reads back.
            Write((ushort)ErrorCode);
            Write(ErrorMessage);
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents this instance.</returns>
        public override string ToString()
        {
            return string.Format("ErrorPacket - Error code {0}, Error message {1}", ErrorCode.ToString(), ErrorMessage);
        }
    }
}
