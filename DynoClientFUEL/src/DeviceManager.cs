/*
 * Connects a serial fuel-flow device through a DeviceConnection and relays its fuel packets to the
 * server connection held by Core. Initialise wires the config, connect, receive, send, error and
 * close callbacks onto the connection and resets the logging state, so it belongs before Run. The
 * connect and error handlers share lastError and connectStatus to keep retries from flooding the
 * log. A failing connect status is logged only when it changes, and the same error text is logged
 * once until a successful connect or a received message clears it. A successful connect publishes
 * the device serial to the server connection, and a close withdraws it.
 */
using System;
using DynoClientFUEL;
using MiriTor.Utilities;
using MiriTor.IO;
using MiriTor.DynoServer;
using MiriTor.FuelFlow;
using MiriTor.Serial;

namespace DynoClientFUEL
{
    /// <summary>
    /// Runs the serial device connection and forwards its fuel data packets to the server
    /// connection.
    /// </summary>
    class DeviceManager
    {
        private readonly DeviceConnection connection;
        private readonly Core client;
        /// <summary>
        /// Last error text written to the log. A successful connect or any received message clears
        /// it, so a later repeat of that error is logged again.
        /// </summary>
        private string lastError;
        /// <summary>
        /// Last connect status seen. A failing status is logged only when it differs from this one.
        /// </summary>
        private IOStatus connectStatus;

        public DeviceManager(Core client)
        {
            this.client = client;
            connection = new DeviceConnection();
            connection.log = client.Log;
        }

        public DDLogger Log
        {
            get { return client.Log; }
        }
        public ProducerConnection ServerConnection
        {
            get { return client.ServerConnection; }
        }

        public DeviceConnection Connection
        {
            get { return connection; }
        }

        /// <summary>
        /// The callbacks are assigned only here, so Initialise belongs before Run.
        /// </summary>
        public void Initialise()
        {
            connection.getConfig = GetPortConfig;
            connection.onConnect = OnConnect;
            connection.onRecv = OnRecv;
            connection.onSend = OnSend;
            connection.onError = OnError;
            connection.onClose = OnClose;

            // Fuel data from the device goes straight to the server connection.
            connection.sendFuelData = SendFuelFlowPacket;

            lastError = null;
            connectStatus = IOStatus.None;
        }
        public void Shutdown()
        {
        }
        public void Stop()
        {
            connection.Stop();
        }
        public void Run( object callbackData )
        {
            connection.Run( callbackData );
        }

        private SerialPort.Config GetPortConfig(object callbackData)
        {
            // The serial port settings are reread from the configuration file each time the
            // connection asks.
            return SerialPort.Config.ReadFromFile(client.ConfigFileName);
        }

        private void SendFuelFlowPacket( FuelData_Packet txPacket )
        {
            ServerConnection.Send( txPacket );
        }
        private void OnConnect(IOStatus ioStatus, object state)
        {
            var ss = String.Format("FUEL FLOW Connect ({0})", ioStatus.ToString());
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, ss);
            if (ioStatus == IOStatus.Succeeded)
            {
                // A serial read back as null or empty after trimming is left as is; a non-empty
                // one is padded or cut to exactly 8 bytes.
                var snum = connection.GetDeviceSerial();
                if (snum != null)
                {
                    Parser.TrimZero(ref snum);
                    if (snum.Length != 0)
                    {
                        Array.Resize<byte>(ref snum, 8);
                        ServerConnection.ProducerSerial = snum;
                    }
                }

                lastError = null;
                Log.LogStatus(ss);
            }
            else if (ioStatus != connectStatus)
            {
                Log.LogStatus(ss);
            }
            // Stored after the comparison, so two Failed results in a row log once. OnClose does
            // not reset this, so a failure matching the status from before a close is not logged
            // again.
            connectStatus = ioStatus;
        }
        private void OnRecv(DeviceMessage message, object state)
        {
            // Any received message counts as recovery, so the next error is logged even if its
            // text matches the last one.
            lastError = null;
        }
        private void OnSend(byte[] sent, int start, int length, object state)
        {
            // Sends are reported on the console only, never in the log.
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} FUEL FLOW Sent {1} bytes", DateTime.Now, length);
        }
        private void OnError(Exception ex, object state)
        {
            var ss = "FUEL FLOW Error " + ex.Message;
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, ss);
            // Equals returns false while lastError is null, so the first error is always logged.
            if (ss.Equals(lastError) == false)
            {
                lastError = ss;
                Log.LogError(ss);
                Log.LogDebug(ex.ToString());
            }
        }
        private void OnClose(IOStatus ioStatus, object state)
        {
            var ss = String.Format("FUEL FLOW Closed ({0})", ioStatus.ToString());
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, ss);
            Log.LogStatus(ss);
            // Clears the producer serial on the server side when the device closes.
            ServerConnection.ProducerSerial = null;
		}
	}
}
