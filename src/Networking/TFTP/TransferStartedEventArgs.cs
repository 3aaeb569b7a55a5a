using System;
using System.Net;

namespace VirtualConsole.Networking.Tftp
{
    /// <summary>
    /// Supplies arguments for the TransferStarted event.
    /// </summary>
    public class TransferStartedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the remote host.
        /// </summary>
        /// <value>The remote host.</value>
        public IPEndPoint RemoteHost
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the transfer direction. <seealso cref="TransferDirection"/>
        /// </summary>
        /// <value>The diretion.</value>
        public TransferDirection Direction
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the name of the file.
        /// </summary>
        /// <value>The name of the file.</value>
        public string Filename
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the length of the file.
        /// </summary>
        /// <value>The length of the file.</value>
        public long FileLength
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransferStartedEventArgs"/> class.
        /// </summary>
        /// <param name="remoteHost">The remote host.</param>
        /// <param name="direction">The direction.</param>
        /// <param name="filename">The name of the file.</param>
        public TransferStartedEventArgs(IPEndPoint remoteHost, TransferDirection direction, string filename)
        {
            // This overload leaves FileLength at its default of 0, so a handler cannot tell an
            // unknown length from an empty file.
            RemoteHost = remoteHost;
            Direction = direction;
            Filename = filename;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransferStartedEventArgs"/> class.
        /// </summary>
        /// <param name="remoteHost">The remote host.</param>
        /// <param name="direction">The direction.</param>
        /// <param name="filename">The name of the file.</param>
        /// <param name="fileLength">The length of the file.</param>
        public TransferStartedEventArgs(IPEndPoint remoteHost, TransferDirection direction, string filename, long fileLength)
            : this(remoteHost, direction, filename)
        {
            // This overload chains to the three-argument constructor first, so both set the shared
            // fields the same way and only the length differs.
            FileLength = fileLength;
        }
    }
}
