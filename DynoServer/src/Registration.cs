/*
 * Runs the registration handshake for a single incoming TCP client on its own thread. coreThread
 * polls the listener held in a private DiscoveryData copy, accepts one socket, stops the listener
 * and hands the socket to validRegistrationDetails. That method reads length-prefixed packets
 * through getNextPacket and receiveAll. It answers service commands (kill, verbose, status,
 * producer list) and registers the client as a producer or as a consumer of existing producers.
 * Only a producer or consumer registration yields a ServerConnection. coreThread then detaches
 * this Registration from DynoServerCore, and only afterwards starts that connection, so the detach
 * must happen before startThread.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Net;

namespace DynoServer
{
    //ServerConnection.cs must be altered if any of the connection mode variables change
    class Registration
    {
		//total timeout from start of connection to registration
		private const int TIMEOUT_RELOAD = 50; //needs to be less than TCPListener timeout

		/// <summary>
		/// Common packet header, all fields in network byte order: a 2-byte total length at 0 that
		/// counts itself, a 4-byte command at 2 and a 2-byte version at 6.
		/// </summary>
		private const int TCP_REG_REQUEST_POSITION_MSG_LENGTH = 0;
		private const int TCP_REG_REQUEST_POSITION_COMMAND = 2;
		private const int TCP_REG_REQUEST_POSITION_VERSION = 6;

		/// <summary>
		/// Payload offsets after the header depend on the command. Producer requests carry the ID
		/// length at 8 and the ID bytes from 10. Consumer requests carry a producer count at 8,
		/// then 3-byte blocks from 10, each with the handle first and the connect mode 2 bytes into
		/// the block.
		/// </summary>
		private const int TCP_REG_REQUEST_POSITION_NUMOF_PRODUCERS = 8;
		private const int TCP_REG_REQUEST_POSITION_PRODUCER_ID_LENGTH = 8;
		private const int TCP_REG_REQUEST_POSITION_PRODUCER_HANDLES = 10;
		private const int TCP_REG_REQUEST_POSITION_PRODUCER_ID = 10;
		private const int TCP_REG_REQUEST_POSITION_CONSUMER_CONNECT_MODE = 12;

		private const uint TCP_REG_REQUEST_PRODUCER_COMMAND = 3;
		private const ushort TCP_REG_REQUEST_PRODUCER_VERSION = 0;

		private const ushort TCP_REG_REQUEST_PRODUCERLIST_LENGTH = 8;
		private const uint TCP_REG_REQUEST_PRODUCERLIST_COMMAND = 4;
		private const ushort TCP_REG_REQUEST_PRODUCERLIST_VERSION = 0;
		private const uint TCP_REG_REQUEST_PRODUCERLIST_REPLY_COMMAND = 5;
		private const ushort TCP_REG_REQUEST_PRODUCERLIST_REPLY_VERSION = 0;

		/// <summary>
		/// Each producer adds its own client ID length plus this many bytes to the producer list
		/// reply.
		/// </summary>
		private const ushort TCP_REG_REQUEST_PRODUCERLIST_REPLY_PRODUCER_BLOCK_SIZE = 37;
		private const ushort TCP_REG_REQUEST_PRODUCERLIST_REPLY_DEFAULT_LENGTH = 10 + 0; //no producers

		private const uint TCP_REG_REQUEST_CONSUMER_COMMAND = 6;
		private const ushort TCP_REG_REQUEST_CONSUMER_VERSION = 0;
		/// <summary>
		/// One consumer block is a 2-byte producer handle followed by a 1-byte connect mode.
		/// </summary>
		private const ushort TCP_REG_REQUEST_CONSUMER_PRODUCER_BLOCK_SIZE = 2 + 1;

		private const uint TCP_REG_REQUEST_CONSUMER_REPLY_COMMAND = 7;
		private const ushort TCP_REG_REQUEST_CONSUMER_REPLY_VERSION = 0;
		/// <summary>
		/// Connect-mode byte values accepted in a consumer request. The REGSTATUS values below are
		/// written back over those same bytes in the reply.
		/// </summary>
		private const byte TCP_REG_REQUEST_CONSUMER_REPLY_CONNECT_LISTENER = 1;
		private const byte TCP_REG_REQUEST_CONSUMER_REPLY_CONNECT_CONTROLLER = 2;
		private const byte TCP_REG_REQUEST_CONSUMER_REPLY_CONNECT_DEBUGGER = 3;
		private const byte TCP_REG_REQUEST_CONSUMER_REPLY_REGSTATUS_OK = 0;
		private const byte TCP_REG_REQUEST_CONSUMER_REPLY_REGSTATUS_FAIL = 1;


		//private variables
		private ThreadControl registrationThread;

        /// <summary>
        /// Private copy of the discovery details. This registration writes port, address, client ID
        /// and type into it, and later passes it to the new ServerConnection.
        /// </summary>
        private DiscoveryData discoveryData;

        /// <summary>
        /// The single socket accepted from the listener. It is closed in coreThread unless a
        /// ServerConnection now holds it.
        /// </summary>
        private System.Net.Sockets.Socket incomingSocket;

        public Registration (DiscoveryData discoveryData)
        {
            // Assignments made later go to this new instance, never to the object the caller
            // passed in.
            this.discoveryData = new DiscoveryData();
            this.discoveryData.Copy(discoveryData);

            incomingSocket = null;

            // The thread name uses the caller's DiscoveryData text, so log lines can be matched to
            // this registration.
            registrationThread = new ThreadControl("RegistrationHandler-" + discoveryData.ToString(), new ThreadControl.threadDelegate(coreThread));
        }

        /// <summary>
        /// Both only set ThreadControl's status. stopThread is seen by coreThread on its next poll
        /// pass, which is at most about 100 ms while waiting, but not while a registration is being
        /// read.
        /// </summary>
        public void startThread() { registrationThread.ThreadStatus = ThreadControl.THREAD_STATUS.Start; }
        public void stopThread() { registrationThread.ThreadStatus = ThreadControl.THREAD_STATUS.RequestToTerminated; }

      	private void coreThread()
        {
    		// Running is set first, and Terminated is set as the last step, so observers can tell
    		// when cleanup has finished.
    		registrationThread.ThreadStatus = ThreadControl.THREAD_STATUS.Running;

    		bool isRegistered = false;
            ServerConnection newServerConnection = null;

            try
            {
                //loop until data in listen socket or drop message
                int timeout = TIMEOUT_RELOAD;
                // Polls without blocking, because Pending returns at once. That lets the stop
                // request and the timeout be checked every 100 ms.
                while (registrationThread.ThreadStatus != ThreadControl.THREAD_STATUS.RequestToTerminated)
                {
                    if (discoveryData.clientListener.Pending())
           			{
                        // Only one connection is taken per Registration. The listener is stopped
                        // straight after accepting, so later clients on that port are refused.
                        incomingSocket = discoveryData.clientListener.AcceptSocket();

                        //stop client connection listener on port
						discoveryData.clientListener.Stop();

                        // Records the client's remote port and the local address the client
                        // reached. Both are kept in discoveryData for logging and for the
                        // ServerConnection.
                        discoveryData.clientPort = ((IPEndPoint)incomingSocket.RemoteEndPoint).Port;
						discoveryData.serverAddress = ((IPEndPoint)incomingSocket.LocalEndPoint).Address;
						DynoServer.logger.TYPE_Status("ACCEPTED TCP connection," + discoveryData.serverAddress + "-" + discoveryData.serverPort + ",to," + discoveryData.ToString());

   						// Returns non-null only when a producer or consumer registration
   						// succeeded. Service commands such as kill or status also come back as
   						// null, but they have already been handled.
   						newServerConnection = validRegistrationDetails();
           				if (newServerConnection != null)
                        {
                        	isRegistered = true;

                       		break; //while
                        }

                       	// Any other outcome ends the wait after this one connection. Nothing is
                       	// retried.
                       	DynoServer.logger.TYPE_Error("FAILED registration packet found," + discoveryData.ToString());

						break; //while
					}
                	else
					{
	                 	//wait for a max time then drop and deal with new connections
						timeout--;
						// With TIMEOUT_RELOAD of 50 and a 100 ms sleep, an idle listener is given
						// up after about 5 seconds.
						if (timeout == 0)
        				{
	                		DynoServer.logger.TYPE_Error("FAILED registration connection timeout," + discoveryData.ToString());
	                		break; //while
						}

            			Thread.Sleep(100);
					}
				} //while
			}
            catch
        	{
				// Any exception, for example from accepting or from the endpoint casts, falls
				// through to the same cleanup below.
				DynoServer.logger.TYPE_Error("Registration coreThread failed," + registrationThread.ToString());
			}

			// Stopped again here because the loop may have ended by timeout or stop request
			// without ever accepting.
			if (discoveryData.clientListener != null)
				discoveryData.clientListener.Stop();

			// Covers failed registrations and completed service commands alike. The zero-linger
			// option set in initialiseSocket makes this close abortive.
			if (!isRegistered && incomingSocket != null)
				incomingSocket.Close(); //not held onto by ServerConnection

        	// Removes this object from the core's registration tracking, whatever the outcome.
        	DynoServerCore.registrationConnectionDetach(this);

			//start connection thread after detach otherwise will miss a disconnect
			if (isRegistered && newServerConnection != null)
				newServerConnection.startThread();

    		// After this point the thread does no more work with this object.
    		registrationThread.ThreadStatus = ThreadControl.THREAD_STATUS.Terminated;
        }

		/// <summary>
		/// Reads packets until a command completes the exchange. Producer list requests and stray
		/// reply commands leave the loop running, so a client can ask for the list and then
		/// register as a consumer on the same socket. Commands matching no case are skipped in the
		/// same way.
		/// </summary>
		private ServerConnection validRegistrationDetails()
        {
        	ServerConnection newServerConnection = null;

			//check there is a valid message
			try
			{
		        // A failure to set socket options skips all reading and returns null.
		        if (initialiseSocket())
		        {
                    bool isComplete = false;
                    do
                    {
                        // Null on receive timeout, closed connection or a declared length under 2.
                        // The shorter-than-header check below also ends the loop.
                        byte[] rxBuffer = getNextPacket();

                        if (rxBuffer != null && rxBuffer.Length >= ServerCommands.TCP_SERVER_MSG_POSITION_MESSAGE)
                        {
                            // Command and version are always read from fixed header offsets before
                            // any length check on the payload.
                            uint rxCommand = (uint)(IPAddress.NetworkToHostOrder(BitConverter.ToInt32(rxBuffer, TCP_REG_REQUEST_POSITION_COMMAND)));
                            ushort rxVersion = (ushort)(IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rxBuffer, TCP_REG_REQUEST_POSITION_VERSION)));

                            switch (rxCommand)
                            {
                                // Reply commands are ignored without completing, so the next
                                // packet is read.
                                case TCP_REG_REQUEST_PRODUCERLIST_REPLY_COMMAND:
                                    break;
                                case ServerCommands.TCP_SERVER_STATUS_REPLY_VALUE_COMMAND:
                                    break;

                                // Needs an exact version and length, and the peer must be a
                                // loopback address. Otherwise the packet is dropped, but the
                                // exchange still ends.
                                case ServerCommands.TCP_SERVER_KILL_SERVER_VALUE_COMMAND:
                                    // only a client on this computer may stop the service
                                    if (rxVersion == ServerCommands.TCP_SERVER_KILL_SERVER_VALUE_VERSION &&
                                        rxBuffer.Length == ServerCommands.TCP_SERVER_KILL_SERVER_VALUE_LENGTH &&
                                        IPAddress.IsLoopback(((IPEndPoint)incomingSocket.RemoteEndPoint).Address))
                                    {
                                        // Passes this argument list to DynoService.ProcessArgs as
                                        // it stands.
                                        string[] serviceArgs = new string[] { "e" };

                                        DynoService theService = new DynoService();
                                        theService.ProcessArgs(serviceArgs);
                                    }

                                    // The exchange ends even when the request was rejected, and
                                    // null is returned, so coreThread closes the socket.
                                    isComplete = true;
                                    break;

                                // Length and version must match exactly before ServerCommands
                                // handles the packet. The exchange then ends with no
                                // ServerConnection.
                                case ServerCommands.TCP_SERVER_VERBOSE_MODE_VALUE_COMMAND:
                                    if (rxVersion == ServerCommands.TCP_SERVER_VERBOSE_MODE_VALUE_VERSION &&
                                        rxBuffer.Length == ServerCommands.TCP_SERVER_VERBOSE_MODE_VALUE_LENGTH)
                                    {
                                        ServerCommands.processVerboseCommand(rxBuffer);
                                    }

                                    isComplete = true;
                                    break;

                                case ServerCommands.TCP_SERVER_STATUS_REQUEST_VALUE_COMMAND:
                                    if (rxVersion == ServerCommands.TCP_SERVER_STATUS_REQUEST_VALUE_VERSION &&
                                        rxBuffer.Length == ServerCommands.TCP_SERVER_STATUS_REQUEST_VALUE_LENGTH)
                                    {
                                        // A null reply from ServerCommands means nothing is sent,
                                        // but the exchange still completes.
                                        byte[] txBuffer = ServerCommands.processStatusCommand();
                                        if (txBuffer != null)
                                            incomingSocket.Send(txBuffer);
                                    }

                                    isComplete = true;
                                    break;

                                // The total length must equal 10 plus the declared ID length. For
                                // example, an ID length of 6 requires a 16-byte packet. A mismatch
                                // ends the exchange with no registration and no reply.
                                case TCP_REG_REQUEST_PRODUCER_COMMAND:
                                    if (rxVersion == TCP_REG_REQUEST_PRODUCER_VERSION)
                                    {
                                        //ProducerParmters

                                        ushort producerIDLen = (ushort)(IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rxBuffer, TCP_REG_REQUEST_POSITION_PRODUCER_ID_LENGTH)));
                                        if (rxBuffer.Length == TCP_REG_REQUEST_POSITION_PRODUCER_ID + producerIDLen)
                                        {
                                            // Copies the ID bytes into discoveryData before the
                                            // ServerConnection is built, so the connection is
                                            // created with this client's ID and type.
                                            discoveryData.clientID = new byte[producerIDLen];
                                            for (int i = 0; i < producerIDLen; i++)
                                                discoveryData.clientID[i] = rxBuffer[TCP_REG_REQUEST_POSITION_PRODUCER_ID + i];

                                            discoveryData.clientType = DiscoveryData.ClientTypes.Producer;

                                            // The connection is attached to the core here, but its
                                            // thread is only started by coreThread after this
                                            // registration detaches.
                                            newServerConnection = new ServerConnection(discoveryData, incomingSocket);
                                            DynoServerCore.serverConnectionAttach(newServerConnection);

                                            DynoServer.logger.TYPE_Status("REGISTERED Producer," + discoveryData.ToString() + "," + discoveryData.clientIndentifier);
                                        }
                                    }

                                    isComplete = true;
                                    break;

                                // Does not set isComplete. After replying, the loop waits, under
                                // the 5-second receive timeout, for the client's next packet.
                                case TCP_REG_REQUEST_PRODUCERLIST_COMMAND:
                                    if (rxVersion == TCP_REG_REQUEST_PRODUCERLIST_VERSION &&
                                        rxBuffer.Length == TCP_REG_REQUEST_PRODUCERLIST_LENGTH)
                                    {
                                        // A null buffer from generateProducerListReplyMsg means no
                                        // reply is sent.
                                        byte[] txBuffer = generateProducerListReplyMsg();
                                        if (txBuffer != null)
                                            incomingSocket.Send(txBuffer);
                                    }

                                    break;

                                case TCP_REG_REQUEST_CONSUMER_COMMAND:
                                    if (rxVersion == TCP_REG_REQUEST_CONSUMER_VERSION)
                                    {
                                        // The count is used without checking it against the packet
                                        // length.
                                        ushort numOfProducers = (ushort)(IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rxBuffer, TCP_REG_REQUEST_POSITION_NUMOF_PRODUCERS)));

                                        DynoServer.logger.TYPE_Status("REG_REQUEST_CONSUMER. Producers=" + numOfProducers);

                                        // A count of zero ends the exchange with no connection and
                                        // no reply.
                                        if (numOfProducers > 0) //at least one
                                        {
                                            discoveryData.clientType = DiscoveryData.ClientTypes.Consumer;

                                            newServerConnection = new ServerConnection(discoveryData, incomingSocket);
                                            if (newServerConnection != null)
                                            {
                                                DynoServerCore.serverConnectionAttach(newServerConnection);

                                                for (int i = 0; i < numOfProducers; i++)
                                                {
                                                    // Block i starts at 10 + 3*i. For example, i = 2
                                                    // puts the handle at bytes 16 and 17 and the mode at
                                                    // byte 18.
                                                    ushort producerHandle = (ushort)(IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rxBuffer, TCP_REG_REQUEST_POSITION_PRODUCER_HANDLES + i * TCP_REG_REQUEST_CONSUMER_PRODUCER_BLOCK_SIZE)));
                                                    byte requestConnectMode = rxBuffer[TCP_REG_REQUEST_POSITION_CONSUMER_CONNECT_MODE + i * TCP_REG_REQUEST_CONSUMER_PRODUCER_BLOCK_SIZE];

                                                    ServerConnection.ConnectModes connectMode;
                                                    switch (requestConnectMode)
                                                    {
                                                        case TCP_REG_REQUEST_CONSUMER_REPLY_CONNECT_LISTENER:
                                                            connectMode = ServerConnection.ConnectModes.Listener; break;

                                                        case TCP_REG_REQUEST_CONSUMER_REPLY_CONNECT_CONTROLLER:
                                                            connectMode = ServerConnection.ConnectModes.Controller; break;

                                                        case TCP_REG_REQUEST_CONSUMER_REPLY_CONNECT_DEBUGGER:
                                                            connectMode = ServerConnection.ConnectModes.Debugger; break;

                                                        default:
                                                            // Unrecognised mode bytes are passed to
                                                            // observerAttach as Unknown rather than rejected.
                                                            connectMode = ServerConnection.ConnectModes.Unknown; break;
                                                    }

                                                    // When no connection has this handle, nothing is
                                                    // attached, and the original mode byte is echoed
                                                    // back unchanged in that block.
                                                    ServerConnection findServerConnection = DynoServerCore.getConnectionFromHandle(producerHandle);
                                                    if (findServerConnection != null)
                                                    {
                                                        bool attachStatus = findServerConnection.observerAttach(newServerConnection, connectMode);

                                                        byte replyStatus = (attachStatus) ?
                                                            TCP_REG_REQUEST_CONSUMER_REPLY_REGSTATUS_OK : TCP_REG_REQUEST_CONSUMER_REPLY_REGSTATUS_FAIL;

                                                        // The request buffer is reused as the reply. Each
                                                        // matched block's mode byte becomes OK or FAIL.
                                                        rxBuffer[TCP_REG_REQUEST_POSITION_CONSUMER_CONNECT_MODE + i * TCP_REG_REQUEST_CONSUMER_PRODUCER_BLOCK_SIZE] = replyStatus;

                                                        if (!attachStatus)
                                                            DynoServer.logger.TYPE_Debug("attach conn. " + findServerConnection + " (" + i + ") FAILED");
                                                    }
                                                }

                                                //reply msg (from the start)
                                                byte[] txBuffer = BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder((int)TCP_REG_REQUEST_CONSUMER_REPLY_COMMAND));
                                                // Overwrites the command at bytes 2 to 5 and the
                                                // version at bytes 6 and 7. The length at 0 stays
                                                // valid because the reply is the same size as the
                                                // request.
                                                for (int j = 0; j < txBuffer.Length; j++)
                                                    rxBuffer[TCP_REG_REQUEST_POSITION_COMMAND + j] = txBuffer[j];

                                                txBuffer = BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)TCP_REG_REQUEST_CONSUMER_REPLY_VERSION));
                                                for (int j = 0; j < txBuffer.Length; j++)
                                                    rxBuffer[TCP_REG_REQUEST_POSITION_VERSION + j] = txBuffer[j];


                                                // The whole modified request goes back to the
                                                // client.
                                                incomingSocket.Send(rxBuffer);

                                                DynoServer.logger.TYPE_Status("REGISTERED Consumer," + discoveryData.ToString() + "," + discoveryData.clientIndentifier);
                                            }
                                        }
                                    }

                                    isComplete = true;
                                    break;
                            }
                        }
                        else
                        {
                            // A missing or too-short packet ends the exchange with no
                            // registration.
                            newServerConnection = null;
                            break; //while
                        }
                    } while (!isComplete);

                    //reset for comms processing
		            incomingSocket.ReceiveTimeout = 30000;
				}
			}
		 	catch
            {
				// Any exception while parsing or sending yields null, so coreThread treats the
				// client as unregistered.
				newServerConnection = null;
			}

         	// Non-null only after a producer registration or a consumer registration with at least
         	// one producer.
         	return newServerConnection;
        }

		//receives LENGTH and passes back entire next complete packet
        private byte[] getNextPacket()
		{
            // The returned buffer includes the 2 length bytes, so header offsets index into it
            // directly.
            byte[] buffer;

			try
			{
                //get message length
                byte[] pktLength = new byte[2];
                receiveAll(pktLength, 0, 2);
				// The length counts its own 2 bytes. For example, 0x000C allocates 12 bytes and
				// reads 10 more.
				int length = (ushort)(IPAddress.NetworkToHostOrder(BitConverter.ToInt16(pktLength, 0)));
				
                //whole message now
                buffer = new byte[length];
                // A declared length of 0 or 1 makes one of these writes throw, which the catch
                // turns into null.
                buffer[0] = pktLength[0];
                buffer[1] = pktLength[1];
                // Blocks until the rest arrives, or until the 5-second receive timeout throws.
                receiveAll(buffer, 2, length - 2);
			}
			catch
            {
                buffer = null;
                // Every failure is logged as a timeout, including a closed connection or a bad
                // length.
                DynoServer.logger.TYPE_Error("Timeout waiting for packet," + discoveryData.ToString());
			}

            return buffer;
		}

        //reads exactly size bytes into buffer starting at offset
        private void receiveAll(byte[] buffer, int offset, int size)
        {
            // Socket.Receive may return fewer bytes than asked for, so the call is repeated until
            // size reaches 0.
            while (size > 0)
            {
                int received = incomingSocket.Receive(buffer, offset, size, SocketFlags.None);
                // Receive returns 0 when the peer has closed the connection. It is turned into an
                // exception so the caller stops instead of looping forever.
                if (received == 0)
                    throw new SocketException((int)SocketError.ConnectionReset);
                offset += received;
                size -= received;
            }
        }

		private bool initialiseSocket()
		{
			// Any failure to set an option returns false, and the registration then gives up.
			bool returnStatus = true;

			try
			{
            	incomingSocket.LingerState = new LingerOption(true, 0); //if close with data in buffers will not wait to clear them before closing
            	incomingSocket.NoDelay = true; //disable Nagel algorithm, don't held back small packets (normally better happier lives)
				incomingSocket.ReceiveBufferSize = 16384;
				// These 5-second receive and 10-second send limits apply only during registration.
				// The receive limit is raised to 30 seconds once the exchange loop ends.
				incomingSocket.ReceiveTimeout = 5000;
				incomingSocket.SendBufferSize = 16384;
				incomingSocket.SendTimeout = 10000;
			}
			catch
            {
                returnStatus = false;
				DynoServer.logger.TYPE_Error("Initialise socket failed");
			}

			return returnStatus;
		}

        //NOTE: unfortunately lock only protects no threads from entering the lock region, don't protect collection from being modified
        private byte[] generateProducerListReplyMsg()
        {
            // Stays null if an exception happens before allocation. After allocation, the partly
            // filled buffer is returned.
            byte[] txBuffer = null;
            try
            {
                // Two passes run over the same collection, so the count and length from the first
                // pass must still match the producers written in the second.
                lock (DynoServerCore.serverConnectionsLockHandle)
                {
                    //calc reply msg length
                    ushort numOfProducers = 0;
                    // Starts at 10 bytes: the header plus the 2-byte producer count.
                    ushort msgLength = TCP_REG_REQUEST_PRODUCERLIST_REPLY_DEFAULT_LENGTH;
                    if (DynoServerCore.serverConnections != null)
                    {
                        foreach (ServerConnection existingConnection in DynoServerCore.serverConnections)
                        {
                            if (existingConnection.ConnectionType == DiscoveryData.ClientTypes.Producer)
                            {
                                numOfProducers++;
                                // For example, one producer with a 4-byte client ID gives 10 + 4 +
                                // 37 = 51 bytes.
                                msgLength += (ushort)(existingConnection.getClientIDLength() + TCP_REG_REQUEST_PRODUCERLIST_REPLY_PRODUCER_BLOCK_SIZE);
                            }
                        }
                    }

                    //start on the reply msg
                    txBuffer = new byte[msgLength];

                    // Header fields are written at the ServerCommands positions, each converted to
                    // network byte order.
                    byte[] txBufferStartBytes = BitConverter.GetBytes((ushort)(IPAddress.HostToNetworkOrder((short)(msgLength))));
                    for (int j = 0; j < txBufferStartBytes.Length; j++)
                        txBuffer[j] = txBufferStartBytes[j];

                    txBufferStartBytes = BitConverter.GetBytes((uint)(IPAddress.HostToNetworkOrder((int)(TCP_REG_REQUEST_PRODUCERLIST_REPLY_COMMAND))));
                    for (int j = 0; j < txBufferStartBytes.Length; j++)
                        txBuffer[ServerCommands.TCP_SERVER_MSG_POSITION_COMMAND + j] = txBufferStartBytes[j];

                    txBufferStartBytes = BitConverter.GetBytes((ushort)(IPAddress.HostToNetworkOrder((short)(TCP_REG_REQUEST_PRODUCERLIST_REPLY_VERSION))));
                    for (int j = 0; j < txBufferStartBytes.Length; j++)
                        txBuffer[ServerCommands.TCP_SERVER_MSG_POSITION_VERSION + j] = txBufferStartBytes[j];

                    // The producer count follows the header and tells the client how many blocks
                    // to expect.
                    txBufferStartBytes = BitConverter.GetBytes((ushort)(IPAddress.HostToNetworkOrder((short)(numOfProducers))));
                    for (int j = 0; j < txBufferStartBytes.Length; j++)
                        txBuffer[ServerCommands.TCP_SERVER_MSG_POSITION_MESSAGE + j] = txBufferStartBytes[j];

                    //now fill in producer blocks
                    if (numOfProducers > 0)
                    {
                        // Producer blocks begin directly after the 2-byte count.
                        ushort pos = ServerCommands.TCP_SERVER_MSG_POSITION_MESSAGE + 2;
                        ushort clientIDLength = 0;

                        if (DynoServerCore.serverConnections != null)
                        {
                            foreach (ServerConnection producerServerConnection in DynoServerCore.serverConnections)
                            {
                                if (producerServerConnection.ConnectionType == DiscoveryData.ClientTypes.Producer)
                                {
                                    // Handle, ID length, ID bytes, UTF-8 identifier and controller
                                    // flag are written in that order. pos advances by the size of
                                    // each field.
                                    txBufferStartBytes = BitConverter.GetBytes((ushort)(IPAddress.HostToNetworkOrder((short)producerServerConnection.ConnectionHandle)));
                                    for (int j = 0; j < txBufferStartBytes.Length; j++)
                                        txBuffer[pos + j] = txBufferStartBytes[j];

                                    pos += 2;

                                    clientIDLength = producerServerConnection.getClientIDLength();

                                    txBufferStartBytes = BitConverter.GetBytes((ushort)(IPAddress.HostToNetworkOrder((short)(clientIDLength))));
                                    for (int j = 0; j < txBufferStartBytes.Length; j++)
                                        txBuffer[pos + j] = txBufferStartBytes[j];

                                    pos += 2;

                                    txBufferStartBytes = producerServerConnection.getClientID();
                                    for (int j = 0; j < txBufferStartBytes.Length; j++)
                                        txBuffer[pos + j] = txBufferStartBytes[j];

                                    pos += clientIDLength;

                                    // The identifier is written with no length prefix. Its size is
                                    // whatever its UTF-8 encoding produces.
                                    txBufferStartBytes = System.Text.Encoding.UTF8.GetBytes(producerServerConnection.getClientIdentifier());
                                    for (int j = 0; j < txBufferStartBytes.Length; j++)
                                        txBuffer[pos + j] = txBufferStartBytes[j]; pos += (ushort)txBufferStartBytes.Length;

                                    // A single byte from HasClientController closes each producer
                                    // block.
                                    txBuffer[pos] = producerServerConnection.HasClientController(); pos++;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // The error is only logged. Whatever txBuffer holds is still returned to the
                // caller.
                DynoServer.logger.TYPE_Error("generateProducerListReplyMsg() failed");
            }

            return txBuffer;
        }
    }
}
