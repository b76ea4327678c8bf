/*
 * Maintains the connection to the server that receives the weather station's data. Core calls
 * Initialise to wire the callbacks, then calls Run on the server thread, where the
 * ProducerConnection connects to the configured address and retries; Stop ends it. The callbacks
 * report discovery, connection, registration and closing to console and log. They also answer
 * status requests with the program version and apply verbose messages to the log level.
 */
using System;
using System.Net;

using MiriTor.DynoServer;
using MiriTor.IO;
using MiriTor.Connection;
using MiriTor.Utilities;
using MiriTor.WeatherStation;
using MiriTor.Service;

namespace DynoClientWSTN
{
    internal class ServerManager
    {
        private readonly Core client;
        private MiriTor.IO.IOStatus connectStatus;
        private MiriTor.IO.IOStatus discoveryStatus;
        private string lastError;
        /// <summary>
        /// The connection is created with the object, so Core can hand it to the reporter and
        /// DeviceManager can send through it even while no server is connected.
        /// </summary>
        private ProducerConnection connection = new ProducerConnection("Weather Station", eProducerType.WeatherStation, eDynoGeneration.Digital);

        public DeviceConnection DeviceConnection { get { return client.DeviceConnection; } }
        public DDLogger Log { get { return client.Log; } }
        public ProducerConnection Connection { get { return this.connection; } }

        public ServerManager(Core client)
        {
            this.client = client;
            // The connection logs to the same service log as the rest of the client.
            this.connection.log = Log;
        }

        public void Initialise()
        {
            this.connection.onConnect = this.OnConnect;
            this.connection.onDiscover = this.OnDiscover;
            this.connection.onRegister = this.OnRegister;
            this.connection.onRecv = this.OnRecv;
            this.connection.onSend = this.OnSend;
            this.connection.onError = this.OnError;
            this.connection.onClose = this.OnClose;
            // Resetting to None makes the first failed discovery or connect after Initialise get
            // logged.
            this.discoveryStatus = IOStatus.None;
            this.connectStatus = IOStatus.None;
            this.lastError = null;
        }

        public void Shutdown()
        {
        }

        public void Stop()
        {
            this.connection.Stop();
        }

        public void Run(object callbackData)
        {
            // The server address comes from the service configuration through
            // DynoService.GetServerAddress; this call runs on the server thread that Core started.
            this.connection.ConnectAndRunWithRetries(DynoService.GetServerAddress(client.Config), callbackData);
        }

        #region Private Members

        private void OnDiscover(IOStatus ioStatus, IPEndPoint localEP, ClientConnection.DiscoveryReply reply, object state)
        {
            string msg = string.Format(" Server Discover ({0})", ioStatus.ToString());
            Console.Write("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, msg);
            // A successful discovery logs the local port and the reply's remote end point and
            // connect port; a failure is logged only when its status changes, while the console
            // shows each one.
            if (ioStatus == IOStatus.Succeeded)
            {
                Log.LogStatus(msg);
                if (localEP != null)
                {
                    Log.LogInfo(" local port=" + localEP.Port);
                    Console.Write(" local port=" + localEP.Port);
                }
                if (reply != null)
                {
                    Log.LogInfo(" remote=" + reply.remoteEndPoint);
                    Log.LogInfo(" connect port=" + reply.message.PortNumber);
                    Console.Write(" remote=" + reply.remoteEndPoint);
                    Console.Write(" connect port=" + reply.message.PortNumber);
                }
                Console.WriteLine("");
            }
            else if (ioStatus != this.discoveryStatus)
            {
                Log.LogStatus(msg);
            }
            this.discoveryStatus = ioStatus;
        }

        private void OnConnect(IOStatus ioStatus, object state)
        {
            string msg = string.Format("Server Connect ({0})", ioStatus.ToString());
            Console.Write("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, " Server Connect (" + ioStatus.ToString() + ")");
            // On success the remembered error is cleared and the end points go to the console
            // only; failures follow the same change-only logging as discovery.
            if (ioStatus == IOStatus.Succeeded)
            {
                this.lastError = null;
                Log.LogStatus(msg);
                IPEndPoint localEP = this.connection.LocalEndPoint;
                IPEndPoint remoteEP = this.connection.RemoteEndPoint;
                if (localEP != null)
                {
                    Console.Write(" local port=" + localEP.Port);
                }
                if (remoteEP != null)
                {
                    Console.Write(" remote=" + remoteEP);
                }
                Console.WriteLine("");
            }
            else if (ioStatus != this.connectStatus)
            {
                Log.LogStatus(msg);
            }
            this.connectStatus = ioStatus;
        }

        private void OnRegister(IOStatus ioStatus, object state)
        {
            // Registration results are always logged; only success clears lastError.
            if (ioStatus == IOStatus.Succeeded)
            {
                this.lastError = null;
            }
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, " Server Register (" + ioStatus.ToString() + ")");
            Log.LogStatus(string.Format("Server Register ({0})", ioStatus.ToString()));
        }

        private void OnClose(IOStatus ioStatus, object state)
        {
            string msg = string.Format("Server Close ({0})", ioStatus.ToString());
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, msg);
            Log.LogStatus(msg);
            // After a close both statuses and lastError reset, so the first failure or error of
            // the next attempt is logged even if it repeats an earlier one.
            this.discoveryStatus = IOStatus.None;
            this.connectStatus = IOStatus.None;
            this.lastError = null;
        }

        private void OnRecv(ServerMessage message, object state)
        {
            this.lastError = null;
            Type messageType = message.GetType();
            string name = messageType.ToString();
            int index = name.LastIndexOf("+");
            name = name.Substring(index > 0 ? index + 1 : 0);

            // A status request is answered with the running program's major, minor and sub version
            // and an error count of zero.
            if (message is StatusRequestMessage)
            {
                StatusResponseMessage response = new StatusResponseMessage();
                MessageVersion version = new MessageVersion(ExeVersion.Get());
                response.VersionMajor = version.Major;
                response.VersionMinor = version.Minor;
                response.VersionSub = version.Sub;
                response.ErrorCount = 0;
                this.connection.Send(response);
            }
            else if (message is VerboseMessage)
            {
                (message as VerboseMessage).SetLogLevel(Log);
            }
            else if( message is CANDataMessage)
            {
                var msg = (CANDataMessage)message;
            }
        }

        private void OnSend(byte[] sent, object state)
        {
        }

        private void OnError(Exception ex, object state)
        {
            string msg = "Server Error " + ex.Message;
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, msg);
            // An error with the same text as the last one is printed but not logged; a successful
            // connect or register, any received message, or a close clears lastError.
            if (!msg.Equals(this.lastError))
            {
                this.lastError = msg;
                Log.LogError(msg);
                Log.LogDebug(ex.ToString());
            }
        }

        #endregion
    }
}
