/*
 * Drives the OBDII device connection. It hooks callbacks into DeviceConnection, runs the
 * connection loop on the calling thread and a second background thread for server requests, and
 * forwards each OBDII packet to the server connection with a timestamp. Status and error callbacks
 * always write to the console but write to the log only when something changes. A successful
 * connect passes the device serial to the server connection, and a close clears it. Initialise
 * must run before Run, because Run starts the thread that Initialise creates.
 */
using System;
using System.Threading;
using MiriTor.DynoServer;
using MiriTor.OBD2;
using MiriTor.Serial;
using MiriTor.Utilities;
using IO = MiriTor.IO;

namespace DynoClientOBDII
{
   internal class DeviceManager
   {
      private readonly DeviceConnection connection;

      private Thread servReqThread;

      /// <summary>
      /// The last error text logged, used to skip logging the same error twice in a row.
      /// </summary>
      private string lastError = null;
      /// <summary>
      /// The last connect status seen. A run of identical failures is logged once. It is reset to
      /// None by Initialise and on close.
      /// </summary>
      private IO.IOStatus connectStatus = IO.IOStatus.None;

      private readonly Core client;

      /// <summary>
      /// Elapsed time reference
      /// </summary>
      private MicroTimer timeRef = new MicroTimer();

      public DeviceManager(Core client)
      {
         this.client = client;

         connection = new DeviceConnection();

         connection.log = client.Log;
      }

      public DDLogger Log { get { return client.Log; } }
      public ProducerConnection ServerConnection { get { return client.ServerConnection; } }
      public DeviceConnection Connection { get { return connection; } }

      public void Initialise()
      {
         connection.onConnect = this.OnConnect;
         connection.onError = this.OnError;
         connection.onClose = this.OnClose;
         connection.getConfig = this.GetPortConfig;

         // A new thread is created on each Initialise, because a Thread object cannot be started
         // twice and Core calls Initialise on every Start.
         servReqThread = new Thread(new ThreadStart(ServReqThreadFunc));
         servReqThread.IsBackground = true;
         connection.Initialise();
         connection.sendObd2Data = SendObd2Data; // callback once comms established
         lastError = null;
         connectStatus = IO.IOStatus.None;
      }

      public void Shutdown()
      {
      }

      public void Stop()
      {
         connection.Stop();
         connection.Shutdown();
      }

      public void Run(object callbackData)
      {
         // Starts the server-request thread, then runs the device connection loop on the calling
         // thread, which is Core's device thread.
         servReqThread.Start();

         connection.Run(callbackData);
      }

      private void ServReqThreadFunc()
      {
         RunServReqHandler(this);
      }

      ///<summary>
      /// Called by the client to attempt a device reset
      ///</summary>
      public void Reset()
      {
         connection.ResetDevice();
      }

      private void RunServReqHandler(object callbackData)
      {
         connection.HandleServerRequests(callbackData);
      }

      private SerialPort.Config GetPortConfig(object callbackData)
      {
         return SerialPort.Config.ReadFromFile(client.ConfigFileName);
      }

      private void SendObd2Data(Obd2_Packet txPacket)
      {
         // Stamps each packet with a 16-bit timestamp from timeRef before sending it to the
         // server.
         ushort now = timeRef.GetShortTS();

         txPacket.SetTimestamp(now);

         ServerConnection.Send(txPacket);
      }

      private void OnConnect(IO.IOStatus ioStatus, object state)
      {
         string str = String.Format("OBDII Connect ({0})", ioStatus.ToString());

         Console.WriteLine(String.Format("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, str));

         if (ioStatus == IO.IOStatus.Succeeded)
         {
            byte[] serial = connection.GetDeviceSerial();
            if (serial != null)
            {
               // Zeros are trimmed first. If any bytes remain, the serial is resized to 8 bytes: 5
               // bytes gain 3 zero bytes, and 10 bytes are cut to 8.
               Parser.TrimZero(ref serial);
               if (serial.Length > 0)
               {
                  // Send unique device serial number to server
                  Array.Resize<byte>(ref serial, 8);       // 8 Octets data only
                  ServerConnection.ProducerSerial = serial;
               }
            }

            lastError = null;
            Log.LogStatus(str);
         }
         else
         {
            // Non-success statuses are logged only when they differ from the previous one. For
            // example, repeated Failed callbacks log once until a different status arrives.
            if (ioStatus != connectStatus)
               Log.LogStatus(str);
         }

         connectStatus = ioStatus;
      }

      private void OnError(Exception ex, object state)
      {
         string msg = "OBDII Error " + ex.Message;
         Console.WriteLine(String.Format("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, msg));
         // The console sees every error, but the log records an error only when its message
         // differs from the last one logged.
         if (!msg.Equals(lastError))
         {
            lastError = msg;
            Log.LogError(msg);
            Log.LogDebug(ex.ToString());
         }
      }

      private void OnClose(IO.IOStatus ioStatus, object state)
      {
         string str = String.Format("OBDII Closed ({0})", ioStatus.ToString());

         Console.WriteLine(String.Format("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, str));

         Log.LogStatus(str);

         // Clears the serial so the server connection no longer carries the identity of a closed
         // device.
         ServerConnection.ProducerSerial = null;
         connectStatus = IO.IOStatus.None;
      }
   }
}
