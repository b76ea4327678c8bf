/*
 * Finds a server over UDP and talks to it over one TCP connection. Discover sends a discovery
 * request to each port in discoveryPorts in turn and keeps the first valid reply. Connect opens
 * the TCP link and moves status from Closed to Connected. After that, the connection is used in
 * one of two ways: SendMessageDirect and WaitForMessages do single blocking exchanges, while DoRun
 * runs an event loop that pairs asynchronous reads with writes drained from sendQ and sends a
 * timer heartbeat, until Stop or an error ends it. Every wait also watches the shared stopEvent.
 * When DoRun ends, it closes the socket and sets status back to Closed.
 */
using System;
using System.Threading;

using System.Net;
using System.Net.Sockets;

using MiriTor.Utilities;
using MiriTor.Connection;
using MiriTor.IO;

namespace MiriTor.DynoServer
{
    /// <summary>
    /// Reports traffic counters, sends and parses framed messages with TCPPacket, and sends and
    /// parses UDP discovery datagrams with UDPPacket.
    /// </summary>
    public class ClientConnection : IConnection
    {
        #region
        /// <summary>
        /// Only sets stopEvent when the object is collected; it does not close the socket itself.
        /// </summary>
        ~ClientConnection()
        {
            Stop();
        }
        #endregion

        #region IConnection Members
        /// <summary>
        /// Returns the count as it stood and, when clear is true, sets it to zero, so polling with
        /// clear=true gives the amount since the previous poll.
        /// </summary>
        public int GetRxByteCount(bool clear)
        {
            int lc = rxByteCount;
            if (clear) rxByteCount = 0;
            return lc;
        }
        public int GetTxByteCount(bool clear)
        {
            int lc = txByteCount;
            if (clear) txByteCount = 0;
            return lc;
        }
        public int GetRxMessageCount(bool clear)
        {
            int lc = rxMessageCount;
            if (clear) rxMessageCount = 0;
            return lc;
        }
        public int GetTxMessageCount(bool clear)
        {
            int lc = txMessageCount;
            if (clear) txMessageCount = 0;
            return lc;
        }
        /// <summary>
        /// Always reports zero and ignores clear; no error counter is kept.
        /// </summary>
        public int GetRxErrorCount(bool clear)
        {
            return 0;
        }
        public int GetTxErrorCount(bool clear)
        {
            return 0;
        }
        public eConnectionType GetConnectionType()
        {
            return eConnectionType.Net;
        }
        /// <summary>
        /// Reads the volatile status field, which DoRun, Connect and timer-driven Send all touch
        /// from different threads.
        /// </summary>
        public eConnectionStatus GetStatus()
        {
            return status;
        }
        public string GetName()
        {
            return "Network Interface";
        }
        #endregion
        #region members
        /// <summary>
        /// Returns null before Connect succeeds and again once DoRun has ended and set connection
        /// to null.
        /// </summary>
        public IPEndPoint LocalEndPoint
        {
            get
            {
                if (connection != null)
                {
                    Socket cl = connection.Client;
                    if (cl != null)
                    {
                        return (IPEndPoint)cl.LocalEndPoint;
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Same null rules as LocalEndPoint; gives the server address while connected.
        /// </summary>
        public IPEndPoint RemoteEndPoint
        {
            get
            {
                if (connection != null)
                {
                    Socket cl = connection.Client;
                    if (cl != null)
                    {
                        return (IPEndPoint)cl.RemoteEndPoint;
                    }
                }
                return null;
            }
        }

        #endregion
        #region delegates
        /// <summary>
        /// Invoked by DoRun once for each complete framed message parsed from the stream.
        /// </summary>
        public delegate void RxCallback(ServerMessage message, object callbackData);
        /// <summary>
        /// Invoked by DoRun after each queued write completes, with the exact bytes written.
        /// </summary>
        public delegate void TxCallback(byte[] sent, object callbackData);
        public delegate void DiscoveryCallback(IOStatus ioStatus, IPEndPoint localEP, DiscoveryReply reply, object callbackData);
        /// <summary>
        /// Used by WaitForMessages; returning true for a message ends the wait with Succeeded.
        /// </summary>
        public delegate bool WaitMessageCallback(ServerMessage message, object callbackData);

        public delegate void ErrorCallback(Exception ex, object callbackData);
        public delegate void EventCallback(IOStatus ioStatus, object callbackData);
        #endregion
        #region members
        public DDLogger log;

        public DiscoveryCallback onDiscover = null;
        public EventCallback onConnect = null;
        public RxCallback onRecv = null;
        public TxCallback onSend = null;
        public ErrorCallback onError = null;
        /// <summary>
        /// onRunStart gets IOStatus.Started before the loop's first wait; if it throws, the loop
        /// never runs and DoRun ends with Error. onRunEnd gets the final status.
        /// </summary>
        public EventCallback onRunStart = null;
        public EventCallback onRunEnd = null;
        public EventCallback onClose = null;

        protected readonly string identity;
        /// <summary>
        /// Discover tries these ports in array order and stops at the first one that answers.
        /// </summary>
        protected ushort[] discoveryPorts = new ushort[] { 52123, 59748, 63123 };

        protected volatile eConnectionStatus status = eConnectionStatus.Closed;
        /// <summary>
        /// Manual-reset, so once Stop sets it, every wait that includes it, in any thread, is
        /// released.
        /// </summary>
        protected EventWaitHandle stopEvent = new ManualResetEvent(false);
        protected TcpClient connection = null;

        /// <summary>
        /// Discover's worst case is this value times the number of ports, here 3 × 1000 ms = 3 s,
        /// when no port answers.
        /// </summary>
        public int discoveryReplyTimeout = 1000;// in milliseconds
        /// <summary>
        /// Upper bound on DoConnect's wait; when it runs out, the half-open TcpClient is closed.
        /// </summary>
        public int connectTimeout = 1500;// in milliseconds
        public int recvTimeout = 50000;// in milliseconds


        /// <summary>
        /// Set by DoRun's I/O callbacks and read by the loop after the matching error event fires;
        /// volatile because the callbacks run on pool threads.
        /// </summary>
        private volatile Exception rxException = null;
        private volatile Exception txException = null;
        /// <summary>
        /// Auto-reset; Send sets it after queuing, and it wakes DoRun's loop at index 5 so it
        /// starts a write when none is pending.
        /// </summary>
        private EventWaitHandle txQEvent = new AutoResetEvent(false);

        /// <summary>
        /// Counters are updated with Interlocked from callback threads.
        /// </summary>
        private int rxMessageCount;
        private int txMessageCount;
        private int rxByteCount;
        private int txByteCount;

        /// <summary>
        /// Holds twice RX_BLOCKSIZE, so each read can target a free region of 2048 bytes while a
        /// partial frame waits at the front.
        /// </summary>
        protected FlatBuffer<Byte> rxBuffer = new FlatBuffer<byte>(RX_BUFFERSIZE);
        /// <summary>
        /// Bounded at 150 entries; both Send and DoRun lock on this object itself before touching
        /// it.
        /// </summary>
        protected Ringbuffer<Byte[]> sendQ = new Ringbuffer<Byte[]>(MAX_SENDQ_ITEMS);
        #endregion

        /// <summary>
        /// identity is the text placed in every DiscoveryMessage that Discover sends.
        /// </summary>
        public ClientConnection(String identity)
        {
            this.identity = identity;
        }
        const int MAX_SENDQ_ITEMS = 150;
        const int RX_BLOCKSIZE = 2048;
        const int RX_BUFFERSIZE = 4096;
        /// <summary>
        /// Used as both the first delay and the repeat period of DoRun's heartbeat timer, so a
        /// heartbeat is queued every 500 ms while running.
        /// </summary>
        const int pingPeriod = 500;

        /// <summary>
        /// Runs on a timer thread; Send queues the heartbeat only while status is Connected or
        /// above.
        /// </summary>
        static void SendHeartbeat(object state)
        {
            ClientConnection cc = (ClientConnection)state;
            cc.Send(CANDataMessage.Heartbeat);
        }
        #region single methods

        /// <summary>
        /// Sends one datagram from a throwaway socket, or from replyClient, which is left open to
        /// take the reply once the send succeeds. It reports the local endpoint so the caller can
        /// listen for the reply on the same port.
        /// </summary>
        public IOStatus SendUDPCommand(out IPEndPoint localEndPoint, ServerMessage msg, IPAddress toAddress, ushort toPort, bool multicast, UdpClient replyClient = null)
        {
            UdpClient client = replyClient ?? new UdpClient();
            // ReuseAddress and shared address use let RecvUDPReply's socket, which uses the same
            // options, bind the same local port.
            client.ExclusiveAddressUse = false;
            // DoDiscovery passes true only when the target is the broadcast address.
            client.EnableBroadcast = multicast;
            client.DontFragment = true;
            client.Client.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReuseAddress, true);
            byte[] data = UDPPacket.ToByteArray(msg);

            IOStatus status = IOStatus.None;
            Exception exception = null;

            try
            {
                client.Send(data, data.Length, toAddress.ToString(), toPort);
                // An unbound UdpClient receives its local port at the first send, so the endpoint
                // can only be read afterwards.
                localEndPoint = (IPEndPoint)client.Client.LocalEndPoint;
                status = IOStatus.Succeeded;
            }
            catch (ObjectDisposedException)
            {
                localEndPoint = null;
                status = IOStatus.Closed;
            }
            catch (Exception ex)
            {
                localEndPoint = null;
                status = IOStatus.Error;
                exception = ex;
            }
            finally
            {
                try
                {
                    // A caller-supplied client is kept open only after a successful send, because
                    // RecvUDPReply will then receive on it and close it.
                    if (replyClient == null || status != IOStatus.Succeeded) client.Close();
                }
                catch
                {
                }
            }
            // Errors are rethrown only after the socket is closed; a disposed socket is reported
            // as Closed instead.
            if (status == IOStatus.Error) throw exception;
            return status;
        }
        /// <summary>
        /// Binds fromAddress:fromPort, unless given the client that sent the request from there,
        /// and waits for one datagram, for at most waitMS, or until Stop is called.
        /// </summary>
        public IOStatus RecvUDPReply(out ServerMessage msg, out IPEndPoint remoteEndPoint, IPAddress fromAddress, ushort fromPort, int waitMS, UdpClient udpClient = null)
        {
            msg = null;
            remoteEndPoint = null;
            // Created per call so a late callback from an earlier call cannot signal this wait.
            EventWaitHandle rxEvent = new AutoResetEvent(false);

            IPEndPoint udpEndPoint = new IPEndPoint(fromAddress, fromPort);
            // A client handed in is already bound by its send, so only a new client binds
            // fromAddress:fromPort.
            if (udpClient == null)
            {
                udpClient = new UdpClient();
                udpClient.ExclusiveAddressUse = false;
                udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udpClient.Client.ReceiveTimeout = 1000;
                udpClient.Client.Bind(udpEndPoint);
            }


            IOStatus rxStatus = IOStatus.None;
            Byte[] rxData = null;
            Exception rxException = null;

            // EndReceive writes the sender's address into udpEndPoint, which becomes
            // remoteEndPoint on success.
            AsyncCallback rxCallback = delegate(IAsyncResult ar)
            {
                try
                {
                    rxData = udpClient.EndReceive(ar,ref udpEndPoint);
                    rxStatus = IOStatus.Succeeded;
                }
                catch (ObjectDisposedException)
                {
                    rxStatus = IOStatus.Closed;
                }
                catch (Exception ex)
                {
                    rxException = ex;
                    rxStatus = IOStatus.Error;
                }
                rxEvent.Set();
            };

            // events
            int index = Timeout.Infinite;
            IOStatus status = IOStatus.None;
            Exception exception = null;

            try
            {
                udpClient.BeginReceive(rxCallback, null);

                // WaitAny returns the lowest signalled index, so a Stop wins over a datagram that
                // arrived at the same moment.
                EventWaitHandle[] rxWaitTable = new EventWaitHandle[] { stopEvent, rxEvent };
                index = WaitHandle.WaitAny(rxWaitTable,waitMS);
                // On timeout or stop, rxStatus is usually still None, and the index alone decides
                // the result.
                status = rxStatus;
                exception = rxException;
            }
            catch (ObjectDisposedException)
            {
                status = IOStatus.Closed;
            }
            catch (Exception ex)
            {
                status = IOStatus.Error;
                exception = ex;
            }
            finally
            {
                try
                {
                    // The socket is always closed here, including the one DoDiscovery passed in,
                    // so any receive still pending ends.
                    udpClient.Close();
                }
                catch
                {
                }
            }
            if (status == IOStatus.Error) throw exception;

            switch (index)
            {
                case 0:
                    return IOStatus.Stopped;
                case 1:
                    if (status != IOStatus.Succeeded) return status;
                    msg = UDPPacket.GetMessage(rxData);
                    // A datagram that UDPPacket cannot turn into a message gives Failed rather
                    // than an exception.
                    if (msg == null) return IOStatus.Failed;
                    remoteEndPoint = udpEndPoint;
                    return IOStatus.Succeeded;
                case WaitHandle.WaitTimeout:
                    return IOStatus.Timeout;
                default:
                    throw new ApplicationException("Impossible WaitEvent reply");
            }
        }
        /// <summary>
        /// Sends one discovery request and accepts only a DiscoveryReplyMessage as the reply; any
        /// other message gives Failed.
        /// </summary>
        protected IOStatus DoDiscovery(out IPEndPoint localEndPoint,out DiscoveryReply reply, String ident, IPAddress address, ushort port, int waitMS)
        {
            reply = null;
            ServerMessage msg = new DiscoveryMessage(ident);
            // The socket that sends the request also takes the reply, so a quick reply cannot
            // come while no socket is open on that port.
            UdpClient client = new UdpClient();
            // Broadcast is enabled only when the address is IPAddress.Broadcast; a unicast probe
            // goes out without it.
            IOStatus status = SendUDPCommand(out localEndPoint, msg, address, port, address.Equals(IPAddress.Broadcast), client);
            if (status != IOStatus.Succeeded) return status;
            IPEndPoint remoteEndPoint;

            // IPAddress.Any and the port are only used when binding a new client; here the sending
            // client is reused, so it is already on that port.
            status = RecvUDPReply(out msg, out remoteEndPoint, IPAddress.Any, (ushort)localEndPoint.Port, waitMS, client);
            if (status != IOStatus.Succeeded) return status;
            if (msg is DiscoveryReplyMessage)
            {
                // Records which discovery port the server answered on, along with the sender's
                // endpoint.
                reply = new DiscoveryReply((DiscoveryReplyMessage)msg, remoteEndPoint,port);
                return IOStatus.Succeeded;
            }
            return IOStatus.Failed;
        }

        protected IOStatus DoConnect(out TcpClient connection, IPAddress address, ushort port)
        {
            connection = null;
            TcpClient client = new TcpClient();
            // The TCP socket claims its local address exclusively, unlike the shared UDP sockets.
            client.ExclusiveAddressUse = true;

            EventWaitHandle cnEvent = new AutoResetEvent(false);

            IOStatus cnStatus = IOStatus.None;
            Exception cnException = null;

            AsyncCallback cnCallback = delegate (IAsyncResult ar)
            {
                try
                {
                    client.EndConnect(ar);
                    cnStatus = IOStatus.Succeeded;
                }
                catch (ObjectDisposedException)
                {
                    cnStatus = IOStatus.Closed;
                }
                catch (Exception ex)
                {
                    cnException = ex;
                    cnStatus = IOStatus.Error;
                }
                cnEvent.Set();
            };

            // events
            int index = 0;
            IOStatus status = IOStatus.None;
            Exception exception = null;
            // wait
            EventWaitHandle[] cnWaitTable = new EventWaitHandle[] { stopEvent, cnEvent };


            try
            {
                client.BeginConnect(address, port, cnCallback, null);
                // Waits for stop or connect completion for at most connectTimeout ms.
                index = WaitHandle.WaitAny(cnWaitTable, connectTimeout); ;
                status = cnStatus;
                exception = cnException;
            }
            catch (ObjectDisposedException)
            {
                status = IOStatus.Closed;
            }
            catch (Exception ex)
            {
                status = IOStatus.Error;
                exception = ex;
            }
            // Timeout and stop leave cnStatus at None, so this also closes the client in those
            // cases.
            if (status != IOStatus.Succeeded)
            {
                try
                {
                    client.Close();
                }
                catch
                {
                }
            }

            if (status == IOStatus.Error) throw exception;

            switch (index)
            {
                case 0:
                    return IOStatus.Stopped;
                case 1:
                    // connection is handed out only when the connect event won the wait and
                    // succeeded.
                    if (status == IOStatus.Succeeded) connection = client;
                    return status;
                case WaitHandle.WaitTimeout:
                    return IOStatus.Timeout;
                default:
                    throw new ApplicationException("Impossible WaitEvent reply");
            }            
        }

        /// <summary>
        /// Moves to the next port on Timeout, Failed or Closed; returns at once on Succeeded or
        /// Stopped, and Error exceptions propagate. localEndPoint keeps the last attempt's value
        /// even when all ports fail.
        /// </summary>
        public IOStatus Discover(IPAddress serverAddress, out IPEndPoint localEndPoint, out DiscoveryReply reply)
        {
            localEndPoint = null;
            foreach (ushort port in discoveryPorts)
            {
                IOStatus result = DoDiscovery(out localEndPoint, out reply, identity, serverAddress, port, discoveryReplyTimeout);
                if (result == IOStatus.Succeeded || result == IOStatus.Stopped) return result;
            }
            reply = null;
            return IOStatus.Failed;
        }

        /// <summary>
        /// Same search as above, sent to the broadcast address.
        /// </summary>
        public IOStatus Discover(out IPEndPoint localEndPoint, out DiscoveryReply reply)
        {
            return Discover(IPAddress.Broadcast, out localEndPoint, out reply);
        }

        /// <summary>
        /// Allowed only from Closed; on any non-success result, status stays Closed and connection
        /// stays null.
        /// </summary>
        public IOStatus Connect(IPAddress address, ushort port)
        {
            if (status != eConnectionStatus.Closed) throw new InvalidOperationException("Connection not closed");
            IOStatus result = DoConnect(out connection, address, port);
            if (result == IOStatus.Succeeded) status = eConnectionStatus.Connected;
            return result;
        }
        #endregion

        #region runtime methods

        /// <summary>
        /// Writes one framed message at once, without going through sendQ, and blocks until the
        /// write completes, Stop is called or timeout ms pass.
        /// </summary>
        public IOStatus SendMessageDirect(ServerMessage msg, int timeout, object callbackData)
        {
            if (this.status != eConnectionStatus.Connected) throw new InvalidOperationException("not connected");
            IOStatus txStatus = IOStatus.None;
            Exception txException = null;

            EventWaitHandle txEvent = new ManualResetEvent(false);
            AsyncCallback txCallback = delegate (IAsyncResult ar)
            {
                try
                {
                    connection.GetStream().EndWrite(ar);
                    txStatus = IOStatus.Succeeded;
                    // AsyncState is the byte array given to BeginWrite, so the byte count is the
                    // framed length.
                    Byte[] sent = (Byte[])ar.AsyncState;
                    Interlocked.Add(ref txByteCount, sent.Length);
                }
                catch (ObjectDisposedException)
                {
                    txStatus = IOStatus.Closed;
                }
                catch (Exception ex)
                {
                    txException = ex;
                    txStatus = IOStatus.Error;
                }
                txEvent.Set();
            };

            // events
            int index = 0;
            IOStatus status = IOStatus.None;
            Exception exception = null;


            // wait
            EventWaitHandle[] txWaitTable = new EventWaitHandle[] { stopEvent, txEvent };


            byte[] data;

            try
            {
                data = TCPPacket.ToByteArray(msg);
                connection.GetStream().BeginWrite(data, 0, data.Length, txCallback, data);
                // Counted when the write starts, before its outcome is known.
                Interlocked.Add(ref txMessageCount, 1);
                index = WaitHandle.WaitAny(txWaitTable, timeout);
                status = txStatus;
                exception = txException;
            }
            catch (ObjectDisposedException)
            {
                status = IOStatus.Closed;
            }
            catch (Exception ex)
            {
                status = IOStatus.Error;
                exception = ex;
            }

            // The wait index overrides the callback's status: a timeout becomes Timeout even if
            // the write later finishes.
            if (status != IOStatus.Error)
            {
                switch (index)
                {
                    case 0:
                        status = IOStatus.Stopped;
                        break;
                    case 1:
                        break;
                    case WaitHandle.WaitTimeout:
                        status = IOStatus.Timeout;
                        break;
                    default:
                        status = IOStatus.Error;
                        exception = new ApplicationException("Impossible WaitEvent reply");
                        break;
                }
            }

            // For index 1, a Closed callback result is returned as is, and Error throws the
            // captured exception.
            switch (status)
            {
                case IOStatus.Failed:
                case IOStatus.Closed:
                case IOStatus.Stopped:
                case IOStatus.Timeout:
                    return status;
                case IOStatus.Error:
                    throw exception;
                default:
                    throw new ApplicationException("Impossible Register status");
                case IOStatus.Succeeded:
                    return status;
            }
        }

        /// <summary>
        /// Starts one read, parses every complete frame in that block and passes each to
        /// msgCallback; the call returns Succeeded once the callback accepts a message, otherwise
        /// Timeout or Stopped.
        /// </summary>
        public IOStatus WaitForMessages(WaitMessageCallback msgCallback, int timeout, object callbackData)
        {
            if (this.status != eConnectionStatus.Connected) throw new InvalidOperationException("not connected");

            IOStatus rxStatus = IOStatus.None;
            Exception rxException = null;
            EventWaitHandle rxEvent = new ManualResetEvent(false);

            AsyncCallback rxCallback = delegate (IAsyncResult ar)
            {
                try
                {
                    int count = connection.GetStream().EndRead(ar);
                    // The read wrote into the free region, so AddData extends the valid data by
                    // count bytes.
                    rxBuffer.AddData(count);
                    Interlocked.Add(ref rxByteCount, count);
                    bool cont = false;
                    do
                    {
                        // Loops while whole frames remain; MoreData means the rest is a partial
                        // frame that stays in rxBuffer.
                        TCPPacket.RxStatus packetStatus = TCPPacket.GetRxStatus(rxBuffer.Data, rxBuffer.DataIndex, rxBuffer.Count);

                        switch (packetStatus)
                        {
                            case TCPPacket.RxStatus.BadParam:
                                throw new ApplicationException("Bad length parameter");
                            case TCPPacket.RxStatus.InvalidSize:
                                throw new ApplicationException("Invalid size value");
                            default:
                                throw new ApplicationException("unknown rx status");
                            case TCPPacket.RxStatus.MoreData:
                                cont = false;
                                break;
                            case TCPPacket.RxStatus.Done:
                                int length;
                                ServerMessage msg = TCPPacket.GetMessage(rxBuffer.Data, rxBuffer.DataIndex, rxBuffer.Count, out length);
                                // Removes exactly the frame just parsed, so the next pass starts
                                // at the following frame.
                                rxBuffer.Consume(length);
                                Interlocked.Increment(ref rxMessageCount);
                                if (msgCallback != null && msgCallback(msg, callbackData)) rxEvent.Set();
                                cont = true;
                                break;
                        }
                    } while (cont);
                    // Frees room for another RX_BLOCKSIZE read; if compacting cannot make that
                    // room, the buffer is treated as full and an error is raised.
                    if (rxBuffer.FreeSpace < RX_BLOCKSIZE)
                    {
                        if (rxBuffer.Compact() < RX_BLOCKSIZE) throw new ApplicationException("rx buffer full");
                    }
                }
                catch (ObjectDisposedException)
                {
                }
                catch (Exception ex)
                {
                    rxException = ex;
                    // Errors are stored but do not set rxEvent, so the caller sees them only after
                    // the wait ends by stop or timeout.
                    rxStatus = IOStatus.Error;
                }
            };

            // wait
            EventWaitHandle[] waitTable = new EventWaitHandle[] { stopEvent, rxEvent };

            // events
            int index = 0;
            IOStatus status = IOStatus.None;
            Exception exception = null;

            // Drops any bytes left from earlier reads, so a partial frame from before this call is
            // lost.
            rxBuffer.Clear();
            try
            {
                connection.GetStream().BeginRead(rxBuffer.Data, rxBuffer.FreeIndex, RX_BLOCKSIZE, rxCallback, callbackData);
                index = WaitHandle.WaitAny(waitTable, timeout);
                status = rxStatus;
                exception = rxException;
            }
            catch (ObjectDisposedException)
            {
                status = IOStatus.Closed;
            }

            // Throws when the callback failed before the wait returned.
            if (status == IOStatus.Error) throw exception;
            switch (index)
            {
                case 0:
                    return IOStatus.Stopped;
                case 1:
                    return IOStatus.Succeeded;
                case WaitHandle.WaitTimeout:
                    return IOStatus.Timeout;
                default:
                    throw new ApplicationException("Impossible WaitEvent reply");
            }
        }

        /// <summary>
        /// Runs until Stop or an I/O or callback error, keeping at most one read and one write in
        /// flight; always closes the connection and sets status to Closed before returning Stopped
        /// or throwing.
        /// </summary>
        protected virtual IOStatus DoRun(object callbackData)
        {
            if (this.status == eConnectionStatus.Closed)
                throw new InvalidOperationException("Connection Closed");

            // Anything queued or buffered before the run is discarded.
            sendQ.Clear();
            rxBuffer.Clear();

            // Both start signalled, so the first loop passes start a read and check sendQ for data
            // to send.
            EventWaitHandle rxEvent = new AutoResetEvent(true);
            EventWaitHandle txEvent = new AutoResetEvent(true);
            // Manual-reset, so an error event stays set until the loop and the final waits see it.
            EventWaitHandle rxErrEvent = new ManualResetEvent(false);
            EventWaitHandle txErrEvent = new ManualResetEvent(false);

            AsyncCallback rxCallback = delegate(IAsyncResult ar)
            {
                try
                {
                    int count = connection.GetStream().EndRead(ar);
                    rxBuffer.AddData(count);
                    Interlocked.Add(ref rxByteCount, count);
                    bool cont = false;
                    do
                    {
                        TCPPacket.RxStatus packetStatus = TCPPacket.GetRxStatus(rxBuffer.Data, rxBuffer.DataIndex, rxBuffer.Count);

                        switch (packetStatus)
                        {
                            case TCPPacket.RxStatus.BadParam:
                                throw new ApplicationException("Bad length parameter");
                            case TCPPacket.RxStatus.InvalidSize:
                                throw new ApplicationException("Invalid size value");
                            default:
                                throw new ApplicationException("unknown rx status");
                            case TCPPacket.RxStatus.MoreData:
                                cont = false;
                                break;
                            case TCPPacket.RxStatus.Done:
                                int length;
                                ServerMessage msg = TCPPacket.GetMessage(rxBuffer.Data, rxBuffer.DataIndex, rxBuffer.Count, out length);
                                rxBuffer.Consume(length);
                                Interlocked.Increment(ref rxMessageCount);
                                // Every message goes to onRecv on the read's callback thread, in
                                // stream order.
                                if (onRecv != null) onRecv(msg, callbackData);
                                cont = true;
                                break;
                        }
                    } while (cont);
                    if (rxBuffer.FreeSpace < RX_BLOCKSIZE)
                    {
                        if (rxBuffer.Compact() < RX_BLOCKSIZE) throw new ApplicationException("rx buffer full");
                    }
                }
                catch (ObjectDisposedException)
                {
                }
                catch (Exception ex)
                {
                    // Leaves rxEvent unset so no further read starts; the loop picks up the error
                    // through rxErrEvent.
                    rxException = ex;
                    rxErrEvent.Set();
                    return;
                }
                // Also reached after an ObjectDisposedException, which releases the final rx wait
                // once the socket is closed.
                rxEvent.Set();
            };

            AsyncCallback txCallback = delegate(IAsyncResult ar)
            {
                try
                {
                    // ObjectDisposedException falls through to txEvent.Set, releasing the final tx
                    // wait after close.
                    connection.GetStream().EndWrite(ar);
                    Byte[] data = (Byte[])ar.AsyncState;
                    Interlocked.Add(ref txByteCount, data.Length);
                    if (onSend != null) onSend(data, callbackData);
                }
                catch (ObjectDisposedException)
                {
                }
                catch (Exception ex)
                {
                    txException = ex;
                    txErrEvent.Set();
                    return;
                }
                txEvent.Set();
            };

            // wait
            EventWaitHandle[] waitTable = new EventWaitHandle[] { stopEvent, rxErrEvent, txErrEvent, rxEvent, txEvent, txQEvent };

            // events
            int index = Timeout.Infinite;

            IOStatus status = IOStatus.None;
            bool run = true;
            bool txInProg = false;
            bool rxInProg = false;
            Exception exception = null;

            // Heartbeats go through Send into sendQ, so they share the loop's one-write-at-a-time
            // path.
            Timer timer = new Timer(SendHeartbeat, this, pingPeriod, pingPeriod);

            // Set before onRunStart so Send already accepts data during that callback.
            this.status = eConnectionStatus.Running;
            if (onRunStart != null)
            {
                try
                {
                    onRunStart(IOStatus.Started, callbackData);
                }
                catch (Exception ex)
                {
                    rxInProg = false;
                    status = IOStatus.Error;
                    exception = ex;
                    run = false;
                }
            }

            while (run)
            {
                // Waits with no timeout, so the loop ends only through stopEvent, an error event
                // or a failed Begin call.
                index = WaitHandle.WaitAny(waitTable);

                byte[] data;

                switch (index)
                {
                    case 0:
                        status = IOStatus.Stopped;
                        run = false;
                        break;

                    case 1:
                        rxInProg = false;
                        status = IOStatus.Error;
                        exception = rxException;
                        run = false;
                        break;

                    case 2:
                        txInProg = false;
                        status = IOStatus.Error;
                        exception = txException;
                        run = false;
                        break;

                    // rx complete
                    case 3:
                        // queue new Rxtake
                        try
                        {
                            // The next read goes into the free region at FreeIndex, which the
                            // callback keeps at least RX_BLOCKSIZE bytes long.
                            connection.GetStream().BeginRead(rxBuffer.Data, rxBuffer.FreeIndex, RX_BLOCKSIZE, rxCallback, null);
                            rxInProg = true;
                        }
                        catch (Exception ex)
                        {
                            rxInProg = false;
                            status = IOStatus.Error;
                            exception = ex;
                            run = false;
                        }
                        break;
                    // Index 4 is a finished write and index 5 is new queued data; both start the
                    // next write from sendQ, keeping at most one write in flight.
                    case 4:
                    case 5:
                        // A pending write drains the queue on completion via txEvent.
                        if (index == 5 && txInProg) break;
                        // Send from sendQ
                        Monitor.Enter(sendQ);
                        try
                        {
                            if (sendQ.IsEmpty)
                            {
                                txInProg = false;
                                // The break leaves the switch while the finally block still
                                // releases the lock; an empty queue leaves the loop idle until
                                // Send signals txQEvent.
                                break;
                            }
                            data = (Byte[])sendQ.Read();
                            // Counted when the message is dequeued, before the write result is
                            // known.
                            Interlocked.Increment(ref txMessageCount);
                        }
                        finally
                        {
                            Monitor.Exit(sendQ);
                        }
                        // queue new send
                        try
                        {
                            // data is also the AsyncState, which lets the callback report it to
                            // onSend and count its bytes.
                            connection.GetStream().BeginWrite(data, 0, data.Length, txCallback, data);
                            txInProg = true;
                        }
                        catch (Exception ex)
                        {
                            txInProg = false;
                            status = IOStatus.Error;
                            exception = ex;
                            run = false;
                        }
                        break;
                    case WaitHandle.WaitTimeout:
                        status = IOStatus.Timeout;
                        run = false;
                        break;
                    default:
                        status = IOStatus.Error;
                        exception = new ApplicationException("Impossible WaitEvent reply");
                        run = false;
                        break;
                }
            }

            if (onRunEnd != null)
            {
                try
                {
                    // Receives the status the loop ended with; if it throws, the result becomes
                    // Error with that exception.
                    onRunEnd(status, callbackData);
                }
                catch (Exception ex)
                {
                    txInProg = false;
                    status = IOStatus.Error;
                    exception = ex;
                    run = false;
                }
            }

            timer.Dispose();
            try
            {
                // Closing ends any pending read or write; their callbacks then set one of the
                // events watched below.
                connection.Close();
            }
            catch
            {
            }
            // Setting status to Closed lets Connect run again; Send stops queuing once status
            // falls below Connected.
            connection = null;
            this.status = eConnectionStatus.Closed;
            // wait for pending events
            if (txInProg)
            {
                EventWaitHandle[] endTxWaitTable = new EventWaitHandle[] { txErrEvent, txEvent };
                WaitHandle.WaitAny(endTxWaitTable);
            }

            if (rxInProg)
            {
                EventWaitHandle[] endRxWaitTable = new EventWaitHandle[] { rxErrEvent, rxEvent };
                WaitHandle.WaitAny(endRxWaitTable);
            }
            // The loop's error is rethrown only after cleanup and the pending-callback waits are
            // done.
            if (status == IOStatus.Error) throw exception;
            return status;
        }

        /// <summary>
        /// Queues only when status is Connected or above; otherwise the data is dropped without an
        /// error. Once it is queued, txQEvent wakes DoRun's loop to send it.
        /// </summary>
        protected void Send(Byte[] data)
        {
            if (status >= eConnectionStatus.Connected)
            {
                Monitor.Enter(sendQ);
                try
                {
                    sendQ.Write(data);
                }
                finally
                {
                    Monitor.Exit(sendQ);
                }
                txQEvent.Set();
            }
        }
        /// <summary>
        /// Copies the slice into a new array, so the queued entry does not share the caller's
        /// buffer.
        /// </summary>
        protected void Send(Byte[] data, int offset, int length)
        {
            Byte[] packet = new Byte[length];
            Array.Copy(data, offset, packet, 0, length);
            Send(packet);
        }

        /// <summary>
        /// Frames the message with TCPPacket before queuing, matching how DoRun's reader parses
        /// frames.
        /// </summary>
        public void Send(ServerMessage msg)
        {
            Send(TCPPacket.ToByteArray(msg));
        }
        /// <summary>
        /// Wraps the CAN packet in a CANDataMessage and queues it like any other message.
        /// </summary>
        public void Send(DynoCAN_Packet pkt)
        {
            Send(new CANDataMessage(pkt));
        }

        #endregion
        #region misc methods
        /// <summary>
        /// Signals every wait on stopEvent. The shown code never resets this manual-reset event, so
        /// after Stop later waits on it return Stopped at once.
        /// </summary>
        public void Stop()
        {
            stopEvent.Set();
        }
        #endregion

        /// <summary>
        /// The discovery port lets the caller see which of the tried ports got the answer; the
        /// remote endpoint is the datagram's sender.
        /// </summary>
        public class DiscoveryReply
        {
            public readonly DiscoveryReplyMessage message;
            public readonly ushort discoveryPort;
            public readonly IPEndPoint remoteEndPoint;

            public DiscoveryReply(DiscoveryReplyMessage message, IPEndPoint remoteEndPoint, ushort discoveryPort)
            {
                this.message = message;
                this.remoteEndPoint = remoteEndPoint;
                this.discoveryPort = discoveryPort;
            }
        }
    }
}
