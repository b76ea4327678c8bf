/*
 * Runs the producer connection to the server. Initialise hooks the callbacks, Run calls
 * ConnectAndRunWithRetries with the server address from the configuration, and Stop ends the
 * connection. The callbacks write timestamped lines to the console and log discovery, connect,
 * register and close events, suppressing repeated failure statuses and repeated identical errors.
 * Status requests are answered with the executable's version, verbose messages adjust the log
 * level, and CAN data messages are handed to the device connection's server-request processing.
 * discoveryStatus and connectStatus reset on Initialise and on close, so the first failure after a
 * reconnect is logged.
 */
using System;
using System.Net;
using System.Net.Sockets;
using MiriTor.Connection;
using MiriTor.DynoServer;
using MiriTor.Utilities;
using IO = MiriTor.IO;
using OBD2 = MiriTor.OBD2;

namespace DynoClientOBDII
{
   //
   //Server Event Handling
   // 

   internal class ServerManager
   {
      private readonly Core client;    // Main application

      private IO.IOStatus connectStatus = IO.IOStatus.None;     // Track status changes
      private IO.IOStatus discoveryStatus = IO.IOStatus.None;   // Track status changes

      /// <summary>
      /// Created once per ServerManager and identified as an OBDII producer of digital generation.
      /// Initialise only reassigns its callbacks, so the same object is reused across Start and
      /// Stop cycles.
      /// </summary>
      private ProducerConnection connection = new ProducerConnection("OBDII", eProducerType.OBDII, eDynoGeneration.Digital);

      private string lastError = null;

      private OBD2.Obd2_DataPacket obd2Packet = new OBD2.Obd2_DataPacket();

      public ServerManager(Core client)
      {
         this.client = client;
         // Log reads through Core to the service's logger.
         connection.log = Log;
      }

      public OBD2.DeviceConnection DeviceConnection { get { return client.DeviceConnection; } }

      public DDLogger Log { get { return client.Log; } }
      public ProducerConnection Connection { get { return connection; } }

      /// <summary>
      /// Initialise the Server connection
      ///</summary>
      public void Initialise()
      {
         connection.onConnect = OnConnect;
         connection.onDiscover = OnDiscover;
         connection.onRegister = OnRegister;
         connection.onRecv = OnRecv;
         connection.onSend = OnSend;
         connection.onError = OnError;
         connection.onClose = OnClose;

         discoveryStatus = IO.IOStatus.None;
         connectStatus = IO.IOStatus.None;
      }

      public void Shutdown()
      {
      }

      public void Stop()
      {
         connection.Stop();
      }

      public void Run(object callbackData)
      {
         // The server address is read from the configuration on every Run. callbackData is passed
         // through to the connection unchanged.
         connection.ConnectAndRunWithRetries(MiriTor.Service.DynoService.GetServerAddress(client.Config), callbackData);
      }

      private void OnDiscover(IO.IOStatus ioStatus, IPEndPoint localEP, ProducerConnection.DiscoveryReply reply, object state)
      {
         string str = String.Format(" Server Discover ({0})", ioStatus.ToString());

         // Write leaves the console line open so the port and remote details can be appended. On
         // success, the WriteLine below ends the line.
         Console.Write(String.Format("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, str));

         if (ioStatus == IO.IOStatus.Succeeded)
         {
            Log.LogStatus(str);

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
         else
         {
            // Failure statuses are logged only on change, for example a repeated Failed during
            // retries is logged once.
            if (ioStatus != discoveryStatus)
               Log.LogStatus(str);            
         }

         discoveryStatus = ioStatus;
      }

      private void OnConnect(IO.IOStatus ioStatus, object state)
      {
         string str = String.Format("Server Connect ({0})", ioStatus.ToString());

         Console.Write(String.Format("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, " Server Connect (" + ioStatus.ToString() + ")"));

         if (ioStatus == IO.IOStatus.Succeeded)
         {
            Log.LogStatus(str);

            // Both endpoints are read from the connection after a successful connect. Either may
            // be null, in which case it is left out.
            IPEndPoint localEP = ((ProducerConnection)connection).LocalEndPoint;
            IPEndPoint remoteEP = ((ProducerConnection)connection).RemoteEndPoint;

            if (localEP != null)
            {
               Log.LogInfo(" local port=" + localEP.Port);
               Console.Write(" local port=" + localEP.Port);
            }

            if (remoteEP != null)
            {
               Log.LogInfo(" remote=" + remoteEP);
               Console.Write(" remote=" + remoteEP);
            }

            Console.WriteLine("");
         }
         else
         {
            if (ioStatus != connectStatus)
               Log.LogStatus(str);
         }

         connectStatus = ioStatus;
      }

      private void OnRegister(IO.IOStatus ioStatus, object state)
      {
         string str = String.Format("Server Register ({0})", ioStatus.ToString());

         Console.WriteLine(String.Format("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, str));

         Log.LogStatus(str);
      }

      private void OnClose(IO.IOStatus ioStatus, object state)
      {
         string str = String.Format("Server Close ({0})", ioStatus.ToString());

         Console.WriteLine(String.Format("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, str));

         Log.LogStatus(str);

         // Resetting both statuses makes the first failure after a close appear in the log, even
         // if it matches the status seen before.
         discoveryStatus = IO.IOStatus.None;
         connectStatus = IO.IOStatus.None;
      }

      /// <summary>
      /// Handle messages received from the server
      /// </summary>
      private void OnRecv(ServerMessage message, object state)
      {
         //
         // Handle Server messages here

         Type mesgType = message.GetType();

         String mesgName = mesgType.ToString();

         // Strips the nested-type prefix, so "Ns.Outer+StatusRequestMessage" becomes
         // "StatusRequestMessage". With no '+', LastIndexOf returns -1 and the whole name is kept.
         int i = mesgName.LastIndexOf("+");
         mesgName = mesgName.Substring((i > 0) ? i + 1 : 0);

         // Only status requests, verbose messages and CAN data messages are acted on; any other
         // message type falls through.
         if (message is StatusRequestMessage)
         {
            StatusResponseMessage response = new StatusResponseMessage();

            // The reply carries the major, minor and sub version of the running executable, and
            // ErrorCount is sent as zero.
            MessageVersion current = new MessageVersion(ExeVersion.Get());

            response.VersionMajor = current.Major;
            response.VersionMinor = current.Minor;
            response.VersionSub = current.Sub;
            response.ErrorCount = 0;

            connection.Send(response);
         }
         else if (message is VerboseMessage)
         {
            (message as VerboseMessage).SetLogLevel(Log);
         }
         else if (message is CANDataMessage)
         {
            // The cast follows the type check above. The packet goes to Core's device connection
            // for processing.
            CANDataMessage dataMsg = (CANDataMessage)message;

            DeviceConnection.ProcessRxServerReq(dataMsg.Packet);
         }
      }

      private void OnSend(byte[] sent, object state)
      {
         // MessageType can return null for bytes it does not recognise, and the name is then
         // "Unknown".
         Type mesgType = TCPPacket.MessageType(sent);

         String mesgName;

         if (mesgType == null)
         {
            mesgName = "Unknown";
         }
         else
         {
            mesgName = mesgType.ToString();

            int i = mesgName.LastIndexOf("+");
            mesgName = mesgName.Substring((i > 0) ? i + 1 : 0);
         }
      }

      private void OnError(Exception ex, object state)
      {
         string msg = "Server Error " + ex.Message;
         Console.WriteLine(String.Format("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, msg));

         // Identical consecutive errors reach the log once, but the console shows every one.
         if (!msg.Equals(lastError))
         {
            lastError = msg;
            Log.LogError(msg);
            Log.LogDebug(ex.ToString());
         }
      }
   }
}
