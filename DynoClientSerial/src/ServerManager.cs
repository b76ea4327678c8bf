/*
 * ServerManager runs the ProducerConnection to the dyno server on Core's server thread, presenting
 * itself as a Serial Dyno CAN converter of the digital generation. Run resolves the server address
 * from configuration and hands it to ConnectAndRunWithRetries, which drives the discover, connect,
 * register, receive, send, error and close callbacks. Status requests are answered with the
 * executable's version. Verbose messages change the log level, and CAN data is forwarded to the
 * dyno through the device connection. discoveryStatus, connectStatus and lastError keep unchanged
 * failures during retries out of the log, and OnClose resets all three so the next cycle logs
 * afresh.
 */
using System;
using System.Net;

using MiriTor.IO;
using MiriTor.Connection;
using MiriTor.Utilities;
using MiriTor.Service;
using MiriTor.DynoServer;
using MiriTor.SerialDyno;
using MiriTor.Serial;



namespace DynoClientSerial
{
    internal class ServerManager
    {
        /// <summary>
        /// Created at field initialisation, before the constructor body runs, so the constructor
        /// can attach the log to it.
        /// </summary>
        readonly ProducerConnection connection= new ProducerConnection("Serial Dyno", eProducerType.CANconverter, eDynoGeneration.Digital);
        readonly Core client;

        /// <summary>
        /// Previous discovery and connect results, compared against each new result to decide
        /// whether a failure is logged.
        /// </summary>
        IOStatus connectStatus, discoveryStatus;
        /// <summary>
        /// Last logged error text, cleared by a successful connect or register, by any received
        /// message and by a close.
        /// </summary>
        string lastError;


        public ServerManager(Core client)
        {
            this.client = client;

            connection.log= Log;
        }


        public DeviceConnection DynoConnection
        {
            get { return client.DynoConnection; }
        }

        public DDLogger Log
        {
            get { return client.Log; }
        }

        public ProducerConnection Connection
        {
            get { return connection; }
        }


        public void Initialise()
        {
            connection.onConnect   = OnConnect;
            connection.onDiscover  = OnDiscover;
            connection.onRegister  = OnRegister;
            connection.onRecv      = OnRecv;
            connection.onSend      = OnSend;
            connection.onError     = OnError;
            connection.onClose     = OnClose;

            // Both status fields start equal to None so the first non-connected result of
            // each stage is logged.
            discoveryStatus= connectStatus= IOStatus.None;
            lastError= null;
        }

        public void Shutdown()
        {
        }


        public void  Stop()
        {
            connection.Stop();
        }

        public void  Run(object callbackData)
        {
            // Blocks for the life of the connection, retrying until Stop is called. The address
            // comes from Core's configuration dictionary.
            connection.ConnectAndRunWithRetries(DynoService.GetServerAddress(client.Config), callbackData);
        }


        void OnDiscover(IOStatus  ioStatus, IPEndPoint localEP, ClientConnection.DiscoveryReply reply, object state)
        {
            string txt=" Server Discover (" + ioStatus.ToString() + ")";
            Console.Write("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, txt);

            // On success the console line is extended with the local port and the server's reply
            // details before it is ended. The log receives them as separate info entries.
            if (ioStatus == IOStatus.Succeeded)
            {
                Log.LogStatus(txt);
                if (localEP != null)
                {
                    Log.LogInfo(" local port=" + localEP.Port);
                    Console.Write(" local port="   + localEP.Port);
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
            else
            {
                // Repeated identical discovery failures log once until the status changes or a
                // close resets it to None.
                if (ioStatus != discoveryStatus)  Log.LogStatus(txt);
            }
            discoveryStatus= ioStatus;
        }

        void OnConnect(IOStatus  ioStatus, object state)
        {
            string txt= string.Format("Server Connect ({0})", ioStatus.ToString());
            Console.Write("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, " Server Connect (" + ioStatus.ToString() + ")");

            if (ioStatus == IOStatus.Succeeded)
            {
                lastError= null;
                Log.LogStatus(txt);

                // Endpoints are read from the connection after it succeeds. Either may be null,
                // and a null endpoint is simply left off the console line.
                IPEndPoint localEP  = connection.LocalEndPoint;
                IPEndPoint remoteEP = connection.RemoteEndPoint;
                if (localEP  != null)  Console.Write(" local port="  + localEP.Port);
                if (remoteEP != null)  Console.Write(" remote="  + remoteEP);
                Console.WriteLine("");
            }
            else
            {
                // Logged only when the failure differs from the previous connect result.
                if (ioStatus != connectStatus)  Log.LogStatus(txt);
            }
            connectStatus= ioStatus;
        }

        void OnRegister(IOStatus  ioStatus, object state)
        {
            // Every register result is logged, unlike discover and connect. Only success clears
            // lastError.
            if (ioStatus == IOStatus.Succeeded)
            {
                lastError= null;
            }
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, " Server Register (" + ioStatus.ToString() + ")");

            Log.LogStatus(string.Format("Server Register ({0})", ioStatus.ToString()));
        }

        void OnClose(IOStatus  ioStatus, object state)
        {
            string txt= string.Format("Server Close ({0})", ioStatus.ToString());

            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, txt);
            Log.LogStatus(txt);

            // Resetting to None makes the first failure in the next retry cycle differ from the
            // stored status, so it is logged.
            discoveryStatus= connectStatus= IOStatus.None;
            lastError= null;
        }

        void OnRecv(ServerMessage message, object state)
        {
            // Any received message counts as recovery, so a later repeat of the previous error
            // text is logged again.
            lastError= null;

            Type    messageType= message.GetType();
            string  mesgType= messageType.ToString();
            // Keeps only the part after the last '+', which separates a nested type from its
            // parent type. "A.B+StatusRequestMessage" becomes "StatusRequestMessage". Without a
            // '+', k is -1 and the whole name is kept.
            int     k= mesgType.LastIndexOf("+");
            mesgType= mesgType.Substring(k > 0 ? k+1 : 0);

            if (message is StatusRequestMessage)
            {
                StatusResponseMessage reply= new StatusResponseMessage();
                // The version reported to the server is taken from the running executable, split
                // into major, minor and sub parts.
                MessageVersion version= new MessageVersion(ExeVersion.Get());
                reply.VersionMajor= version.Major;
                reply.VersionMinor= version.Minor;
                reply.VersionSub=   version.Sub;
                // The reported error count is fixed at 0.
                reply.ErrorCount=   0;
                connection.Send(reply);
            }
            else if (message is VerboseMessage)
            {
                ((VerboseMessage)message).SetLogLevel(Log);
            }
            else if (message is CANDataMessage)
            {
                CANDataMessage canMessage= (CANDataMessage)message;
                // A false return means the serial send did not go out. The packet is only noted in
                // the log, not retried.
                if (!DynoConnection.Send(canMessage.Packet))
                {
                    Log.LogInfo("ProcessServerMessage: Serial Tx failed");
                }
            }
        }

        void OnSend(byte[] sent, object state)
        {
        }

        void OnError(Exception ex, object state)
        {
            string txt= "Server Error " + ex.Message;
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, txt);
            // Identical consecutive server errors are logged once, with the full exception at
            // debug level. The console shows each one.
            if (!txt.Equals(lastError))
            {
                lastError= txt;

                Log.LogError(txt);
                Log.LogDebug(ex.ToString());
            }
        }
    }
}
