using System;
using System.Net;

namespace VirtualConsole.Networking.Tftp
{
    /// <summary>
    /// Supplies arguments for the TransferProgressChanged event.
    /// </summary>
    public class TransferProgressChangedEventArgs : EventArgs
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
        /// Gets the number of transferred bytes.
        /// </summary>
        /// <value>The number of transferred bytes.</value>
        public long TransferredBytes
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the error count.
        /// </summary>
        /// <value>The error count.</value>
        public int ErrorCount
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransferProgressChangedEventArgs"/> class.
        /// </summary>
        /// <param name="remoteHost">The remote host.</param>
        /// <param name="transferredBytes">The number of transferred bytes.</param>
        /// <param name="errorCount">The error count.</param>
        public TransferProgressChangedEventArgs(IPEndPoint remoteHost, long transferredBytes, int errorCount)
        {
            // There is no Direction or Filename here, so handlers that need them must match
            // RemoteHost against the TransferStarted event.
            RemoteHost = remoteHost;
            // The count is a long, so progress past int.MaxValue bytes does not wrap.
            TransferredBytes = transferredBytes;
            ErrorCount = errorCount;
        }
    }
}
