using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Net;
using System.Text;

namespace DynoServer
{
    class DiscoveryData
    {
        public TcpListener clientListener = null;
        public enum ClientTypes { Unknown, Consumer, Producer }

        public ClientTypes clientType;
        public IPAddress clientAddress;
        public int clientPort;
        public string clientIndentifier;
        public byte[] clientID;
        public ServerConnection producerConnectedController;

        public IPAddress serverAddress;
        public UInt16 serverPort;
        public string serverIndentifier;

        public DiscoveryData()
        {
            // do not set serverAddress in advance
            // let tcp bind to all IP addresses
            serverAddress = null;
            serverPort = 0;
            serverIndentifier = "Dyno Server - v" + DynoServer.PROTOCOL_VERSION_MAJOR + '.' + DynoServer.PROTOCOL_VERSION_MINOR
                + '.' + DynoServer.PROTOCOL_VERSION_PATCH;

            clientType = ClientTypes.Unknown;
            clientAddress = null;
            clientPort = 0;
            clientIndentifier = null;
            clientID = null;
            producerConnectedController = null;
        }
        public override string ToString()
        {
            return clientAddress + "-" + clientPort;
        }
        public void Copy(DiscoveryData discoveryData)
        {
            clientListener = discoveryData.clientListener;
            clientType = discoveryData.clientType;
            clientAddress = discoveryData.clientAddress;
            clientPort = discoveryData.clientPort;
            clientIndentifier = discoveryData.clientIndentifier;
            serverAddress = discoveryData.serverAddress;
            serverPort = discoveryData.serverPort;
            serverIndentifier = discoveryData.serverIndentifier;
            // Deep copy
            if (discoveryData.clientID != null)
            {
                clientID = new byte[discoveryData.clientID.Length];
                discoveryData.clientID.CopyTo(clientID, 0);
            }
        }
    }

    class Discovery
    {
        #region Discovery
        // Command Port - UDP based 
        // All multi-byte binary numbers of the packets are in network byte (big-endian) order
        private const int UDP_SERVER_DISCOVERY_POSITION_SYNC_STRING = 0;
        private const int UDP_SERVER_DISCOVERY_POSITION_COMMAND = 14;
        private const int UDP_SERVER_DISCOVERY_POSITION_VERSION = 18;
        private const int UDP_SERVER_DISCOVERY_POSITION_IDENTIFIER = 20;
        private const int UDP_SERVER_DISCOVERY_SIZE_PACKET = 52;
        private const int UDP_SERVER_DISCOVERY_SIZE_SYNC_STRING = 14;
        private const int UDP_SERVER_DISCOVERY_SIZE_COMMAND = 4;
        private const int UDP_SERVER_DISCOVERY_SIZE_VERSION = 2;
        private const int UDP_SERVER_DISCOVERY_SIZE_IDENTIFIER = 32;
        public const string UDP_SERVER_DISCOVERY_VALUE_SYNC_STRING = "MiriTor";
        private const uint UDP_SERVER_DISCOVERY_VALUE_COMMAND = 1; // command for local TCP port query
        private const ushort UDP_SERVER_DISCOVERY_VALUE_VERSION = 0; // Startup legacy command version number is always zero

        public const int UDP_SERVER_DISCOVERY_REPLY_POSITION_SYNC_STRING = 0;
        public const int UDP_SERVER_DISCOVERY_REPLY_POSITION_COMMAND = 14;
        public const int UDP_SERVER_DISCOVERY_REPLY_POSITION_VERSION = 18;
        public const int UDP_SERVER_DISCOVERY_REPLY_POSITION_IDENTIFIER = 20;
        private const int UDP_SERVER_DISCOVERY_REPLY_POSITION_CONNECTION_PORT = 52;
        private const int UDP_SERVER_DISCOVERY_REPLY_SIZE_PACKET = 54;
        private const uint UDP_SERVER_DISCOVERY_REPLY_VALUE_COMMAND = 2; // command for local TCP port query response
        private const uint UDP_SERVER_DISCOVERY_REPLY_VALUE_VERSION = 0; // Startup legacy command version number is always zero
        #endregion

        // discovery properties
        private int discoveryPort;
        private volatile DiscoveryData discoveryData;

        // discovery core thread and control variables
        private ThreadControl discoveryThread;

        //AsyncCallback
        private volatile bool UDP_messageReceived = false;
        private volatile Byte[] UDP_RxPacket = null;
        private AsyncCallback UDP_Receiver = null;

        public Discovery(int discoveryPort)
        {
            // discovery properties
            this.discoveryPort = discoveryPort;
            discoveryData = new DiscoveryData();

            // discovery core thread and control variables
            discoveryThread = new ThreadControl("DiscoveryCore-" + discoveryPort.ToString(), (ThreadControl.threadDelegate)coreThread);

            // AsyncCallback
            UDP_messageReceived = false;
            UDP_RxPacket = null;
            UDP_Receiver = new AsyncCallback(UDP_ReceiverCallback);
        }

        public void startThread()
        {
            discoveryThread.ThreadStatus = ThreadControl.THREAD_STATUS.Start;
        }

        public void stopThread()
        {
            discoveryThread.ThreadStatus = ThreadControl.THREAD_STATUS.RequestToTerminated;
        }

        // thread for launched tcp port
        private void coreThread()
        {
            discoveryThread.ThreadStatus = ThreadControl.THREAD_STATUS.Running;

            try
            {
                // prepare socket for listening on UDP port for Producer/Consumer discovery
                IPEndPoint udpServerEndPoint = new IPEndPoint(System.Net.IPAddress.Any, discoveryPort);
                UdpClient udpServer = new UdpClient(udpServerEndPoint);
                udpServer.EnableBroadcast = true;
                udpServer.DontFragment = true;

                // Asynchronously receive server discovery
                UdpState udpState = new UdpState(udpServer, udpServerEndPoint);
                udpServer.BeginReceive(UDP_Receiver, udpState);

                //
                // Continue loop (until termination) to discover inbound UDP packets directed to local tcp port
                while (discoveryThread.ThreadStatus != ThreadControl.THREAD_STATUS.RequestToTerminated)
                {
                    if (UDP_messageReceived)
                    {
                        UDP_messageReceived = false;

                        if (UDP_IsAServerDiscoveryPacket())
                        {
                            DynoServer.logger.TYPE_Status("UDP SERVER DISCOVERY," + discoveryData.clientAddress + "-" + discoveryPort);

                            discoveryData.clientIndentifier = Encoding.ASCII.GetString(UDP_RxPacket, UDP_SERVER_DISCOVERY_POSITION_IDENTIFIER, UDP_SERVER_DISCOVERY_SIZE_IDENTIFIER);

                            // attach a new TCP listener to the pending UDP producer/consumer 
                            if (discoveryReply_OK())
                            {
                                // Create/Start Registration registerConnectionAttach
                                Registration registration = new Registration(discoveryData);
                                DynoServerCore.registrationConnectionAttach(registration);
                                registration.startThread();
                            }
                        }
                        // Asynchronously receive server discovery
                        udpServer.BeginReceive(UDP_Receiver, udpState);
                    }
                    Thread.Sleep(50);
                }
                if (udpServer != null)
                {
                    udpServer.Close();
                }
            }
            catch
            {
                DynoServer.logger.TYPE_Error("Discovery coreThread failed (port used)," + discoveryThread.ToString());
            }
            discoveryThread.ThreadStatus = ThreadControl.THREAD_STATUS.Terminated;
        }

        // client UDP message has arrived
        public void UDP_ReceiverCallback(IAsyncResult ar)
        {
            // Used two-threads for socket (network layer) and logic (here)
            // because TCP and UDP communication will arrive out-of-step (sync)
            // as network loads across various OS and traffic volumes varies

            try
            {
                UdpClient udpClient = ((UdpState)(ar.AsyncState)).udpClient;
                IPEndPoint endPoint = ((UdpState)(ar.AsyncState)).endPoint;

                UDP_RxPacket = udpClient.EndReceive(ar, ref endPoint);
                discoveryData.clientAddress = endPoint.Address;
                discoveryData.clientPort = endPoint.Port;
                UDP_messageReceived = true;
            }
            catch
            {
                // ignore exception at this step, let the core thread start a new receive
                UDP_RxPacket = new byte[0];
                UDP_messageReceived = true;
            }
        }

        // if UDP server discovery has arrived on discoveryPort
        // then instatiate new socket/connection based upon discoveryPort
        private bool discoveryReply_OK()
        {
            UdpClient udpReplyClient = new UdpClient();
            IPEndPoint udpReplyPoint;
            byte[] temp;
            int i;
            bool discoveryReplyIsOK = false;
            Byte[] txReplyBytes = new byte[UDP_SERVER_DISCOVERY_REPLY_SIZE_PACKET];

            try
            {
                udpReplyPoint = new IPEndPoint(discoveryData.clientAddress, discoveryData.clientPort);
                udpReplyClient.EnableBroadcast = false;
                udpReplyClient.DontFragment = true;

                // start newly allocated TCP server
                discoveryData.clientListener = new TcpListener(IPAddress.Any, 0);
                discoveryData.clientListener.ExclusiveAddressUse = true;
                discoveryData.clientListener.Start();
                discoveryData.serverPort = (UInt16)(((IPEndPoint)(discoveryData.clientListener.LocalEndpoint)).Port);

                // build multi-field payload in network (big-endian) order and copy into a single sending byte array
                // UDP_SERVER_DISCOVERY_REPLY_SYNC_STRING
                temp = System.Text.Encoding.UTF8.GetBytes(UDP_SERVER_DISCOVERY_VALUE_SYNC_STRING);
                for (i = 0; i < temp.Length; i++)
                {
                    txReplyBytes[i] = temp[i];
                }
                // UDP_SERVER_DISCOVERY_REPLY_COMMAND
                temp = BitConverter.GetBytes((uint)System.Net.IPAddress.HostToNetworkOrder((int)UDP_SERVER_DISCOVERY_REPLY_VALUE_COMMAND)); // hard code endianess to avoid branch build
                txReplyBytes[UDP_SERVER_DISCOVERY_REPLY_POSITION_COMMAND + 0] = temp[0];
                txReplyBytes[UDP_SERVER_DISCOVERY_REPLY_POSITION_COMMAND + 1] = temp[1];
                txReplyBytes[UDP_SERVER_DISCOVERY_REPLY_POSITION_COMMAND + 2] = temp[2];
                txReplyBytes[UDP_SERVER_DISCOVERY_REPLY_POSITION_COMMAND + 3] = temp[3];
                // UDP_SERVER_DISCOVERY_REPLY_VERSION
                temp = BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder((Int16)UDP_SERVER_DISCOVERY_REPLY_VALUE_VERSION)); // hard code endianess to avoid branch build
                txReplyBytes[UDP_SERVER_DISCOVERY_REPLY_POSITION_VERSION + 0] = temp[0];
                txReplyBytes[UDP_SERVER_DISCOVERY_REPLY_POSITION_VERSION + 1] = temp[1];
                // UDP_SERVER_DISCOVERY_REPLY_IDENTIFIER_STRING
                temp = System.Text.Encoding.UTF8.GetBytes(discoveryData.serverIndentifier);
                for (i = 0; i < temp.Length; i++)
                {
                    txReplyBytes[UDP_SERVER_DISCOVERY_REPLY_POSITION_IDENTIFIER + i] = temp[i];
                }
                // UDP_SERVER_DISCOVERY_REPLY_IPADRESSPAYLOAD/UDP_SERVER_DISCOVERY_REPLY_CONNECTION_PORT
                temp = BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder((Int16)discoveryData.serverPort));
                txReplyBytes[UDP_SERVER_DISCOVERY_REPLY_POSITION_CONNECTION_PORT + 0] = temp[0];
                txReplyBytes[UDP_SERVER_DISCOVERY_REPLY_POSITION_CONNECTION_PORT + 1] = temp[1];

                // reply back on UDP with new server TCP port details
                udpReplyClient.Send(txReplyBytes, txReplyBytes.Length, udpReplyPoint);

                DynoServer.logger.TYPE_Status("UDP SERVER DISCOVERY REPLY," + discoveryData.clientAddress + "-" + discoveryData.clientPort + ",Allocated TCP port," + discoveryData.serverPort);

                // close sending socket
                udpReplyClient.Close();

                discoveryReplyIsOK = true;
            }
            catch (System.Exception ex)
            {
                DynoServer.logger.TYPE_Error("discoveryReply() failed," + discoveryThread.ToString() + "," + ex.ToString().Replace(',', '-'));

                if (udpReplyClient != null)
                {
                    udpReplyClient.Close();
                }

                // Server was unable to connect UDP send as the IPEndPoint does not exist
                // Server was unable to connect UDP send at the firewall
                // as both the firewall to recognize UDP send
                if (discoveryData.clientListener != null)
                {
                    discoveryData.clientListener.Stop();
                }
            }

            return discoveryReplyIsOK;
        }

        private bool UDP_IsAServerDiscoveryPacket()
        {
            bool discoveryReply = false;

            if (UDP_RxPacket.Length == UDP_SERVER_DISCOVERY_SIZE_PACKET)
            {

                if (Encoding.ASCII.GetString(UDP_RxPacket, UDP_SERVER_DISCOVERY_POSITION_SYNC_STRING, UDP_SERVER_DISCOVERY_SIZE_SYNC_STRING).TrimEnd('\0') == UDP_SERVER_DISCOVERY_VALUE_SYNC_STRING)   // NUL-padded field
                {
                    if (IPAddress.NetworkToHostOrder(BitConverter.ToInt32(UDP_RxPacket, UDP_SERVER_DISCOVERY_POSITION_COMMAND)) == UDP_SERVER_DISCOVERY_VALUE_COMMAND &&
                        (UInt16)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(UDP_RxPacket, UDP_SERVER_DISCOVERY_POSITION_VERSION)) == UDP_SERVER_DISCOVERY_VALUE_VERSION)
                    {
                        discoveryReply = true;
                    }
                }
            }
            return discoveryReply;
        }
    }
}
