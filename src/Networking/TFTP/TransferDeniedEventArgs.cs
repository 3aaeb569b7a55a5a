using System;
using System.Net;

namespace VirtualConsole.Networking.Tftp
{
    /// <summary>
    /// Supplies arguments for the TransferDenied event. Occurs when an incoming request is denied.
    /// </summary>
    public class TransferDeniedEventArgs : EventArgs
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
        /// <value>The transfer direction.</value>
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
        /// Gets the denial reason.
        /// </summary>
        /// <value>The deny reason.</value>
        public DenyReason Reason
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransferDeniedEventArgs"/> class.
        /// </summary>
        /// <param name="remoteHost">The remote host.</param>
        /// <param name="direction">The direction.</param>
        /// <param name="filename">The filename.</param>
        /// <param name="reason">The deny reason.</param>
        public TransferDeniedEventArgs(IPEndPoint remoteHost, TransferDirection direction, string filename, DenyReason reason)
        {
            // Values are stored as given, with no null checks. Filename may be empty when the
            // reason is InvalidFilename.
            RemoteHost = remoteHost;
            Direction = direction;
            Filename = filename;
            // Reason is a DenyReason value, so handlers can branch on it. TransferAbortedEventArgs
            // carries free text instead.
            Reason = reason;
        }
    }
}
