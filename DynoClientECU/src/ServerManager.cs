/*
 * Owns the producer connection to the dyno server, registered as "ECU" with type oldECU and
 * generation Digital. Run connects to the server address from the config with retries, on the
 * thread Core provides. Incoming messages are sent by type. A status request gets a reply with
 * this program's version and an error count of zero. A verbose message changes the log level. CAN
 * data goes to the device connection. Discovery, connect, register and close events go to the
 * console, with endpoints where known, and to the log, and errors are logged without consecutive
 * repeats.
 */
using System;
using System.Net;
using MiriTor.DynoServer;
using MiriTor.Connection;
using MiriTor.Utilities;
using MiriTor.CAN;
using MiriTor.ECU;
using MiriTor.IO;

namespace DynoClientECU
{
    /// <summary>
	/// Class to manage the Server connection
	/// </summary>
	class ServerManager
	{
        //#############################################################################################
        string lastError;
        /// <summary>
        /// Gives access to the config, the logger and the device connection.
        /// </summary>
        readonly Core client;
        //-------------------------------------------------------------
        ProducerConnection connection = new ProducerConnection("ECU", eProducerType.oldECU, eDynoGeneration.Digital);
        //#############################################################################################
        public ServerManager(Core client)
        {
            // The connection is created with the field, so Connection is usable before Initialise;
            // only the delegates wait for Initialise.
            this.client = client;
        }
        //#############################################################################################
        public DeviceConnection DeviceConnection { get => client.DeviceConnection; }
        public DDLogger Log { get => client.Log; }
        public ProducerConnection Connection { get => connection; }
        //#############################################################################################
        public void Initialise()
        {
            // Assign the delegates
            connection.onConnect = OnConnect;
            // All seven callbacks are assigned before Run, so they are in place for every event.
            connection.onDiscover = OnDiscover;
            connection.onRegister = OnRegister;
            connection.onRecv = OnRecv;
            connection.onSend = OnSend;
            connection.onError = OnError;
            connection.onClose = OnClose;
        }
        //#############################################################################################
        public void Shutdown()
        {
        }
        //#############################################################################################
        public void Stop()
        {
            // Stops the connection, which lets Run, and with it the server thread, return.
            connection.Stop();
        }
        //#############################################################################################
        public void Run(object callbackData)
        {
            // Blocks on the calling thread for as long as the connection runs and retries.
            connection.ConnectAndRunWithRetries(MiriTor.Service.DynoService.GetServerAddress(client.Config), callbackData);   // Run as a background thread
        }
        //#############################################################################################
        void OnDiscover(IOStatus ioStatus, IPEndPoint localEP, ClientConnection.DiscoveryReply reply, Object state)
        {
            // The inner interpolation adds a leading space, giving a line such as "<timestamp>
            // Server Discovery (Succeeded)".
            string msg = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss:ffff} {$" Server Discovery ({ioStatus.ToString()})"}";

            // Update console
            Console.Write(msg);
            // Each endpoint part is printed only when it is present, so a failed discovery prints
            // just the status.
            if (localEP != null)
            {
                Console.Write(" local port=" + localEP.Port);
            }
            if (reply != null)
            {
                Console.Write(" remote=" + reply.remoteEndPoint);
                // This is the port the server advertises for the connection, not the discovery
                // port.
                Console.Write(" connect port=" + reply.message.PortNumber);
            }
            Console.WriteLine("");
            // Log Discovery status
            Log.LogStatus(string.Format("Server Discover ({0})", ioStatus.ToString()));
        }
        //-------------------------------------------------------------
        void OnConnect(IOStatus ioStatus, Object state)
        {
            // Both endpoints are read from the connection and may be null when the connect failed.
            IPEndPoint localEP = connection.LocalEndPoint;
            IPEndPoint remoteEP = connection.RemoteEndPoint;
            string msg = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss:ffff} {$" Server Connect ({ioStatus.ToString()})"}";

            // Update console
            Console.Write(msg);
            if (localEP != null)
            {
                Console.Write(" local port=" + localEP.Port);
            }
            if (remoteEP != null)
            {
                Console.Write(" remote=" + remoteEP);
            }
            Console.WriteLine("");
            // Log Connect status
            Log.LogStatus(string.Format("Server Connect ({0})", ioStatus.ToString()));
        }
        //-------------------------------------------------------------
        void OnRegister(IOStatus ioStatus, Object state)
        {
            // Register status goes to the console and the log.
            string msg = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss:ffff} {$" Server Register ({ioStatus.ToString()})"}";

            // Update console
            Console.WriteLine($"{msg}");
            // Log Register status
            Log.LogStatus(string.Format("Server Register ({0})", ioStatus.ToString()));
        }
        //-------------------------------------------------------------
        void OnClose(IOStatus ioStatus, Object state)
        {
            // The console text has no parentheses around the status, while the log line uses
            // "Server Close (...)".
            string msg = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss:ffff} {$" Server Closed {ioStatus.ToString()}"}";

            // Update console
            Console.WriteLine($"{msg}");
            // Log Close status
            Log.LogStatus(string.Format("Server Close ({0})", ioStatus.ToString()));
        }
        //-------------------------------------------------------------
        void OnRecv(ServerMessage message, Object state)
        {
            Type type = message.GetType();
            string tname = type.ToString();
            int i = tname.LastIndexOf("+");

            tname = tname.Substring((i > 0) ? i + 1 : 0);

            // Handle status inquiry
            if (message is StatusRequestMessage)
            {
                // Create reply message
                StatusResponseMessage resp = new StatusResponseMessage();
                // Set version number
                MessageVersion mv = new MessageVersion(ExeVersion.Get());
                // Major, minor and sub parts come from the running executable's version.
                resp.VersionMajor = mv.Major;
                resp.VersionMinor = mv.Minor;
                resp.VersionSub = mv.Sub;
                // Set error count
                resp.ErrorCount = 0;
                // Send reply message
                connection.Send(resp);
            }

            // Handle mode request
            else if (message is VerboseMessage)
            {
                (message as VerboseMessage).SetLogLevel(Log);
            }

            // Handle CAN Messages
            else if ((message is CANDataMessage candmsg)) {
                // The CAN packet is forwarded to the ECU device connection.
                DeviceConnection.ProcessServerMsg(candmsg.Packet);
            }
            
        }
        //-------------------------------------------------------------
        void OnSend(Byte[] sent, Object state)
        {
            Type type = TCPPacket.MessageType(sent);
            string tname;
            if (type == null) {
                tname = "Unknown";
                return;
            }
            tname = type.ToString();
            int i = tname.LastIndexOf("+");
            tname = tname.Substring((i > 0) ? i + 1 : 0);
        }
        //-------------------------------------------------------------
        void OnError(Exception ex, Object state)
        {
            // Duplicate suppression as in the device manager, but lastError is never cleared here,
            // so the same error after a reconnect appears only on the console.
            string msg = "Server Error " + ex.Message;

            // Update console
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, msg);
            // Log error
            if (msg.Equals(lastError) == false)
            {
                lastError = msg;
                Log.LogError(msg);
                // The full exception goes to the debug level, only when the message is new.
                Log.LogDebug(ex.ToString());
            }
        }
    }
}
