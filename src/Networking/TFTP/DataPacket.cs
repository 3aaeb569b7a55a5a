using System;
using System.Net;

namespace VirtualConsole.Networking.Tftp
{
    /// <summary>
    /// Provides the Data packet functionality.
    /// </summary>
    public class DataPacket : Packet
    {
        /// <summary>
        /// Gets the block number.
        /// </summary>
        /// <value>The block number.</value>
        public ushort BlockNumber
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the data.
        /// </summary>
        /// <value>The data.</value>
        public byte[] Data
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataPacket"/> class.
        /// </summary>
        /// <param name="blockNumber">The block number.</param>
        /// <param name="data">The data.</param>
        public DataPacket(ushort blockNumber, byte[] data)
            : base(Opcode.Data)
        {
            BlockNumber = blockNumber;
            Data = data;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataPacket"/> class.
        /// </summary>
        /// <param name="packet">The packet.</param>
        public DataPacket(byte[] packet)
            : base(Opcode.Data)
        {
            if (packet == null)
            {
                throw new ArgumentNullException("packet");
            }

            // The array starts at the block number, since the opcode is not part of it, so
            // anything shorter than those two bytes cannot be parsed.
            if (packet.Length < 2)
            {
                throw new InvalidPacketException("The specified packet data does not form a valid Data packet.");
            }

            // The block number arrives big-endian. The cast back to ushort keeps numbers above
            // 32767 positive; for example, bytes 0x80 0x01 give 32769.
            BlockNumber = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(packet, 0));

            int dataLength = packet.Length - 2;

            // A packet of exactly two bytes leaves Data null rather than an empty array, and
            // WriteContents and ToString both allow for that.
            if (dataLength > 0)
            {
                byte[] data = new byte[dataLength];

                Buffer.BlockCopy(packet, 2, data, 0, dataLength);
                Data = data;
            }
        }

        /// <summary>
        /// Writes the packet content.
        /// </summary>
        protected override void WriteContents()
        {
            base.WriteContents();

            Write(BlockNumber);

            // When Data is null, only the block number is written.
            if (Data != null)
            {
                Write(Data);
            }
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents this instance.</returns>
        public override string ToString()
        {
            return string.Format("DataPacket - Block number {0}, Data length {1} bytes", BlockNumber, Data == null ? 0 : Data.Length);
        }
    }
}
