using System;
using System.Net;

namespace VirtualConsole.Networking.Tftp
{
    /// <summary>
    /// Supplies arguments for the TransferAborted event. 
    /// Occurs when the transfer was aborted during remote host validation or if the whole file could not be transfered for some reason.
    /// </summary>
    public class TransferAbortedEventArgs : EventArgs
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
        /// Gets the reason.
        /// </summary>
        /// <value>The reason.</value>
        public string Reason
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransferAbortedEventArgs"/> class.
        /// </summary>
        /// <param name="remoteHost">The remote host.</param>
        /// <param name="direction">The direction.</param>
        /// <param name="filename">The filename.</param>
        /// <param name="reason">The reason.</param>
        public TransferAbortedEventArgs(IPEndPoint remoteHost, TransferDirection direction, string filename, string reason)
        {
            // Arguments are stored as passed, with no null checks, so handlers should allow for a
            // null RemoteHost or Filename.
            RemoteHost = remoteHost;
            Direction = direction;
            Filename = filename;
            // Reason is free text here, unlike TransferDeniedEventArgs, which carries a DenyReason
            // value. Handlers can display it but should not branch on its wording.
            Reason = reason;
        }
    }
}
