using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Timers;

namespace VirtualConsole.Networking.Tftp {

	/// <summary>
	/// TFTP server class.
	/// </summary>
	public class TftpServer {

		/// <summary>
		/// Contains the connection state of the client connecting to this TFTP server.
		/// </summary>
		private abstract class ConnectionState {

			/// <summary>
			/// Gets or sets the file name of the file being read from or written to.
			/// </summary>
			/// <value>The file name of the file being read from or written to.</value>
			public String Filename { get; set; }

			/// <summary>
			/// Gets or sets the transfer mode (commonly octet).
			/// </summary>
			/// <value>The transfer mode that the client requested.</value>
			public TransferMode Mode { get; set; }

			/// <summary>
			/// Gets or sets the <see cref="IPEndPoint"/> that represents the client's end of the connection.
			/// </summary>
			/// <value>The <see cref="IPEndPoint"/> that represents the client's end of the connection.</value>
			public IPEndPoint RemoteIPEndPoint { get; set; }

			/// <summary>
			/// Gets or sets the <see cref="IPEndPoint"/> that represents this TFTP server's end of the connection.
			/// </summary>
			/// <value>The <see cref="IPEndPoint"/> that represents this TFTP server's end of the connection.</value>
			public IPEndPoint LocalIPEndPoint { get; set; }
			
			/// <summary>
			/// Gets or sets the <see cref="UdpClient"/> through which this TFTP server communicates with the client.
			/// </summary>
			/// <value>The <see cref="UdpClient"/> through which this TFTP server communicates with the client.</value>
			public UdpClient UdpClient { get; set; }

			/// <summary>
			/// Gets or sets the <see cref="FileStream"/> through which the server accesses the file being read or
			/// written.
			/// </summary>
			/// <value>The <see cref="FileStream"/> that represents the file opened by the server.</value>
			public FileStream FileStream { get; set; }

			/// <summary>
			/// Gets or sets the length of the file being uploaded or downloaded.
			/// </summary>
			/// <value>The length of the file being uploaded or downloaded.</value>
			public Int64 FileLength { get; set; }

			/// <summary>
			/// Gets or sets the block size agreed upon between the client and this TFTP server.
			/// </summary>
			/// <value>The block size agreed upon between the client and this TFTP server.</value>
			public Int32 BlockSize { get; set; }

			/// <summary>
			/// Gets or sets the number of errors that has occurred during the the file transfer.
			/// </summary>
			/// <value>The number of errors that has occurred during the the file transfer.</value>
			public Int32 ErrorCount { get; set; }

			/// <summary>
			/// Gets or sets the TFTP options that were accepted by the server for this transfer.
			/// </summary>
			/// <value>The TFTP options that were accepted by the server for this transfer.</value>
			public IDictionary<String, String> AcceptedOptions { get; set; }

			/// <summary>
			/// Gets or sets the last TFTP packet that the server sent to the client.
			/// </summary>
			/// <value>The last TFTP packet that the server sent to the client.</value>
			public Packet LastSentPacket { get; set; }

			/// <summary>
			/// Gets or sets the timer used to resend packets upon timeout.
			/// </summary>
			/// <value>The timer used to resend packets upon timeout.</value>
			public Timer LastValidPacketTimeoutTimer { get; set; }

			/// <summary>
			/// Gets or sets the number of times the server has retried last sent packet after timeout.
			/// </summary>
			/// <value>The number of times the server has retried last sent packet after timeout.</value>
			public Byte RetryCount { get; set; }
		}

		/// <summary>
		/// Contains state information associated with a client reading a file from the server.
		/// </summary>
		private class ReadConnectionState : ConnectionState {

			/// <summary>
			/// Gets or sets the <see cref="BinaryReader"/> that the server uses to read the requested file.
			/// </summary>
			/// <value>The <see cref="BinaryReader"/> that the server uses to read the requested file.</value>
			public BinaryReader FileReader { get; set; }

			/// <summary>
			/// Gets or sets the current block number.
			/// </summary>
			/// <value>The current block number.</value>
			public UInt16 CurrentBlockNumber { get; set; }

			/// <summary>
			/// Returns the final block number.
			/// </summary>
			/// <value>The final block number (0-65535)</value>
			public UInt16 FinalBlockNumber { get; set; }

			/// <summary>
			/// Gets or sets the unwrapped final block number.
			/// </summary>
			/// <value>The unwrapped final block number.</value>
			public Int64 UnwrappedFinalBlockNumber { get; set; }

			/// <summary>
			/// Gets or sets the unwrapped block number that was last acknowledged by the client.
			/// </summary>
			/// <value>The block number that was last acknowledged by the client.</value>
			public Int64 UnwrappedLastAckBlockNumber { get; set; }

			/// <summary>
			/// Gets or sets a value indicating whether the server has sent the last packet of the data transfer.
			/// </summary>
			/// <value>A value indicating whether the server has sent the last packet of the data transfer.</value>
			public Boolean SentLastPacket { get; set; }
		}

		/// <summary>
		/// Contains state information associated with a client writing a file to the server.
		/// </summary>
		private class WriteConnectionState : ConnectionState {

			/// <summary>
			/// Gets or sets the <see cref="BinaryWriter"/> that the server uses to write the requested file.
			/// </summary>
			/// <value>The <see cref="BinaryWriter"/> that the server uses to write the requested file.</value>
			public BinaryWriter FileWriter { get; set; }

			/// <summary>
			/// Gets or sets the temporary filename of the received file before it is saved with the correct
			/// filename.
			/// </summary>
			/// <value>The file name of the temporary file.</value>
			public String TempFilename { get; set; }

			/// <summary>
			/// Gets or sets the current acknowledgment number.
			/// </summary>
			/// <value>The current acknowledgment number.</value>
			public UInt16 CurrentAckNumber { get; set; }
		}

		/// <summary>
		/// Carries the per-transfer socket and the client endpoint through BeginReceive's
		/// AsyncState, so the callback can end the receive on the right UdpClient.
		/// </summary>
		private struct UdpState {
			/// <summary>
			/// Gets the <see cref="UdpClient"/>.
			/// </summary>
			/// <value>The <see cref="UdpClient"/>.</value>
			public UdpClient UdpClient { get; private set; }

			/// <summary>
			/// Gets the remote <see cref="IPEndPoint"/>.
			/// </summary>
			/// <value>The remote <see cref="IPEndPoint"/>.</value>
			public IPEndPoint RemoteIPEndPoint { get; private set; }

			/// <summary>
			/// Initializes a new instance of the <see cref="UdpState"/> struct.
			/// </summary>
			/// <param name="udpClient">The <see cref="UdpClient"/>.</param>
			/// <param name="remoteIPEndPoint">The remote <see cref="IPEndPoint"/>.</param>
			public UdpState(UdpClient udpClient, IPEndPoint remoteIPEndPoint) : this() {
				UdpClient = udpClient;
				RemoteIPEndPoint = remoteIPEndPoint;
			}
		}

		private const Int32 DefaultPort = 69;
		/// <summary>
		/// The size used whenever blksize is absent or rejected.
		/// </summary>
		private const Int32 DefaultBlockSize = 512;
		private const Byte DefaultRetryAttempts = 5;

		private const String BlockSizeOptionName = "blksize";
		private const String TransferSizeOptionName = "tsize";

		/// <summary>
		/// A requested blksize outside 8..65464 is not accepted and falls back to DefaultBlockSize.
		/// </summary>
		private const Int32 MinimumBlockSize = 8;
		private const Int32 MaximumBlockSize = 65464;

		/// <summary>
		/// Used as the modulus when BlockWraparound folds the final block number into 16 bits.
		/// </summary>
		private const UInt16 MaximumBlockNumber = UInt16.MaxValue;

		/// <summary>
		/// Occurs when a client connects to this TFTP server and begins to receive or send a file.
		/// </summary>
		public event EventHandler<TransferStartedEventArgs> TransferStarted;

		/// <summary>
		/// Occurs when a file transfer completes.
		/// </summary>
		public event EventHandler<TransferCompletedEventArgs> TransferCompleted;

		/// <summary>
		/// Occurs when a file transfer is aborted.
		/// </summary>
		public event EventHandler<TransferAbortedEventArgs> TransferAborted;

		/// <summary>
		/// Occurs when a file transfer in progress progresses.
		/// </summary>
		public event EventHandler<TransferProgressChangedEventArgs> TransferProgressChanged;

		/// <summary>
		/// Occurs when a file transfer is denied.
		/// </summary>
		public event EventHandler<TransferDeniedEventArgs> TransferDenied;

		private readonly DirectoryInfo rootDirectory;

		/// <summary>
		/// One transfer per client endpoint. Every access is made under lock(connections), because
		/// receive callbacks and timers run on pool threads.
		/// </summary>
		private readonly IDictionary<IPEndPoint, ConnectionState> connections;
		/// <summary>
		/// Maps each retransmit timer back to its transfer. CloseConnection removes the entry, and
		/// after that a late Elapsed finds nothing to resend.
		/// </summary>
		private readonly IDictionary<Timer, ConnectionState> timerConnections;

		// Bind the LOCAL TID to this endpoint.
		private readonly IPEndPoint localIPEndPoint;
		/// <summary>
		/// Receives only the initial requests. Each transfer then runs on its own UdpClient bound
		/// to a random local port.
		/// </summary>
		private UdpClient server;

		private static readonly Random random;

		/// <summary>
		/// Gets or sets the timeout interval in milliseconds indicating how long this TFTP server should wait before
		/// resending the last sent packet.
		/// </summary>
		/// <value>The timeout interval for this TFTP server in milliseconds.</value>
		public Int32 TimeoutInterval { get; set; }

		/// <summary>
		/// Gets or sets the number of retry attempts before this TFTP server gives up sending the last packet.
		/// </summary>
		/// <value>The number of retry attempts before this TFTP server gives up sending the last packet.</value>
		public Byte RetryAttempts { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this TFTP server allows clients to upload files.
		/// </summary>
		/// <value>
		/// <c>true</c> if this TFTP server allows clients to upload files; otherwise, <c>false</c>.
		/// </value>
		public Boolean WriteAccess { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this TFTP server allows clients to download files from it.
		/// </summary>
		/// <value>
		/// <c>true</c> if this TFTP server allows clients to download files from it; otherwise, <c>false</c>.
		/// </value>
		public Boolean ReadAccess { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the server wraps around block numbers.
		/// </summary>
		/// <remarks>
		/// <para>
		/// If this is <c>true</c>, then files will be transferred even if the amount of blocks will exceed 65535.
		/// Clients will however receive block number 0 following block number 65535.
		/// </para>
		/// <para>
		/// Use this option with caution, since it breaks the TFTP standard but may increase compatibility.
		/// </para>
		/// </remarks>
		/// <value>
		/// <c>true</c> if the server wraps around block numbers; otherwise, <c>false</c>.
		/// </value>
		public Boolean BlockWraparound { get; set; }

		/// <summary>
		/// Gets the number of transfers taking place on this TFTP server.
		/// </summary>
		/// <value>The number of transfers taking placed on this TFTP server.</value>
		public Int32 TransfersCount {
			get {
				// Read without taking the lock.
				return connections.Count;
			}
		}

		static TftpServer() {
			random = new Random();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TftpServer"/> class.
		/// </summary>
		/// <remarks>
		/// The TFTP server will be bound to <see cref="IPAddress.Any"/> on the default TFTP port. The retry
		/// count will be five.
		/// </remarks>
		/// <param name="root">The root directory from which files are uploaded and to which files are
		/// downloaded.</param>
		/// <param name="timeoutInterval">The timeout interval for this TFTP server.</param>
		public TftpServer(DirectoryInfo root, Int32 timeoutInterval)
			: this(root, DefaultPort, timeoutInterval) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="TftpServer"/> class.
		/// </summary>
		/// <param name="root">The root directory from which files are uploaded and to which files are
		/// downloaded.</param>
		/// <param name="port">The port this TFTP server should bind to.</param>
		/// <param name="timeoutInterval">The timeout interval for this TFTP server.</param>
		public TftpServer(DirectoryInfo root, Int32 port, Int32 timeoutInterval)
			: this(root, new IPEndPoint(IPAddress.Any, port), timeoutInterval, DefaultRetryAttempts) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="TftpServer"/> class.
		/// </summary>
		/// <param name="root">The root directory from which files are uploaded and to which files are
		/// downloaded.</param>
		/// <param name="ipAddress">The IP the server will bind to.</param>
		/// <param name="timeoutInterval">The timeout interval for this TFTP server.</param>
		public TftpServer(DirectoryInfo root, IPAddress ipAddress, Int32 timeoutInterval)
			: this(root, new IPEndPoint(ipAddress, DefaultPort), timeoutInterval, DefaultRetryAttempts) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="TftpServer"/> class.
		/// </summary>
		/// <param name="root">The root directory from which files are uploaded and to which files are
		/// downloaded.</param>
		/// <param name="ipAddress">The IP the server will bind to.</param>
		/// <param name="port">The UDP port the server will bind to.</param>
		/// <param name="timeoutInterval">The timeout interval for this TFTP server.</param>
		/// <param name="retryCount">The number of retry attempts available to all clients.</param>
		public TftpServer(DirectoryInfo root, IPAddress ipAddress, Int32 port, Int32 timeoutInterval, Byte retryCount)
			: this(root, new IPEndPoint(ipAddress, port), timeoutInterval, retryCount) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="TftpServer"/> class.
		/// </summary>
		/// <param name="root">The root directory from which files are uploaded and to which files are
		/// downloaded.</param>
		/// <param name="localEndPoint">The endpoint the server will bind to.</param>
		/// <param name="timeoutInterval">The timeout interval for this TFTP server.</param>
		/// <param name="retryCount">The number of retry attempts available to all clients.</param>
		public TftpServer(DirectoryInfo root, IPEndPoint localEndPoint, Int32 timeoutInterval, Byte retryCount) {
			connections = new Dictionary<IPEndPoint, ConnectionState>();
			timerConnections = new Dictionary<Timer, ConnectionState>();

			rootDirectory = root;
			localIPEndPoint = localEndPoint;
			TimeoutInterval = timeoutInterval;
			RetryAttempts = retryCount;

			// Receiving starts before the constructor returns. ReadAccess and WriteAccess start
			// false, so requests that arrive before they are set are denied.
			server = new UdpClient(localEndPoint);
			server.BeginReceive(ServerReceiveCallback, null);
		}

		private void ServerReceiveCallback(IAsyncResult result) {
			try {
				// Placeholder only; EndReceive replaces it with the sender's endpoint.
				IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);
				Byte[] receivedBytes = server.EndReceive(result, ref endPoint);

				/* Immediately after beginning the asynchronous receive operation, handle the packet. This is done
				 * because HandlePacket may sleep for a while, thus blocking the asynchronous listen. */
				BeginServerListen();

				// FromArray may throw InvalidPacketException. The listen has already been
				// re-armed, so one malformed datagram does not stop the server.
				Packet packet = Packet.FromArray(receivedBytes);
				System.Diagnostics.Trace.TraceInformation("Received packet with opcode {0}.", packet.Opcode);
				HandlePacket(server, packet, endPoint);
			} catch (SocketException ex) {
				// A UDP socket can report an ICMP "port unreachable" from an earlier send as
				// ConnectionReset on a later receive. The listen is re-armed because the error
				// does not concern this request.
				if(ex.SocketErrorCode == SocketError.ConnectionReset) {
					// A packet was sent to a TFTP connection that no longer listens and returned an ICMP error.
					BeginServerListen();
				}
				else {
					System.Diagnostics.Trace.TraceError("Error in server receive callback. {0}.", ex);
				}
			} catch (ObjectDisposedException ex) {
				// Stop closes the server socket, so a pending receive completes with this
				// exception. The listen is not re-armed, and listening ends.
				System.Diagnostics.Trace.TraceError("Error in server receive callback. {0}.", ex);
			} catch (InvalidPacketException ex) {
				System.Diagnostics.Trace.TraceError("Error in server receive callback. {0}.", ex);
			}
		}

		/// <summary>
		/// This callback does not re-arm itself. Every send path calls BeginReceive before sending,
		/// so one receive is armed per packet sent.
		/// </summary>
		private void ConnectionReceiveCallback(IAsyncResult result) {
			try {
				// The endpoint stored at BeginReceive time is only a starting value; EndReceive
				// overwrites it with the actual sender.
				UdpState state = (UdpState)result.AsyncState;
				IPEndPoint endPoint = state.RemoteIPEndPoint;
				UdpClient udpClient = state.UdpClient;
				Byte[] receivedBytes = udpClient.EndReceive(result, ref endPoint);

				Packet packet = Packet.FromArray(receivedBytes);

				HandlePacket(udpClient, packet, endPoint);
			} catch (SocketException ex) {
				System.Diagnostics.Trace.TraceError("Error in connection receive callback. {0}.", ex);
			} catch (ObjectDisposedException ex) {
				System.Diagnostics.Trace.TraceError("Error in connection receive callback. {0}.", ex);
			} catch (InvalidPacketException ex) {
				System.Diagnostics.Trace.TraceError("Error in connection receive callback. {0}.", ex);
			}
		}

		/// <summary>
		/// Runs on a pool thread each time a transfer's timer elapses. If the timer was already
		/// removed by CloseConnection, nothing is resent.
		/// </summary>
		private void TimeoutCallback(Object sender, ElapsedEventArgs e) {
			Timer timer = (Timer)sender;

			// The lock is held across ResendLastPacket. That call may reach CloseConnection, which
			// takes this same lock again; this works because Monitor locks are re-entrant on the
			// same thread.
			lock (timerConnections) {
				if (timerConnections.ContainsKey(timer)) {
					ConnectionState state = timerConnections[timer];

					try {
						this.ResendLastPacket(state);
					} catch (ObjectDisposedException ex) {
						System.Diagnostics.Trace.TraceError("Error in timeout callback. {0}.", ex);
					} catch (SocketException ex) {
						System.Diagnostics.Trace.TraceError("Error in timeout callback. {0}.", ex);
					}
				}
			}
		}

		/// <summary>
		/// On ConnectionReset the receive is retried. Any other SocketException is swallowed and
		/// leaves the server socket without a pending receive.
		/// </summary>
		private void BeginServerListen() {
			try {
				server.BeginReceive(ServerReceiveCallback, null);
			} catch (SocketException exception) {
				if (exception.SocketErrorCode == SocketError.ConnectionReset) {
					/* An TFTP operation was in progress, but the other party responded with ICMP error
					 * "port inaccessible". Restart the server. */
					BeginServerListen();
				}
			}
		}

		/// <summary>
		/// Stops the TFTP server immediately and aborts all transfers.
		/// </summary>
		public void Stop() {
			try {
				// The request socket is closed first, so no new transfer states are created while
				// the existing ones are torn down.
				server.Close();

				ConnectionState[] states;
				lock (connections) {
					// Takes a snapshot under the lock, because CloseConnection removes entries
					// from connections while the loop runs.
					states = new ConnectionState[connections.Values.Count];
					connections.Values.CopyTo(states, 0);
				}

				foreach (ConnectionState state in states) {
					this.CloseConnection(state);
					if (state is WriteConnectionState) {
						// Uploads still in progress lose their partial temp file. No
						// TransferAborted event is raised here.
						File.Delete(((WriteConnectionState)state).TempFilename);
					}
				}
			} catch (SocketException ex) {
				System.Diagnostics.Trace.TraceError("Error in stop method. {0}.", ex);
			}
		}

		private IPEndPoint GetRandomLocalEndPoint() {
				// Choose a random port for the connection.
			Int32 port = random.Next(65536);
			System.Diagnostics.Trace.TraceInformation("Chose port {0} for the local TID.", port);

			return new IPEndPoint(localIPEndPoint.Address, port);
		}

		/// <summary>
		/// blksize is echoed only when valid; otherwise 512 is used silently. For a read, the
		/// client's tsize value is ignored and the server answers with the real file length, so
		/// state.FileLength must be set before this call.
		/// </summary>
		private IDictionary<String, String> ProcessReadOptions(IDictionary<String, String> options, ConnectionState state) {
			IDictionary<String, String> acceptedOptions = new Dictionary<String, String>();

			Int32 blockSize = GetBlockSize(options);
			if (blockSize > 0) {
				acceptedOptions.Add(BlockSizeOptionName, blockSize.ToString());
			} else {
				// The client specified an invalid blksize, thus assume the default block size.
				blockSize = DefaultBlockSize;
			}

			if (options.ContainsKey(TransferSizeOptionName)) {
				acceptedOptions.Add(TransferSizeOptionName, state.FileLength.ToString());
			}

			state.BlockSize = blockSize;

			return acceptedOptions;
		}

		/// <summary>
		/// Echoes the client's tsize when it is a non-negative integer. Otherwise it is left out
		/// and FileLength becomes 0. This overwrites the value CreateWriteRequestState set earlier.
		/// </summary>
		private IDictionary<String, String> ProcessWriteOptions(IDictionary<String, String> options, ConnectionState state) {
			IDictionary<String, String> acceptedOptions = new Dictionary<String, String>();

			Int32 blockSize = GetBlockSize(options);
			if (blockSize > 0) {
				acceptedOptions.Add(BlockSizeOptionName, blockSize.ToString());
			} else {
				// The client specified an invalid blksize, thus assume the default block size.
				blockSize = DefaultBlockSize;
			}

			Int64 fileLength = GetTransferSize(options);
			if (fileLength >= 0) {
				acceptedOptions.Add(TransferSizeOptionName, fileLength.ToString());
			} else {
				// The client specified an invalid tsize, thus assume the default value.
				fileLength = 0;
			}

			state.BlockSize = blockSize;
			state.FileLength = fileLength;

			return acceptedOptions;
		}

		/// <summary>
		/// Returns 0 as the "not accepted" marker, which callers test with &gt; 0 or == 0. For
		/// example, "blksize"="4" gives 0 and the transfer uses 512.
		/// </summary>
		private static Int32 GetBlockSize(IDictionary<String, String> options) {
			// If the option isn't requested, its value has not been parsed or the value is invalid, assume the
			// default block size.
			if (!options.ContainsKey(BlockSizeOptionName)) {
				return 0;
			}
			Int32 blockSize;
			if (!Int32.TryParse(options[BlockSizeOptionName], out blockSize)) {
				return 0;
			}
			if (blockSize < MinimumBlockSize || blockSize > MaximumBlockSize) {
				return 0;
			}

			return blockSize;
		}

		/// <summary>
		/// Uses -1 rather than 0 as the marker because a tsize of 0 is a valid value.
		/// </summary>
		private static Int64 GetTransferSize(IDictionary<String, String> options) {
			// If the option isn't requested, its value has not been parsed or the value is invalid, assume the
			// file length of zero.
			if (!options.ContainsKey(TransferSizeOptionName)) {
				return -1;
			}
			Int64 transferSize;
			if (!Int64.TryParse(options[TransferSizeOptionName], out transferSize) || transferSize < 0) {
				return -1;
			}

			return transferSize;
		}

		/// <summary>
		/// The socket is opened before the file. If opening the file throws, the socket is closed
		/// and the exception is rethrown for HandlePacket to log. The timer starts before the state
		/// is added to connections.
		/// </summary>
		private ReadConnectionState CreateReadRequestState(String filename, TransferMode transferMode, IDictionary<String, String> options, IPEndPoint remoteIPEndPoint) {
			ReadConnectionState state = new ReadConnectionState();

			state.Filename = filename;
			state.Mode = transferMode;
			state.RemoteIPEndPoint = remoteIPEndPoint;
			state.LocalIPEndPoint = this.GetRandomLocalEndPoint();
			state.UdpClient = new UdpClient(state.LocalIPEndPoint);

			// Open the file that the other party has requested.
			FileStream fileStream;
			try {
				fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
			} catch {
				state.UdpClient.Close();
				throw;
			}
			state.FileStream = fileStream;
			state.FileLength = fileStream.Length;

			// Process the options sent by the client.
			state.AcceptedOptions = this.ProcessReadOptions(options, state);

			// Calculate the final block number based on the file length and block size.
			state.UnwrappedFinalBlockNumber = (state.FileLength / state.BlockSize) + 1; // Will be incremented.
			if (BlockWraparound) {
				// For example, 70000 blocks with wraparound gives 70000 % 65535 = 4465.
				state.FinalBlockNumber = (UInt16)(state.UnwrappedFinalBlockNumber % MaximumBlockNumber);
			} else {
				state.FinalBlockNumber = (UInt16)state.UnwrappedFinalBlockNumber;
			}

			BinaryReader reader = new BinaryReader(fileStream);
			state.FileReader = reader;

			// Fires every TimeoutInterval milliseconds until the timer is closed. Each firing is
			// one resend attempt.
			Timer timer = new Timer(this.TimeoutInterval);
			timer.Elapsed += this.TimeoutCallback;
			timer.Start();

			lock (timerConnections) {
				this.timerConnections.Add(timer, state);
			}
			state.LastValidPacketTimeoutTimer = timer;

			return state;
		}

		private WriteConnectionState CreateWriteRequestState(String filename, TransferMode transferMode, IDictionary<String, String> options, IPEndPoint remoteIPEndPoint) {
			WriteConnectionState state = new WriteConnectionState();

			state.Filename = filename;
			state.Mode = transferMode;
			state.RemoteIPEndPoint = remoteIPEndPoint;
			state.LocalIPEndPoint = this.GetRandomLocalEndPoint();
			state.UdpClient = new UdpClient(state.LocalIPEndPoint);

			// Creates an empty file, which is why FileMode.Open below succeeds. Data is written
			// here and moved under its final name only when the transfer completes.
			String tempFilename = Path.GetTempFileName();
			state.TempFilename = tempFilename;

			// Open the file that the other party has requested.
			FileStream fileStream = new FileStream(tempFilename, FileMode.Open, FileAccess.Write, FileShare.Read);
			state.FileStream = fileStream;

			// Taken from the client's tsize, or 0. ProcessWriteOptions then sets it again.
			state.FileLength = GetFileSize(options);

			// Process the options sent by the client.
			state.AcceptedOptions = this.ProcessWriteOptions(options, state);

			BinaryWriter writer = new BinaryWriter(fileStream);
			state.FileWriter = writer;
			
			Timer timer = new Timer(this.TimeoutInterval);
			timer.Elapsed += this.TimeoutCallback;
			timer.Start();

			lock (timerConnections) {
				this.timerConnections.Add(timer, state);
			}
			state.LastValidPacketTimeoutTimer = timer;

			return state;
		}

		/// <summary>
		/// The socket is closed first so the transfer receives no more packets. Closing the reader
		/// or writer also closes the FileStream and flushes uploaded data, which must happen before
		/// the temp file is moved.
		/// </summary>
		private void CloseConnection(ConnectionState state) {
			if(state == null) {
				throw new ArgumentNullException("state");
			}

			try {
				if (state.UdpClient != null) {
					state.UdpClient.Close();
				}
			}
			catch(SocketException) {
				state.UdpClient = null;
			}

			// Close the file reader and writers.
			if (state is ReadConnectionState) {
				ReadConnectionState readState = (ReadConnectionState)state;
				if (readState.FileReader != null) {
					readState.FileReader.Close();
				}
			} else if (state is WriteConnectionState) {
				WriteConnectionState writeState = (WriteConnectionState)state;
				if (writeState.FileWriter != null) {
					writeState.FileWriter.Close();
				}
			}


			if (state.LastValidPacketTimeoutTimer != null) {
				lock (timerConnections) {
					// The entry is removed before the timer is closed, so an Elapsed event already
					// queued finds no state and does not resend.
					this.timerConnections.Remove(state.LastValidPacketTimeoutTimer);
				}
				state.LastValidPacketTimeoutTimer.Close();
			}

			// Remove the connection state from the dictionary.
			lock (connections) {
				connections.Remove(state.RemoteIPEndPoint);
			}
		}

		/// <summary>
		/// Returns 0 when tsize is absent or unparseable. A negative value is passed through
		/// unchanged.
		/// </summary>
		private static Int64 GetFileSize(IDictionary<String, String> options) {
			Int64 fileSize;
			if(!options.ContainsKey(TransferSizeOptionName) || !Int64.TryParse(options[TransferSizeOptionName], out fileSize)) {
				return 0;
			}

			return fileSize;
		}
		
		private static Boolean IsValidFilename(String filename) {
			// Rejects "", ".", "..", and any name containing a character from
			// GetInvalidFileNameChars. '/' is always among those characters, so a name with a
			// directory part is refused.
			return !new[] { String.Empty, ".", ".." }.Contains(filename) && !Path.GetInvalidFileNameChars().Any(invalidChar => filename.Contains(invalidChar.ToString()));
		}

		private static Int64 GetFreeSpace(String filename) {
			// Throws IOException when the drive cannot be queried; HandleWriteRequest turns that
			// into a denial.
			DriveInfo driveInfo = new DriveInfo(Path.GetDirectoryName(filename));
			return driveInfo.AvailableFreeSpace;
		}

		/// <summary>
		/// Cancels a TFTP transfer identified by its remote endpoint.
		/// </summary>
		/// <param name="remoteIPEndPoint">The remote endpoint identifying the transfer to cancel.</param>
		public void CancelTransfer(IPEndPoint remoteIPEndPoint) {
			// The state is looked up under the lock but acted on outside it.
			ConnectionState state = null;
			lock (connections) {
				if (connections.ContainsKey(remoteIPEndPoint)) {
					state = connections[remoteIPEndPoint];
				}
			}

			if (state != null) {
				try {
					// The error must be sent before CloseConnection, which closes the socket it is
					// sent through.
					TftpServer.SendError(state.UdpClient, ErrorCode.Undefined, "Transfer aborted by user.", remoteIPEndPoint);
				}
				catch (ObjectDisposedException) { }
				catch (SocketException) { }

				this.CloseConnection(state);
				if (state is WriteConnectionState) {
					File.Delete(((WriteConnectionState)state).TempFilename);
				}
				TransferDirection direction = ((state is ReadConnectionState) ? TransferDirection.Outgoing : TransferDirection.Incoming);
				OnTransferAborted(new TransferAbortedEventArgs(remoteIPEndPoint, direction, state.Filename, "cancellation by user"));
			}
		}

		/// <summary>
		/// Dispatches by packet type. Exceptions other than those caught here propagate to the
		/// receive callbacks; those log only SocketException, ObjectDisposedException and
		/// InvalidPacketException.
		/// </summary>
		private void HandlePacket(UdpClient udpClient, Packet packet, IPEndPoint remoteIPEndPoint) {
			ConnectionState state = null;

			lock (connections) {
				if (connections.ContainsKey(remoteIPEndPoint)) {
					state = connections[remoteIPEndPoint];
				}
			}

			if (packet is ReadRequestPacket) {
				ReadRequestPacket rrqPacket = (ReadRequestPacket)packet;

				if (state == null) {
					try {
						this.HandleReadRequest(udpClient, rrqPacket, remoteIPEndPoint);
					} catch (System.Security.SecurityException ex) {
						System.Diagnostics.Trace.TraceError("Error while handling read request. {0}.", ex);
					} catch (IOException ex) {
						System.Diagnostics.Trace.TraceError("Error while handling read request. {0}.", ex);
					} catch (UnauthorizedAccessException ex) {
						System.Diagnostics.Trace.TraceError("Error while handling read request. {0}.", ex);
					}
				} else if ((state.LastSentPacket is OAckPacket) || (state.LastSentPacket is DataPacket && ((DataPacket)state.LastSentPacket).BlockNumber == 1)) {
					try {
						this.ResendLastPacket(state);
						state.LastValidPacketTimeoutTimer.Reset();
					} catch (SocketException ex) {
						System.Diagnostics.Trace.TraceError("Error while resending last packet. {0}.", ex);
					}
				} else {
					try {
						TftpServer.SendError(udpClient, ErrorCode.IllegalTFTPOperation, "A file transfer is already taking place.", remoteIPEndPoint);
					} catch (SocketException ex) {
						System.Diagnostics.Trace.TraceError("Error while sending TFTP error packet. {0}.", ex);
					}
				}
			} else if (packet is WriteRequestPacket) {
				WriteRequestPacket wrqPacket = (WriteRequestPacket)packet;

				if (state == null) {
					this.HandleWriteRequest(udpClient, wrqPacket, remoteIPEndPoint);
				} else if ((state.LastSentPacket is OAckPacket) || (state.LastSentPacket is AckPacket && ((AckPacket)state.LastSentPacket).BlockNumber == 0)) {
					try {
						this.ResendLastPacket(state);
						state.LastValidPacketTimeoutTimer.Reset();
					} catch (SocketException ex) {
						System.Diagnostics.Trace.TraceError("Error while resending last packet. {0}.", ex);
					}
				} else {
					try {
						TftpServer.SendError(udpClient, ErrorCode.IllegalTFTPOperation, "A file transfer is already taking place.", remoteIPEndPoint);
					} catch (SocketException ex) {
						System.Diagnostics.Trace.TraceError("Error while sending TFTP error packet. {0}.", ex);
					}
				}
			} else if (packet is DataPacket) {
				DataPacket dataPacket = (DataPacket)packet;

				// DATA is accepted only on an upload state; from any other endpoint it gets an
				// error.
				if (state is WriteConnectionState) {
					this.HandleDataPacket(state as WriteConnectionState, dataPacket);
				}
				else {
					try {
						SendError(udpClient, ErrorCode.IllegalTFTPOperation, "Unexpected DATA packet received.", remoteIPEndPoint);
					} catch (SocketException ex) {
						System.Diagnostics.Trace.TraceError("Error while sending TFTP error packet. {0}.", ex);
					}
				}
			} else if (packet is AckPacket) {
				AckPacket ackPacket = (AckPacket)packet;

				if (state is ReadConnectionState) {
					this.HandleAckPacket(state as ReadConnectionState, ackPacket);
				} else {
					try {
						SendError(udpClient, ErrorCode.IllegalTFTPOperation, "Unexpected ACK packet received.", remoteIPEndPoint);
					} catch (SocketException ex) {
						System.Diagnostics.Trace.TraceError("Error while sending TFTP error packet. {0}.", ex);
					}
				}
			} else if (packet is ErrorPacket) {
				// No need to respond to an error, the client wouldn't receive the error packet anyway.
			} else if (packet is OAckPacket) {
				try {
					SendError(udpClient, ErrorCode.IllegalTFTPOperation, "Unexpected option acknowledgment received.", remoteIPEndPoint);
				} catch (SocketException ex) {
					System.Diagnostics.Trace.TraceError("Error while sending TFTP error packet. {0}.", ex);
				}
			}
		}

		/// <summary>
		/// CurrentAckNumber is always one past the last ACK sent, so it equals the DATA block
		/// expected next. For example, after ACK 0 or the OACK it is 1.
		/// </summary>
		private void HandleDataPacket(WriteConnectionState state, DataPacket dataPacket) {
			if (dataPacket.BlockNumber == state.CurrentAckNumber) {
				// A block shorter than BlockSize, or an empty one, ends the upload.
				if (dataPacket.Data == null || dataPacket.Data.Length < state.BlockSize) {
					// This is the last packet in the transfer.
					if(dataPacket.Data != null) {
						state.FileWriter.Write(dataPacket.Data);
					}
					state.FileLength = state.FileStream.Length;
					// Acknowledged before CloseConnection, which disposes the socket. The final
					// ACK is not retransmitted after that.
					this.SendAck(state);
					this.CloseConnection(state);

					String filename = state.Filename;

					// Move file to root folder.
					if(File.Exists(filename)) {
						Int32 suffix = 1;

						do {
							filename = Path.Combine(rootDirectory.FullName, Path.GetFileNameWithoutExtension(state.Filename) + "-Copy(" + suffix + ")" + Path.GetExtension(state.Filename));
							++suffix;
						} while(File.Exists(filename));
					}
					try {
						File.Move(state.TempFilename, filename);
					} catch (UnauthorizedAccessException) {
						// The received data is discarded, and the failure is reported as an abort
						// rather than a completion.
						File.Delete(state.TempFilename);
						OnTransferAborted(new TransferAbortedEventArgs(state.RemoteIPEndPoint, TransferDirection.Incoming, state.Filename, "insufficient permissions to save file"));

						return;
					}

					OnTransferCompleted(new TransferCompletedEventArgs(state.RemoteIPEndPoint, TransferDirection.Incoming, state.Filename, state.FileLength, state.ErrorCount));
					return;
				}
			}

			// Reached only for full-size blocks, because short blocks returned above.
			if (dataPacket.BlockNumber == state.CurrentAckNumber) {
				state.FileWriter.Write(dataPacket.Data);
				state.FileLength = state.FileStream.Length;
				this.OnTransferProgressChanged(new TransferProgressChangedEventArgs(state.RemoteIPEndPoint, state.FileStream.Position, state.ErrorCount));
				this.SendAck(state);

				state.LastValidPacketTimeoutTimer.Reset();
				state.RetryCount = 0;

			} else if (dataPacket.BlockNumber == state.CurrentAckNumber - 1) {
				this.ResendLastPacket(state);
				state.LastValidPacketTimeoutTimer.Reset();
			} else {
				try {
					SendError(state.UdpClient, ErrorCode.IllegalTFTPOperation, "Unexpected DATA packet received.", state.RemoteIPEndPoint);
				} catch (ObjectDisposedException) {
					System.Diagnostics.Trace.TraceError("Error while sending TFTP error packet. Server socket object has been disposed.");
				} catch (SocketException ex) {
					System.Diagnostics.Trace.TraceError("Error while sending TFTP error packet. {0}.", ex);
				}
			}
		}

		/// <summary>
		/// Checks run in order: filename, write access, then free space. Unlike reads, a leading
		/// '/' or '\' is not stripped here, so such names are refused.
		/// </summary>
		private void HandleWriteRequest(UdpClient receiverUdpClient, WriteRequestPacket wrqPacket, IPEndPoint remoteIPEndPoint) {
			String filename = Path.Combine(rootDirectory.FullName, wrqPacket.Filename);

			if (!IsValidFilename(wrqPacket.Filename)) {
				try {
					SendError(receiverUdpClient, ErrorCode.Undefined, "Illegal characters in filename.", remoteIPEndPoint);
				}
				catch (ObjectDisposedException) {
					System.Diagnostics.Trace.TraceError("Error while sending TFTP error packet. Server socket object has been disposed.");
				}
				catch (SocketException ex) {
					System.Diagnostics.Trace.TraceError("Error while sending TFTP error packet. {0}.", ex);
				}

				OnTransferDenied(new TransferDeniedEventArgs(remoteIPEndPoint, TransferDirection.Incoming, wrqPacket.Filename, DenyReason.InvalidFilename));
			} else if (!this.WriteAccess) {
				try {
					SendError(receiverUdpClient, ErrorCode.AccessViolation, "Write permission denied.", remoteIPEndPoint);
				}
				catch (ObjectDisposedException) {
					System.Diagnostics.Trace.TraceError("Error while sending TFTP error packet. Server socket object has been disposed.");
				}
				catch (SocketException ex) {
					System.Diagnostics.Trace.TraceError("Error while sending TFTP error packet. {0}.", ex);
				}

				OnTransferDenied(new TransferDeniedEventArgs(remoteIPEndPoint, TransferDirection.Incoming, wrqPacket.Filename, DenyReason.WriteAccessDenied));
			} else {
				Int64 freeSpace;
				try {
					freeSpace = GetFreeSpace(filename);
				}
				catch (IOException) {
					freeSpace = -1;
				}

				// -1 means the drive could not be queried, and the upload is refused. The
				// comparison uses the client's declared tsize, or 0 without one.
				if (freeSpace == -1 || freeSpace < GetFileSize(wrqPacket.Options)) {
					try {
						SendError(receiverUdpClient, ErrorCode.DiskFullOrAllocationExceeded, "There is not enough free space to accept the file.", remoteIPEndPoint);
					}
					catch (ObjectDisposedException) {
						System.Diagnostics.Trace.TraceError("Error while sending TFTP error packet. Server socket object has been disposed.");
					}
					catch (SocketException ex) {
						System.Diagnostics.Trace.TraceError("Error while sending TFTP error packet. {0}.", ex);
					}

					OnTransferDenied(new TransferDeniedEventArgs(remoteIPEndPoint, TransferDirection.Incoming, wrqPacket.Filename, DenyReason.OutOfSpace));
				} else {
					try {
						WriteConnectionState state = this.CreateWriteRequestState(filename, wrqPacket.Mode, wrqPacket.Options, remoteIPEndPoint);
						// The receive is armed and the state registered before any reply goes out,
						// so the client's first DATA block finds its transfer.
						state.UdpClient.BeginReceive(this.ConnectionReceiveCallback, new UdpState(state.UdpClient, remoteIPEndPoint));

						lock (connections) {
							this.connections.Add(remoteIPEndPoint, state);
						}

						this.OnTransferStarted(new TransferStartedEventArgs(remoteIPEndPoint, TransferDirection.Incoming, state.Filename, state.FileLength));

						// Any accepted option means the reply is an OACK; otherwise it is ACK 0.
						// Either way CurrentAckNumber becomes 1.
						if (state.AcceptedOptions.Count > 0) {
							this.SendOAck(state, state.AcceptedOptions);
						} else {
							this.SendAck(state);
						}
					} catch (UnauthorizedAccessException) {
						try {
							SendError(receiverUdpClient, ErrorCode.AccessViolation, "Server does not allow writing.", remoteIPEndPoint);
						}
						catch (ObjectDisposedException) {
							System.Diagnostics.Trace.TraceError("Error while sending TFTP error packet. Server socket object has been disposed.");
						}
						catch (SocketException ex) {
							System.Diagnostics.Trace.TraceError("Error while sending TFTP error packet. {0}.", ex);
						}

						OnTransferDenied(new TransferDeniedEventArgs(remoteIPEndPoint, TransferDirection.Incoming, wrqPacket.Filename, DenyReason.UnableToWrite));
					}
				}
			}
		}

		/// <summary>
		/// CurrentBlockNumber is one past the last block sent, so GetPreviousBlockNumber gives the
		/// block just sent. After an OACK it is 1, so ACK 0 acknowledges the OACK and triggers DATA
		/// block 1.
		/// </summary>
		private void HandleAckPacket(ReadConnectionState state, AckPacket ackPacket) {
			System.Diagnostics.Trace.TraceInformation("Handling Ack packet. Block number {0}, final block number {1}. Sent last? {2}.", ackPacket.BlockNumber, state.FinalBlockNumber, state.SentLastPacket);
			// Is this packet the acknowledgment of the file?
			if (ackPacket.BlockNumber == this.GetPreviousBlockNumber(state) && state.SentLastPacket) {
				// This was the last packet of the transfer and it has been acknowledged.
				this.CloseConnection(state);

				OnTransferCompleted(new TransferCompletedEventArgs(state.RemoteIPEndPoint, TransferDirection.Outgoing, state.Filename, state.FileLength, state.ErrorCount));
			} else if (ackPacket.BlockNumber == this.GetPreviousBlockNumber(state)) {
				this.OnTransferProgressChanged(new TransferProgressChangedEventArgs(state.RemoteIPEndPoint, state.FileStream.Position, state.ErrorCount));
				this.SendData(state);
				
				state.LastValidPacketTimeoutTimer.Reset();
				state.RetryCount = 0;
			} else if (ackPacket.BlockNumber == this.GetPreviousPreviousBlockNumber(state)) {
				this.ResendLastPacket(state);
				state.LastValidPacketTimeoutTimer.Reset();
			} else {
				try {
					SendError(state.UdpClient, ErrorCode.IllegalTFTPOperation, "Unknown ACK packet received.", state.RemoteIPEndPoint);
				}
				catch (ObjectDisposedException) {
					System.Diagnostics.Trace.TraceError("Error while sending TFTP error packet. Server socket object has been disposed.");
				}
				catch (SocketException ex) {
					System.Diagnostics.Trace.TraceError("Error while sending TFTP error packet. {0}.", ex);
				}
			}
		}

		/// <summary>
		/// For example, CurrentBlockNumber 1 gives -1, which becomes 65535; CurrentBlockNumber 0
		/// gives -2, which becomes 65534.
		/// </summary>
		private UInt16 GetPreviousPreviousBlockNumber(ReadConnectionState state) {
			// Get the block number of block previous to the block last sent. Consider wrapping around.
			if (this.BlockWraparound) {
				Int32 tempBlockNumber = (state.CurrentBlockNumber - 2);
				if (tempBlockNumber < 0) {
					tempBlockNumber = UInt16.MaxValue + (tempBlockNumber + 1);
				}
				return (UInt16)tempBlockNumber;
			} else {
				return (UInt16)(state.CurrentBlockNumber - 2);
			}
		}

		/// <summary>
		/// For example, CurrentBlockNumber 0 gives -1, which becomes 65535, the last block before
		/// the wrap.
		/// </summary>
		private UInt16 GetPreviousBlockNumber(ReadConnectionState state) {
			// Get the block number of the last sent block. Consider wrapping around.
			if (this.BlockWraparound) {
				Int32 tempBlockNumber = (state.CurrentBlockNumber - 1);
				if (tempBlockNumber < 0) {
					tempBlockNumber = UInt16.MaxValue + (tempBlockNumber + 1);
				}
				return (UInt16)tempBlockNumber;
			} else {
				return (UInt16)(state.CurrentBlockNumber - 1);
			}
		}

		private void HandleReadRequest(UdpClient receiverUdpClient, ReadRequestPacket rrqPacket, IPEndPoint remoteIPEndPoint) {
			String requestedFilename = rrqPacket.Filename;
			// Revert eventual leading "\" or "/".
			if (requestedFilename.Length > 0 && (requestedFilename[0] == '\\' || requestedFilename[0] == '/')) {
				if (requestedFilename.Length > 1) {
					requestedFilename = requestedFilename.Substring(1, rrqPacket.Filename.Length - 1);
				} else {
					requestedFilename = String.Empty;
				}
			}

			String filename = Path.Combine(rootDirectory.FullName, requestedFilename);

			System.Diagnostics.Trace.TraceInformation("Handling read request from {0} for {1}.", remoteIPEndPoint, requestedFilename);

			// Checks run in order: read access, filename, existence, then size.
			if (!this.ReadAccess) {
				System.Diagnostics.Trace.TraceWarning("Read access denied, sending error.");
				try {
					SendError(receiverUdpClient, ErrorCode.AccessViolation, "Read permission denied.", remoteIPEndPoint);
				}
				catch (ObjectDisposedException) {
					System.Diagnostics.Trace.TraceError("Error while sending TFTP error packet. Server socket object has been disposed.");
				}
				catch (SocketException ex) {
					System.Diagnostics.Trace.TraceError("Error while sending TFTP error packet. {0}.", ex);
				}

				OnTransferDenied(new TransferDeniedEventArgs(remoteIPEndPoint, TransferDirection.Outgoing, rrqPacket.Filename, DenyReason.ReadAccessDenied));
			} else if(!IsValidFilename(requestedFilename)) {
				System.Diagnostics.Trace.TraceWarning("Filename is invalid, sending error.");
				try {
					SendError(receiverUdpClient, ErrorCode.Undefined, "Invalid filename was specified.", remoteIPEndPoint);
				}
				catch (ObjectDisposedException) {
					System.Diagnostics.Trace.TraceError("Error while sending TFTP error packet. Server socket object has been disposed.");
				}
				catch (SocketException ex) {
					System.Diagnostics.Trace.TraceError("Error while sending TFTP error packet. {0}.", ex);
				}

				OnTransferDenied(new TransferDeniedEventArgs(remoteIPEndPoint, TransferDirection.Outgoing, requestedFilename, DenyReason.InvalidFilename));
			} else if (!File.Exists(filename)) {
				System.Diagnostics.Trace.TraceWarning("File doesn't exist, sending error.");
				try {
					SendError(receiverUdpClient, ErrorCode.FileNotFound, "Cannot find the requested file.", remoteIPEndPoint);
				}
				catch (ObjectDisposedException) {
					System.Diagnostics.Trace.TraceError("Error while sending TFTP error packet. Server socket object has been disposed.");
				}
				catch (SocketException ex) {
					System.Diagnostics.Trace.TraceError("Error while sending TFTP error packet. {0}.", ex);
				}

				OnTransferDenied(new TransferDeniedEventArgs(remoteIPEndPoint, TransferDirection.Outgoing, requestedFilename, DenyReason.FileNotFound));
			} else {
				System.Diagnostics.Trace.TraceInformation("Creating FileInfo.");
				FileInfo requestedFile = new FileInfo(filename);
				System.Diagnostics.Trace.TraceInformation("Created FileInfo.");

				// Try to parse the requested transfer size.
				Int32 blockSize = TftpServer.GetBlockSize(rrqPacket.Options);
				if (blockSize == 0) {
					blockSize = DefaultBlockSize;
				}

				// Check if the requested file is too large to be transferred with the current block size.
				if (requestedFile.Length > ((Int64)UInt16.MaxValue * blockSize) && !this.BlockWraparound) {
					System.Diagnostics.Trace.TraceWarning("File is too large for block size, sending error.");
					try {
						SendError(receiverUdpClient, ErrorCode.Undefined, "The requested file is too large to be transferred with the current block size.", remoteIPEndPoint);
					}
					catch (ObjectDisposedException) {
						System.Diagnostics.Trace.TraceError("Error while sending TFTP error packet. Server socket object has been disposed.");
					}
					catch (SocketException ex) {
						System.Diagnostics.Trace.TraceError("Error while sending TFTP error packet. {0}.", ex);
					}

					OnTransferDenied(new TransferDeniedEventArgs(remoteIPEndPoint, TransferDirection.Outgoing, requestedFilename, DenyReason.BlockSizeTooSmall));
				} else {
					System.Diagnostics.Trace.TraceInformation("Creating connection state for transfer.");
					// IOException, UnauthorizedAccessException and SecurityException thrown here
					// are caught and logged in HandlePacket.
					ReadConnectionState state = this.CreateReadRequestState(filename, rrqPacket.Mode, rrqPacket.Options, remoteIPEndPoint);

					System.Diagnostics.Trace.TraceInformation("Beginning to listen for received data.");
					state.UdpClient.BeginReceive(this.ConnectionReceiveCallback, new UdpState(state.UdpClient, remoteIPEndPoint));

					System.Diagnostics.Trace.TraceInformation("Adding state to connection list.");
					lock (connections) {
						this.connections.Add(remoteIPEndPoint, state);
					}

					System.Diagnostics.Trace.TraceInformation("Raising TransferStarted event.");
					OnTransferStarted(new TransferStartedEventArgs(remoteIPEndPoint, TransferDirection.Outgoing, state.Filename, state.FileLength));

					if (state.AcceptedOptions.Count > 0) {
						System.Diagnostics.Trace.TraceInformation("Sending OAck packet.");
						try {
							this.SendOAck(state, state.AcceptedOptions);
						}
						catch (ObjectDisposedException) {
							System.Diagnostics.Trace.TraceError("Error while sending TFTP OAck packet. Server socket object has been disposed.");
						}
						catch (SocketException ex) {
							System.Diagnostics.Trace.TraceError("Error while sending TFTP OAck packet. {0}.", ex);
						}
					} else {
						System.Diagnostics.Trace.TraceInformation("Sending DATA packet.");
						// With no options, block 1 is sent immediately; SendData then moves the
						// counter to 2.
						state.CurrentBlockNumber = 1;
						try {
							this.SendData(state);
						}
						catch (ObjectDisposedException) {
							System.Diagnostics.Trace.TraceError("Error while sending TFTP DATA packet. Server socket object has been disposed.");
						}
						catch (SocketException ex) {
							System.Diagnostics.Trace.TraceError("Error while sending TFTP DATA packet. {0}.", ex);
						}
					}
				}
			}
		}

		/// <summary>
		/// RetryCount is reset to 0 on each expected packet, while ErrorCount accumulates over the
		/// whole transfer. With RetryAttempts 5, five resends happen and the next one aborts; with
		/// 0, the first timeout aborts.
		/// </summary>
		private void ResendLastPacket(ConnectionState state) {
			if (state.RetryCount >= RetryAttempts) {
				this.CloseConnection(state);
				if (state is WriteConnectionState) {
					File.Delete(((WriteConnectionState)state).TempFilename);
				}
				OnTransferAborted(new TransferAbortedEventArgs(state.RemoteIPEndPoint, ((state is ReadConnectionState) ? TransferDirection.Outgoing : TransferDirection.Incoming), state.Filename, "timeout"));
			} else {
				state.ErrorCount++;
				state.RetryCount++;

				Byte[] packetBytes = state.LastSentPacket.ToArray();

				this.OnTransferProgressChanged(new TransferProgressChangedEventArgs(state.RemoteIPEndPoint, state.FileStream.Position, state.ErrorCount));

				System.Diagnostics.Trace.TraceInformation("Resending last packet to {0} at port {1}.", state.RemoteIPEndPoint.Address, state.RemoteIPEndPoint.Port);
				// A receive is armed before each send, because ConnectionReceiveCallback does not
				// re-arm itself.
				state.UdpClient.BeginReceive(this.ConnectionReceiveCallback, new UdpState(state.UdpClient, state.RemoteIPEndPoint));
				state.UdpClient.Send(packetBytes, packetBytes.Length, state.RemoteIPEndPoint);
				System.Diagnostics.Trace.TraceInformation("Sent last packet.");
			}
		}

		private void SendAck(WriteConnectionState state) {
			UInt16 blockNumber = state.CurrentAckNumber;

			AckPacket ackPacket = new AckPacket(blockNumber);
			Byte[] ackBytes = ackPacket.ToArray();

			state.LastSentPacket = ackPacket;
			// Advanced after the packet is built. Unchecked ushort arithmetic wraps 65535 to 0.
			state.CurrentAckNumber += 1;

			System.Diagnostics.Trace.TraceInformation("Sending Ack packet to {0} at port {1}.", state.RemoteIPEndPoint.Address, state.RemoteIPEndPoint.Port);
			state.UdpClient.BeginReceive(this.ConnectionReceiveCallback, new UdpState(state.UdpClient, state.RemoteIPEndPoint));
			state.UdpClient.Send(ackBytes, ackBytes.Length, state.RemoteIPEndPoint);
			System.Diagnostics.Trace.TraceInformation("Sent Ack packet.");
		}

		private void SendOAck(ConnectionState state, IDictionary<String, String> acceptedOptions) {
			OAckPacket oackPacket = new OAckPacket(acceptedOptions);
			Byte[] oackBytes = oackPacket.ToArray();

			state.LastSentPacket = oackPacket;
			// The OACK takes the slot of block 0: a reader then expects ACK 0, and a writer
			// expects DATA block 1.
			if (state is ReadConnectionState) {
				((ReadConnectionState)state).CurrentBlockNumber += 1;
			} else if (state is WriteConnectionState) {
				((WriteConnectionState)state).CurrentAckNumber += 1;
			}

			System.Diagnostics.Trace.TraceInformation("Sending OAck packet to {0} at port {1}.", state.RemoteIPEndPoint.Address, state.RemoteIPEndPoint.Port);
			state.UdpClient.BeginReceive(ConnectionReceiveCallback, new UdpState(state.UdpClient, state.RemoteIPEndPoint));
			state.UdpClient.Send(oackBytes, oackBytes.Length, state.RemoteIPEndPoint);
			System.Diagnostics.Trace.TraceInformation("Sent OAck packet.");
		}

		private void SendData(ReadConnectionState state) {
			UInt16 blockNumber = state.CurrentBlockNumber;

			Byte[] data = null;
			// Read only when the end of the file has not yet been reached, that is, when the last DATA packet
			// has not been sent previously (yet).
			if (state.FileStream.Position != state.FileLength) {
				data = state.FileReader.ReadBytes(state.BlockSize);
			}

			DataPacket dataPacket = new DataPacket(blockNumber, data);
			Byte[] dataBytes = dataPacket.ToArray();

			state.LastSentPacket = dataPacket;

			// A short or empty block is the last one. Its ACK completes the transfer in
			// HandleAckPacket.
			if (data == null || data.Length < state.BlockSize) {
				state.SentLastPacket = true;
			}
			state.CurrentBlockNumber += 1;

			System.Diagnostics.Trace.TraceInformation("Sending DATA packet to {0} at {1}.", state.RemoteIPEndPoint.Address, state.RemoteIPEndPoint.Port);
			state.UdpClient.BeginReceive(this.ConnectionReceiveCallback, new UdpState(state.UdpClient, state.RemoteIPEndPoint));
			state.UdpClient.Send(dataBytes, dataBytes.Length, state.RemoteIPEndPoint);
			System.Diagnostics.Trace.TraceInformation("Sent DATA packet.");
		}

		/// <summary>
		/// Sends synchronously without arming a receive. Callers catch SocketException and
		/// ObjectDisposedException.
		/// </summary>
		private static void SendError(UdpClient udpClient, ErrorCode errorCode, String errorMessage, IPEndPoint remoteIPEndPoint) {
			Packet errorPacket = new ErrorPacket(errorCode, errorMessage);
			Byte[] errorPacketBytes = errorPacket.ToArray();

			System.Diagnostics.Trace.TraceInformation("Sending ERROR packet to {0}:{1}. Code: {2}. Message: {3}.", remoteIPEndPoint.Address, remoteIPEndPoint.Port, errorCode, errorMessage);
			udpClient.Send(errorPacketBytes, errorPacketBytes.Length, remoteIPEndPoint);
			System.Diagnostics.Trace.TraceInformation("Sent ERROR packet.");
		}

		/// <summary>
		/// Raises the <see cref="TransferStarted"/> event.
		/// </summary>
		/// <param name="e">A TransferStartedEventArgs that contains the event data.</param>
		protected virtual void OnTransferStarted(TransferStartedEventArgs e) {
			// Handlers run on the receive or timer thread that triggered the event.
			if (this.TransferStarted != null) {
				this.TransferStarted(this, e);
			}
		}

		/// <summary>
		/// Raises the <see cref="TransferCompleted"/> event.
		/// </summary>
		/// <param name="e">A TransferCompletedEventArgs that contains the event data.</param>
		protected virtual void OnTransferCompleted(TransferCompletedEventArgs e) {
			if (this.TransferCompleted != null) {
				this.TransferCompleted(this, e);
			}
		}

		/// <summary>
		/// Raises the <see cref="TransferAborted"/> event.
		/// </summary>
		/// <param name="e">A TransferAbortedEventArgs that contains the event data.</param>
		protected virtual void OnTransferAborted(TransferAbortedEventArgs e) {
			if (this.TransferAborted != null) {
				this.TransferAborted(this, e);
			}
		}

		/// <summary>
		/// Raises the <see cref="TransferProgressChanged"/> event.
		/// </summary>
		/// <param name="e">A TransferProgressChangedEventArgs that contains the event data.</param>
		protected virtual void OnTransferProgressChanged(TransferProgressChangedEventArgs e) {
			if (this.TransferProgressChanged != null) {
				this.TransferProgressChanged(this, e);
			}
		}

		/// <summary>
		/// Raises the <see cref="TransferDenied"/> event.
		/// </summary>
		/// <param name="e">A TransferDeniedEventArgs that contains the event data.</param>
		protected virtual void OnTransferDenied(TransferDeniedEventArgs e) {
			if (this.TransferDenied != null) {
				this.TransferDenied(this, e);
			}
		}
	}
}
