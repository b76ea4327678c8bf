/*
 * Builds, broadcasts and listens for a 68-byte UDP heartbeat that dyno servers exchange on the
 * ping port to decide which one stays enabled. Ping assembles and sends one packet. The ping
 * thread binds a shared listener and polls a flag that the receive callback raises. Each arriving
 * packet is validated and filtered, and at most one accepted heartbeat is held in the lock-guarded
 * UDP_DynoServerPing_* fields. networkIsQuite and requestToDisableDynoServer both read that
 * heartbeat and clear its flag, so whichever of them runs first consumes it. start must run before
 * either of them, because it creates the lock object.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Net;
using System.Text;

namespace DynoServer
{
    /// <summary>
    /// Holds a single pending heartbeat: a newer accepted packet overwrites the older one rather
    /// than queuing behind it.
    /// </summary>
    class DynoServerPing
    {
        #region Heatbeat Messages
        //-----------------------------
        //Heartbeat/UDP messages are Network Byte (Big-Endian) ordered
        private const int UDP_SERVER_PING_RUNTIME_WINDOW = 5;    // runtime () in seconds
        /// <summary>
        /// 64 bytes of header, counters, run time and type, plus the 4-byte IPv4 address at offset
        /// 64.
        /// </summary>
        private const int UDP_SERVER_PING_SIZE_PACKET = 68;     // byte lenght of packet
        private const int UDP_SERVER_PING_SIZE_DYNO_SYNC_STRING = 14; // sync string padded with NULs
        private const string UDP_SERVER_PING_VALUE_SYNC_STRING = "MiriTor";
        private const int UDP_SERVER_PING_VALUE_COMMAND = 16;
        private const int UDP_SERVER_PING_VALUE_VERSION = 1;
        // Payload Content POSITION
        private const int UDP_SERVER_PING_POSITION_DYNO_SYNC_STRING = 0;
        private const int UDP_SERVER_PING_POSITION_COMMAND = 14;
        private const int UDP_SERVER_PING_POSITION_VERSION = 18;
        private const int UDP_SERVER_PING_POSITION_IDENTIFIER_STRING = 20;
        private const int UDP_SERVER_PING_POSITION_DYNO_VERSION = 52;
        /// <summary>
        /// Four bytes, offsets 55 to 58, directly after the three one-byte protocol version fields
        /// at 52 to 54.
        /// </summary>
        private const int UDP_SERVER_PING_POSITION_DYNO_COUNT = 55;
        // Payload Content ENCODING
        private const int UDP_SERVER_PING_POSITION_RUN_TIME = 59;
        /// <summary>
        /// A single byte read and written as a PingType value.
        /// </summary>
        private const int UDP_SERVER_PING_POSITION_HEATBEAT_TYPE = 63;      //enumType
        private const int UDP_SERVER_PING_POSITION_IPADDRESS_PAYLOAD = 64;
        #endregion

        // pingerEnabled is based upon network traffic arrival
        private ThreadControl thread_Pinger;
        /// <summary>
        /// Created in start, not in the constructor, so locking on it earlier throws.
        /// </summary>
        private object UDP_DynoServerPing_Received_LOCK;
        /// <summary>
        /// Set only by the packet test and cleared by whichever public query reads it first.
        /// </summary>
        private bool UDP_DynoServerPing_Received;
        private PingType UDP_DynoServerPing_Type;
        private uint UDP_DynoServerPing_RunTime;
        /// <summary>
        /// Host-order value of the address carried in the packet, so the first octet is the most
        /// significant byte and numeric comparison follows dotted order.
        /// </summary>
        private uint UDP_DynoServerPing_IPAddress;
        /// <summary>
        /// Static and overwritten by every enabled heartbeat, including ones this server sent
        /// itself.
        /// </summary>
        private static string UDP_DynoServerPing_EnabledIPAddress = "Unknown";
        private IPAddress UDP_MSG_DynoServerAddress = null;
        private int UDP_MSG_DynoServerPort = 0;
        /// <summary>
        /// Volatile because the receive callback sets it on an I/O thread while the ping thread
        /// polls it.
        /// </summary>
        private volatile bool UDP_MSG_Received = false;
        private volatile Byte[] UDP_MSG_RxPacket = null;
        private AsyncCallback UDP_MSG_Receiver = null;

        /// <summary>
        /// Returns the address of the last enabled-heartbeat sender, or "Unknown" if none has
        /// arrived yet.
        /// </summary>
        public static string getEnabledDynoServerIPAddressString()
        {
            // A loopback server address also overwrites the static field, so the loopback value
            // stays until a later enabled heartbeat replaces it.
            if (DynoServer.getDynoServerIPAddressString() == "127.0.0.1")
            {
                UDP_DynoServerPing_EnabledIPAddress = "127.0.0.1";
            }
            return UDP_DynoServerPing_EnabledIPAddress;
        }

        /// <summary>
        /// Diagnostic helper that writes every address the local host name resolves to onto the
        /// console.
        /// </summary>
        public static void GetHostEntry()
        {
            IPHostEntry iphost;
            String hostname = Dns.GetHostName();

            iphost = Dns.GetHostEntry(hostname);
            Console.WriteLine("GetHostEntry({0}) returns:", hostname);

            foreach (IPAddress address in iphost.AddressList)
            {
                Console.WriteLine("    {0}", address);
            }
        }

        // Used for both UDP and BPC
        public static void Ping(PingType pingType, string dynoServerAddress)
        {
            // Created before the try block so it is closed on both the success path and the
            // failure path.
            UdpClient udpClient = new UdpClient();

            try
            {
                // The destination comes from the command line and the port from the server
                // settings, so the same packet can go to a broadcast or a unicast address.
                IPEndPoint endPoint = new IPEndPoint(CommandLine.GetPingAddress(), (int)DynoServer.dynoServerPingPort);

                // allow for broadcast of UDP packet
                udpClient.EnableBroadcast = true;
                udpClient.DontFragment = true;

                // Shared address use lets this sender coexist with the listener bound to the ping
                // port in the same process.
                udpClient.ExclusiveAddressUse = false;

                // The buffer starts as all zeros, so the bytes after each string field act as NUL
                // padding.
                byte[] txPayload = new byte[UDP_SERVER_PING_SIZE_PACKET];
                // Created only to get the default server identifier string; nothing else from it
                // is used.
                DiscoveryData discoveryData = new DiscoveryData();

                // sync string - size 14
                byte[] bytes = Encoding.UTF8.GetBytes(UDP_SERVER_PING_VALUE_SYNC_STRING); // The UTF8 encoding produces exactly the same results as the ASCII encoding for string values in the range U+0000 through U+007F
                // The sync string fills the start of its 14-byte field, and the zeros after it are
                // the padding that the receiver trims.
                for (int i = 0; i < bytes.Length; i++)
                {
                    txPayload[i] = bytes[i];
                }

                // command - size 4
                bytes = BitConverter.GetBytes((uint)System.Net.IPAddress.HostToNetworkOrder(UDP_SERVER_PING_VALUE_COMMAND));
                // The four command bytes go to offsets 14 to 17 in big-endian order after
                // HostToNetworkOrder.
                txPayload[14] = bytes[0];
                txPayload[15] = bytes[1];
                txPayload[UDP_SERVER_PING_VALUE_COMMAND] = bytes[2];
                txPayload[17] = bytes[3];

                // version - size 2
                bytes = BitConverter.GetBytes((System.Net.IPAddress.HostToNetworkOrder((Int16)UDP_SERVER_PING_VALUE_VERSION)));
                // The version fills offsets 18 and 19.
                txPayload[UDP_SERVER_PING_POSITION_VERSION] = bytes[0];
                txPayload[19] = bytes[1];

                // UDP_SERVER_PING_POSITION_IDENTIFIER_STRING - size 32
                bytes = Encoding.UTF8.GetBytes(discoveryData.serverIndentifier);
                // Copies the identifier from offset 20 onward, within its 32-byte field.
                for (int i = 0; i < bytes.Length; i++)
                {
                    txPayload[UDP_SERVER_PING_POSITION_IDENTIFIER_STRING + i] = bytes[i];
                }

                // Major, minor and patch protocol versions, one raw byte each, at offsets 52 to
                // 54.
                txPayload[UDP_SERVER_PING_POSITION_DYNO_VERSION] = DynoServer.PROTOCOL_VERSION_MAJOR;
                txPayload[53] = DynoServer.PROTOCOL_VERSION_MINOR;
                txPayload[54] = DynoServer.PROTOCOL_VERSION_PATCH;

                // DYNO COUNT - size 4
                bytes = BitConverter.GetBytes((uint)System.Net.IPAddress.HostToNetworkOrder(DynoServerCore.getServerConnectionCount()));
                // The server connection count is written big-endian at offsets 55 to 58.
                txPayload[UDP_SERVER_PING_POSITION_DYNO_COUNT] = bytes[0];
                txPayload[56] = bytes[1];
                txPayload[57] = bytes[2];
                txPayload[58] = bytes[3];

                // RUN TIME - size = 4 unsigned integer-value represented in Network Byte (BigEndian) order
                bytes = BitConverter.GetBytes((uint)System.Net.IPAddress.HostToNetworkOrder((int)DynoServer.getDynoServerRuntime()));
                // The run time is cast to int before the byte swap, then stored as four big-endian
                // bytes at offsets 59 to 62.
                txPayload[UDP_SERVER_PING_POSITION_RUN_TIME] = bytes[0];
                txPayload[60] = bytes[1];
                txPayload[61] = bytes[2];
                txPayload[62] = bytes[3];

                // HEARTBEAT TYPE - size 1
                txPayload[UDP_SERVER_PING_POSITION_HEATBEAT_TYPE] = (byte)pingType;

                // DYNO SERVER IPADDRESS - size 4
                string[] parts = dynoServerAddress.Split('.');
                // Expects a dotted IPv4 string. Fewer than four parts or a part outside 0 to 255
                // throws, and the catch logs it, so no packet is sent.
                txPayload[UDP_SERVER_PING_POSITION_IPADDRESS_PAYLOAD] = byte.Parse(parts[0]);
                txPayload[65] = byte.Parse(parts[1]);
                txPayload[66] = byte.Parse(parts[2]);
                txPayload[67] = byte.Parse(parts[3]);

                // Sends all 68 bytes as one datagram; DontFragment asks the network not to split
                // it.
                udpClient.Send(txPayload, txPayload.Length, endPoint);

            }
            catch (System.Exception ex)
            {
                // Commas in the exception text are turned into dashes so the log line keeps its
                // comma-separated fields.
                DynoServer.logger.TYPE_Error("doDynoPing() failed.," + ex.ToString().Replace(',', '-'));
            }

            if (udpClient != null)
            {
                udpClient.Close();
            }
        }

        /// <summary>
        /// Only wires up the thread; start must be called before the thread runs or before the
        /// state can be queried.
        /// </summary>
        public DynoServerPing()
        {
            thread_Pinger = new ThreadControl("Pinger", (ThreadControl.threadDelegate)pingThread);
        }

        public void start()
        {
            // Resets all shared heartbeat state before the thread is started.
            UDP_DynoServerPing_Received_LOCK = new object();
            UDP_DynoServerPing_Received = false;
            UDP_DynoServerPing_Type = PingType.RESERVED;
            UDP_DynoServerPing_RunTime = 0;
            UDP_DynoServerPing_IPAddress = 0;
            thread_Pinger.ThreadStatus = ThreadControl.THREAD_STATUS.Start;
        }
        public void stop()
        {
            thread_Pinger.ThreadStatus = ThreadControl.THREAD_STATUS.RequestToTerminated;
        }

        /// <summary>
        /// Returns false only when an unread heartbeat is waiting and its type is
        /// enabledDynoServer. Every other case returns true, and any waiting heartbeat is consumed
        /// either way.
        /// </summary>
        public bool networkIsQuite()
        {
            bool isQuite = true;

            lock (UDP_DynoServerPing_Received_LOCK)
            {
                if (UDP_DynoServerPing_Received)
                {
                    UDP_DynoServerPing_Received = false;
                    if (UDP_DynoServerPing_Type == PingType.enabledDynoServer)
                    {
                        isQuite = false;
                    }
                }
            }
            return isQuite;
        }

        /// <summary>
        /// Chooses the mode from the waiting heartbeat and consumes it; with nothing waiting, the
        /// result is DynoServer_Enabled.
        /// </summary>
        public DynoServer.DynoServerModeStates requestToDisableDynoServer()
        {
            DynoServer.DynoServerModeStates requestToDisableDynoServer = DynoServer.DynoServerModeStates.DynoServer_Enabled;

            lock (UDP_DynoServerPing_Received_LOCK)
            {
                if (UDP_DynoServerPing_Received)
                {
                    uint dynoServerIPV4Address_thisDynoServerServer;
                    uint dynoServerRunTime_thisDynoServerServer;

                    UDP_DynoServerPing_Received = false;

                    // Determine if one/this dynoServerCore must be disabled
                    dynoServerIPV4Address_thisDynoServerServer = DynoServer.getDynoServerIPAddress();
                    dynoServerRunTime_thisDynoServerServer = DynoServer.getDynoServerRuntime();

                    switch (UDP_DynoServerPing_Type)
                    {
                        case PingType.torpedoDynoServer:    //torpedo ({UDP/BPC-Heartbeat_DynoTorpedoed(or)DynoCore_ExitOnRequest (or) DynoCore_DteInitiated})
                            // A torpedo affects this server only when its address field matches
                            // this server's address.
                            if (UDP_DynoServerPing_IPAddress == dynoServerIPV4Address_thisDynoServerServer)
                            {
                                requestToDisableDynoServer = DynoServer.DynoServerModeStates.DynoServer_Torpedoed;
                            }
                            break;
                        case PingType.enabledDynoServer:    //UDP-Discovery_request/respond, UDP-Heartbeat_Rum (or) BPC-FileSync/Respond

                            // IF UDP_DynoServerPing_RunTime is > dynoCoreRunTime_thisDynoServerServer
                            //   THEN UDP_DynoServerPing_RunTime is EARLIER    
                            // Example:
                            //    consider UDP_DynoServerPing_RunTime - getDynoServerRuntime = 5
                            //    if window = 3, then dyno disabled 
                            //    if window = 8, then dyno enabled 
                            //    if UDP_DynoServerPing_RunTime == getDynoServerRuntime, then tiebreaker occurres

                            if (UDP_DynoServerPing_RunTime > dynoServerRunTime_thisDynoServerServer)    // IF Earlier RunTime
                            {
                                // See if runtime differences is outside the window (that governs clock skew)
                                if ((UDP_DynoServerPing_RunTime - dynoServerRunTime_thisDynoServerServer) <= UDP_SERVER_PING_RUNTIME_WINDOW)
                                {
                                    // This dynoServerCore had the lower IP aadress (i.e. older IP address version)
                                    if (UDP_DynoServerPing_IPAddress < dynoServerIPV4Address_thisDynoServerServer)
                                    {
                                        requestToDisableDynoServer = DynoServer.DynoServerModeStates.DynoServer_Disabled;
                                    }
                                }
                                else
                                {
                                    // runtime differences is outside the window (that governs clock skew)
                                    requestToDisableDynoServer = DynoServer.DynoServerModeStates.DynoServer_Disabled;
                                }
                            }
                            // Equal or lower remote run times keep this server enabled, and the
                            // guard means the unsigned subtraction above cannot wrap.
                            break;
                    }
                }
            }
            return requestToDisableDynoServer;
        }

        // thread for Subnet heartbeat
        private void pingThread()
        {
            // The outer loop rebuilds the listener after any exception, so a failed bind or
            // receive is retried after a 1 ms pause instead of ending the thread.
            thread_Pinger.ThreadStatus = ThreadControl.THREAD_STATUS.Running;
            while (thread_Pinger.ThreadStatus != ThreadControl.THREAD_STATUS.RequestToTerminated)
            {
                try
                {
                    UDP_MSG_DynoServerAddress = null;
                    UDP_MSG_DynoServerPort = 0;
                    UDP_MSG_Received = false;
                    UDP_MSG_RxPacket = null;

                    // A new callback delegate and new state for each listener rebuild.
                    UDP_MSG_Receiver = new AsyncCallback(UDP_ReceiverCallback);

                    IPEndPoint udpListner_anyIPEndPoint = new IPEndPoint(System.Net.IPAddress.Any, (int)DynoServer.dynoServerPingPort);
                    UdpClient udpListener = new UdpClient();
                    udpListener.ExclusiveAddressUse = false;

                    udpListener.EnableBroadcast = true;
                    udpListener.DontFragment = true;
                    // ReuseAddress is set before Bind so several processes on one host can all
                    // listen on the same ping port and each get the broadcasts.
                    udpListener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    udpListener.Client.Bind(udpListner_anyIPEndPoint);

                    UdpState udpState = new UdpState(udpListener, udpListner_anyIPEndPoint);
                    // Only one receive is outstanding at a time; the next one is started only
                    // after the current packet has been tested.
                    udpListener.BeginReceive(UDP_MSG_Receiver, udpState);

                    while (thread_Pinger.ThreadStatus != ThreadControl.THREAD_STATUS.RequestToTerminated)
                    {
                        if (UDP_MSG_Received)
                        {
                            UDP_MSG_Received = false;

                            // The packet test runs on this thread, not on the I/O thread, so the
                            // lock only ever contends with the public query methods.
                            UDP_TestForADynoServerPingPacket(UDP_MSG_RxPacket);

                            udpListener.BeginReceive(UDP_MSG_Receiver, udpState);
                        }
                        // A 1 ms poll keeps latency low at the cost of a busy wake-up.
                        Thread.Sleep(1);
                    }
                }
                catch (System.Exception e)
                {
                    // Exceptions are swallowed here; the outer loop then creates a new listener.
                    string test = e.ToString();

                }
                Thread.Sleep(1);
            }
            // Marks the thread finished so the owner polling ThreadStatus sees that it has
            // stopped.
            thread_Pinger.ThreadStatus = ThreadControl.THREAD_STATUS.Terminated;
        }

        // wait for UDP packet to arrive from ping (process this later)
        public void UDP_ReceiverCallback(IAsyncResult ar)
        {
            // Used two-threads for socket (network layer) and logic (here)
            // because TCP and UDP communication will arrive out-of-step (sync)
            // as network loads across various OS and traffic volumes varies

            try
            {
                // The client and endpoint come from the UdpState passed to BeginReceive.
                UdpClient udpClient = ((UdpState)(ar.AsyncState)).udpClient;
                IPEndPoint endPoint = ((UdpState)(ar.AsyncState)).endPoint;

                // EndReceive replaces the local endpoint copy with the sender's address, which is
                // then exposed for the self-check.
                UDP_MSG_RxPacket = udpClient.EndReceive(ar, ref endPoint);
                UDP_MSG_DynoServerAddress = endPoint.Address;
                UDP_MSG_DynoServerPort = endPoint.Port;
                // The flag is raised last so the polling thread never sees it before the packet
                // and sender are stored.
                UDP_MSG_Received = true;
            }
            catch
            {
                // ignore exception at this step
            }
        }

        // process message from ping
        private void UDP_TestForADynoServerPingPacket(Byte[] RxMessage)
        {
            // Packets are rejected unless the length is exactly 68, the sync string matches after
            // trimming NULs, the command is 16 and the version is 1.
            if (RxMessage.Length == UDP_SERVER_PING_SIZE_PACKET)
            {

                if (Encoding.ASCII.GetString(RxMessage, 0, UDP_SERVER_PING_SIZE_DYNO_SYNC_STRING).TrimEnd('\0') == UDP_SERVER_PING_VALUE_SYNC_STRING)   // NUL-padded field
                {
                    if (IPAddress.NetworkToHostOrder(BitConverter.ToInt32(RxMessage, UDP_SERVER_PING_POSITION_COMMAND)) == UDP_SERVER_PING_VALUE_COMMAND &&
                        (UInt16)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(RxMessage, UDP_SERVER_PING_POSITION_VERSION)) == UDP_SERVER_PING_VALUE_VERSION)
                    {
                        // The run time, type and address are decoded from their fixed offsets
                        // before the lock is taken.
                        uint dynoServerPing_RunTime = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(RxMessage, UDP_SERVER_PING_POSITION_RUN_TIME));
                        PingType dynoServerPing_Type = (PingType)RxMessage[UDP_SERVER_PING_POSITION_HEATBEAT_TYPE];
                        UInt32 dynoServerPing_IPAddress = (UInt32)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(RxMessage, UDP_SERVER_PING_POSITION_IPADDRESS_PAYLOAD));
                        bool UDP_DynoServerPing_available = false;

                        // Process UDP-SERVER_PING packet 
                        lock (UDP_DynoServerPing_Received_LOCK)
                        {
                            UDP_DynoServerPing_available = false;

                            switch (dynoServerPing_Type)
                            {
                                case PingType.torpedoDynoServer:     //torpedo ({DynoTorpedoed(or)DynoCore_ExitOnRequest (or) DynoCore_DteInitiated})

                                    // A torpedo is stored only when it names this server's
                                    // address; torpedoes aimed at other servers are ignored.
                                    if (dynoServerPing_IPAddress == DynoServer.getDynoServerIPAddress())
                                    {
                                        UDP_DynoServerPing_available = true;    // save last heartbeat packet
                                    }
                                    break;

                                case PingType.enabledDynoServer:  // {DiscoveryRequest/DiscoveryRespond (or) dynoHeartbeatRun}

                                    // Used for both UDP and BPC
                                    UDP_DynoServerPing_EnabledIPAddress = UDP_MSG_DynoServerAddress.ToString();

                                    // Enabled heartbeats sent by this server itself come back on
                                    // the shared port and are dropped here.
                                    if (!UDP_MSG_DynoServerAddress.Equals(DynoServer.getDynoServerIPAddressObject()))
                                    {
                                        if (UDP_DynoServerPing_Received)
                                        {
                                            // There is a time onion here: getRunTime(Earlier) > LOCAL_getDynoServerRuntime() > dynoCoreRunTime(LATER)--->>>```````````````````/
                                            // There is a time onion here: getRunTime(Later)   < LOCAL_getDynoServerRuntime() < dynoCoreRunTime(EARLIER)<<<,,,,,,,,,,,,,,,,,/
                                            UInt32 LOCAL_getDynoServerRuntime = DynoServer.getDynoServerRuntime();
                                            // Each run time counts only by how far it exceeds the
                                            // local run time; values at or below it count as zero.
                                            UInt32 dynoCoreRunTime_EARLY = 0;
                                            UInt32 dynoCoreRunTime_LATE = 0;

                                            if (dynoServerPing_RunTime > LOCAL_getDynoServerRuntime)
                                            {
                                                dynoCoreRunTime_LATE = dynoServerPing_RunTime - LOCAL_getDynoServerRuntime;
                                            }
                                            if (UDP_DynoServerPing_RunTime > LOCAL_getDynoServerRuntime)
                                            {
                                                dynoCoreRunTime_EARLY = UDP_DynoServerPing_RunTime - LOCAL_getDynoServerRuntime;
                                            }

                                            // Replaces the waiting heartbeat only if the new one
                                            // is further ahead. Example: local 50, waiting 60 (10
                                            // ahead), new 58 (8 ahead): 8 is not above 10, so the
                                            // waiting one stays.
                                            if (dynoCoreRunTime_LATE > dynoCoreRunTime_EARLY)
                                            {
                                                UDP_DynoServerPing_available = true;
                                            }
                                        }
                                        else
                                        {
                                            // With nothing waiting, any enabled heartbeat from
                                            // another address is accepted.
                                            UDP_DynoServerPing_available = true;
                                        }
                                    }
                                    break;
                                // Any other heartbeat type is validated and then discarded.
                                default:
                                    break;
                            }

                            // All four fields change together under the lock, so readers never see
                            // a mixed heartbeat.
                            if (UDP_DynoServerPing_available)
                            {
                                UDP_DynoServerPing_RunTime = dynoServerPing_RunTime;
                                UDP_DynoServerPing_Type = dynoServerPing_Type;
                                UDP_DynoServerPing_IPAddress = dynoServerPing_IPAddress;
                                UDP_DynoServerPing_Received = true;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Carries the client and the bound endpoint through BeginReceive's state object to the receive
    /// callbacks.
    /// </summary>
    class UdpState
    {
        public UdpClient udpClient;
        public IPEndPoint endPoint;

        public UdpState(UdpClient udpClient, IPEndPoint endPoint)
        {
            this.udpClient = udpClient;
            this.endPoint = endPoint;
        }
    }
}
