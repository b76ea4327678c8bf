/*
 * Links the ECU device connection to the dyno server. Each channel value the device connection
 * passes to SendEcuData gets a short timestamp and goes to the server's producer connection as an
 * ECU packet. Connect, error and close events are written to the console and logged, without
 * repeats: a failed connect status is logged only when it changes, and an error only when it
 * differs from the last one. Initialise must run before Run so the connection's delegates are in
 * place, and the port config is read from the config file each time it is requested.
 */
using System;
using System.Net.NetworkInformation;
using MiriTor.Utilities;
using MiriTor.ECU;
using MiriTor.CAN;
using MiriTor.IO;
using MiriTor.Connection;
using MiriTor.DynoServer;

namespace DynoClientECU
{
    /// <summary>
	/// Class to manage the Device connection
	/// </summary>
	class DeviceManager
    {
        //#############################################################################################
        readonly DeviceConnection connection;
        /// <summary>
        /// Gives access to the logger, the config file name and the server connection.
        /// </summary>
        readonly Core client;

        /// <summary>
        /// Source of the 16-bit timestamps stamped on outgoing packets.
        /// </summary>
        MicroTimer timeRef = new MicroTimer();
        /// <summary>
        /// One packet object is refilled and sent for every value rather than allocated per value.
        /// </summary>
        ECU_Packet ecuPacket = new ECU_Packet();
        /// <summary>
        /// Holds the last error text logged, used to suppress consecutive duplicates.
        /// </summary>
        string lastError; // used for error messages
        /// <summary>
        /// Holds the last connect status seen, so a repeated failure status is not logged again.
        /// </summary>
        IOStatus connectStatus; // used for status message

        //#############################################################################################
        public DeviceManager(Core client)
        {
            this.client = client;
            connection = new DeviceConnection();
            // The logger is handed over at construction, before Initialise, so the connection has
            // it from the start.
            connection.log = client.Log; // PASS IT THROUGH DIRECTLY
        }
        //#############################################################################################
        public DDLogger Log { get => client.Log; }
        public ProducerConnection ServerConnection { get => client.ServerConnection; }
        public DeviceConnection Connection { get => connection; }
        //#############################################################################################
        public void Initialise()
        {
            // Assign the delegates
            connection.onConnect = OnConnect;
            connection.onError = OnError;
            connection.onClose = OnClose;
            connection.getConfig = GetPortConfig;
            connection.sendEcuData = SendEcuData;
            // Initialise local states
            lastError = null;
            // Resetting on each Initialise means that after a restart the first error and first
            // failed status are logged again.
            connectStatus = IOStatus.Closed;
        }
        //#############################################################################################
        public void Shutdown()
        {
        }
        //#############################################################################################
        public void Stop()
        {
            connection.Stop();
        }
        //#############################################################################################
        public void Run(object callbackData)
        {
            connection.Run(callbackData);
        }
        //#############################################################################################
        CANCore.Config GetPortConfig(object callbackData)
        {
            // Reads the file afresh on every call; nothing is cached here.
            return CANCore.Config.ReadFromFile(client.ConfigFileName);
        }

        void SendEcuData(int channel, UInt16 value)
        {
            // The timestamp is taken when the value arrives, before the packet is filled.
            UInt16 tstamp = timeRef.GetShortTS();

            ecuPacket.SetEcuChannel(channel);
            ecuPacket.SetDataValue(value);
            ecuPacket.SetTimestamp(tstamp);
            // Sent on the server's producer connection, reached through Core.
            ServerConnection.Send(ecuPacket);
        }
        //-------------------------------------------------------------
        void OnConnect(IOStatus ioStatus, object state)
        {
            string msg = string.Format("ECU Connect ({0})", ioStatus.ToString());

            // Update console
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, msg);
            // Log connect event on change of status
            if (ioStatus == IOStatus.Succeeded)
            {
                // A successful connect clears the remembered error, so the same error after a
                // reconnect is logged again.
                lastError = null;
                Log.LogStatus(msg);
            }
            else if (ioStatus != connectStatus)
            {
                // Non-success statuses are logged only on change: X, X, Y logs X once, then Y.
                Log.LogStatus(msg);
            }

            // Remembered for every outcome, including success.
            connectStatus = ioStatus;
        }
        //-------------------------------------------------------------
        void OnError(Exception ex, object state)
        {
            string msg = "ECU Error " + ex.Message;

            // Update console
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, msg);
            // Log error
            if (msg.Equals(lastError) == false)
            {
                // Only the message text is compared, so two exceptions with the same Message count
                // as duplicates.
                lastError = msg;
                Log.LogError(msg);
                // The full exception, including its stack trace, goes to the debug level.
                Log.LogDebug(ex.ToString());
            }
        }
        //-------------------------------------------------------------
        void OnClose(IOStatus ioStatus, object state)
        {
            string msg = string.Format("ECU Closed ({0})", ioStatus.ToString());

            // Update console
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, msg);
            // Log close status
            Log.LogStatus(msg);
            // Since the device client connection can be reopened (e.g. a relaunch of DYNO)
            // without this client/service being restarted the producer serial number
            // needs to be cleared as this could be for a different dyno
            ServerConnection.ProducerSerial = null;
        }
    }
}
