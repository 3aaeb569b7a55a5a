using System;

namespace VirtualConsole.Networking.Tftp
{
    /// <summary>
    /// Represents a <see cref="Packet"/> related exception.
    /// </summary>
    [Serializable]
    public class InvalidPacketException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidPacketException"/> class.
        /// </summary>
        public InvalidPacketException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidPacketException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public InvalidPacketException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidPacketException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public InvalidPacketException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
