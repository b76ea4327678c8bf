/*
 * Handles the server side of the client. It owns a ProducerConnection that announces this client
 * as a digital USB producer and runs it against the server address taken from the config. Its
 * callbacks report discovery, connect, register and close events to the console and the log. They
 * also answer status requests with the executable version, apply verbose log levels and pass CAN
 * data messages to the USB device connection held by Core. discoveryStatus, connectStatus and
 * lastError stop repeated failures and identical errors from flooding the log, and success and
 * close events reset them.
 */
using System;
using System.Net;
using MiriTor;
using MiriTor.Connection;
using MiriTor.DynoServer;
using MiriTor.IO;
using MiriTor.USBDyno;
using MiriTor.Utilities;
using MiriTor.Service;

namespace DynoClientUSB
{
    class ServerManager
    {
        readonly Core client;
        /// <summary>
        /// Created as a USB-type producer. DeviceManager later overwrites ProducerType and
        /// ProducerSerial when the device reports them.
        /// </summary>
        readonly ProducerConnection connection = new ProducerConnection("Digital Dyno (USB)", eProducerType.ProducerTypeUSB, eDynoGeneration.Digital);

        IOStatus connectStatus;
        IOStatus discoveryStatus;
        string lastError;

        public ServerManager(Core client)
        {
            this.client = client;

            connection.log = Log;
        }

        public DeviceConnection DynoConnection { get { return client.DynoConnection; } }

        public DDLogger Log { get { return client.Log; } }

        public ProducerConnection Connection { get { return connection; } }

        public void Initialise()
        {
            // Callbacks are set here, and Core calls Initialise before the server thread runs the
            // connection.
            connection.onConnect = OnConnect;
            connection.onDiscover = OnDiscover;
            connection.onRegister = OnRegister;
            connection.onRecv = OnRecv;
            connection.onSend = OnSend;
            connection.onError = OnError;
            connection.onClose = OnClose;
         
            // None marks "no status yet" so the first failed discovery or connect after start is
            // logged.
            discoveryStatus = IOStatus.None; 
            connectStatus = IOStatus.None; 
            lastError = null;
        }


        public void Shutdown()
        {
            // no shutdown
        }

        public void Stop()
        {
            connection.Stop();
        }

        public void Run(Object callbackData)
        {
            // The server address is read from the config on each call, and Core makes one call per
            // Start, on the server thread.
            connection.ConnectAndRunWithRetries(DynoService.GetServerAddress(client.Config), callbackData);
        }

        private void OnDiscover(IOStatus ioStatus, IPEndPoint localEP, ProducerConnection.DiscoveryReply reply, Object state)
        {
            string txt = string.Format(" Server Discover ({0})", ioStatus.ToString());
            // Console output uses Write so that the success details below share one line, which
            // the WriteLine then ends.
            Console.Write("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, txt);

            // Success is always logged along with the local and remote details. A failure is
            // logged only when it differs from the last discovery result.
            if (ioStatus == IOStatus.Succeeded)
            {
                Log.LogStatus(txt);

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
            else if(ioStatus != discoveryStatus)
            {
                Log.LogStatus(txt);                
            }

            discoveryStatus = ioStatus;
        }

        private void OnConnect(IOStatus ioStatus, Object state)
        {
            string txt = string.Format("Server Connect ({0})", ioStatus.ToString());
            // Follows the same pattern as discovery, but the endpoints come from the connection
            // itself and go to the console only.
            Console.Write("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, " Server Connect (" + ioStatus.ToString() + ")");

            if (ioStatus == IOStatus.Succeeded)
            {
                lastError = null;
                Log.LogStatus(txt);                

                IPEndPoint localEP = connection.LocalEndPoint;                
                IPEndPoint remoteEP = connection.RemoteEndPoint;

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
            else if (ioStatus != connectStatus)
            {
                Log.LogStatus(txt);
            }

            connectStatus = ioStatus;
        }


        private void OnRegister(IOStatus ioStatus, Object state)
        {
            // A successful registration clears lastError, and every registration result is logged
            // with no suppression.
            if (ioStatus == IOStatus.Succeeded)
                lastError = null;

            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, " Server Register (" + ioStatus.ToString() + ")");
            Log.LogStatus(string.Format("Server Register ({0})", ioStatus.ToString()));
        }

        private void OnClose(IOStatus ioStatus, Object state)
        {
            string txt =string.Format("Server Close ({0})", ioStatus.ToString());

            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}",DateTime.Now, txt);

            Log.LogStatus(txt);

            // Resetting to None after close makes the next discovery and connect failures log
            // again.
            discoveryStatus = IOStatus.None;  
            connectStatus = IOStatus.None;  
            // Clearing lastError as well means the first error after a reconnect is logged even if
            // it repeats an earlier one.
            lastError = null;
        }

        private void OnRecv(ServerMessage message, Object state)
        {
            // Any message from the server clears lastError, so a later error is logged again even
            // if it repeats.
            lastError = null;

            Type type = message.GetType();
            string typeStr = type.ToString();
            int p = typeStr.LastIndexOf("+");
            typeStr = typeStr.Substring(p > 0 ? p + 1 : 0);
           
            // Status requests get the executable's major, minor and sub version and an error count
            // fixed at 0. Message types not matched below are ignored.
            if (message is StatusRequestMessage)
            {
                StatusResponseMessage reply = new StatusResponseMessage();
                MessageVersion ver = new MessageVersion(ExeVersion.Get());

                reply.VersionMajor = ver.Major;
                reply.VersionMinor = ver.Minor;
                reply.VersionSub = ver.Sub;
                reply.ErrorCount = 0;
                
                connection.Send(reply);
            }     
            else if (message is VerboseMessage)
            {
                (message as VerboseMessage).SetLogLevel(Log);
            }
            else if (message is CANDataMessage)
            {
                CANDataMessage dataMessage = (CANDataMessage)message;
                
                // CAN data goes to the USB device. A failed send is logged at info level and the
                // message is dropped.
                if (!DynoConnection.Send(dataMessage.Packet))
                {
                    Log.LogInfo("ProcessServerMessage: USB Tx failed");                   
                }
            }
        }

        private void OnSend(Byte[] sent, Object state)
        {
        }

        private void OnError(System.Exception ex, Object state)
        {
            string text = "Server Error " + ex.Message;
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, text);

            // Uses the same suppression as DeviceManager.OnError: identical consecutive error
            // texts are logged once, with the full exception at debug level.
            if (!text.Equals(lastError))
            {
                lastError = text;

                Log.LogError(text);
                Log.LogDebug(ex.ToString());
            }
        } 
    }
}
