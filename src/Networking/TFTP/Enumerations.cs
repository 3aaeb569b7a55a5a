namespace VirtualConsole.Networking.Tftp
{
    /// <summary>
    /// Specifies the allowed Opcode values.
    /// </summary>
    public enum Opcode : ushort
    {
        /// <summary>
        /// The Read Request Opcode.
        /// </summary>
        ReadRequest = 1,
        /// <summary>
        /// The Write Request Opcode.
        /// </summary>
        WriteRequest,
        /// <summary>
        /// The Data Opcode.
        /// </summary>
        Data,
        /// <summary>
        /// The Acknowledgment Opcode.
        /// </summary>
        Acknowledgment,
        /// <summary>
        /// The Error Opcode.
        /// </summary>
        Error,
        /// <summary>
        /// The Option Acknowledgment Opcode.
        /// </summary>
        OptionAcknowledgment
    }

    /// <summary>
    /// Specifies the allowed ErrorCode values.
    /// </summary>
    public enum ErrorCode : ushort
    {
        /// <summary>
        /// Not defined, see the error message (if any).
        /// </summary>
        Undefined = 0,
        /// <summary>
        /// File not found.
        /// </summary>
        FileNotFound,
        /// <summary>
        /// Access violation.
        /// </summary>
        AccessViolation,
        /// <summary>
        /// Disk full or allocation exceeded.
        /// </summary>
        DiskFullOrAllocationExceeded,
        /// <summary>
        /// Illegal TFTP operation.
        /// </summary>
        IllegalTFTPOperation,
        /// <summary>
        /// Unknown transfer ID.
        /// </summary>
        UnknownTransferID,
        /// <summary>
        /// File already exists.
        /// </summary>
        FileAlreadyExists,
        /// <summary>
        /// No such user.
        /// </summary>
        NoSuchUser
    }

    /// <summary>
    /// Describes the direction of the transfer.
    /// </summary>
    public enum TransferDirection
    {
        /// <summary>
        /// A client is transferring a file to the local host.
        /// </summary>
        Incoming,
        /// <summary>
        /// A client is transfering a file from the local host.
        /// </summary>
        Outgoing
    }

    /// <summary>
    /// Describes the reason why an incoming request was denied.
    /// </summary>
    public enum DenyReason
    {
        /// <summary>
        /// A client requested a Read Request transfer and the ReadAccess was denied.
        /// </summary>
        ReadAccessDenied,
        /// <summary>
        /// A client requested a Write Request transfer and the WriteAccess was denied.
        /// </summary>
        WriteAccessDenied,
        /// <summary>
        /// A client requested a Read Request transfer and the file was not found.
        /// </summary>
        FileNotFound,
        /// <summary>
        /// A client requested an invalid filename (empty).
        /// </summary>
        InvalidFilename,
        /// <summary>
        /// The requested block size option was smaller than the minimum block size.
        /// </summary>
        BlockSizeTooSmall,
        /// <summary>
        /// A client requested an incoming transfer and the disk was full.
        /// </summary>
        OutOfSpace,
        /// <summary>
        /// A client requested an incoming transfer and any Write Access Error occurred.
        /// </summary>
        UnableToWrite
    }

    /// <summary>
    /// Describes the transfer mode.
    /// </summary>
    public enum TransferMode
    {
        /// <summary>
        /// 8-bit ASCII transfer mode (default RFC 1350, RFC2347).
        /// </summary>
        NetAscii,
        /// <summary>
        /// Binary transfer mode (RFC 1350, RFC2347).
        /// </summary>
        Octet,
        /// <summary>
        /// Mail transfer mode (RFC 1350, RFC2347).
        /// </summary>
        Mail
    }
}
