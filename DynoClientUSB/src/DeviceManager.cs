/*
 * Handles the USB dyno side of the client. It owns a DeviceConnection, reads its serial port
 * settings from the config file, and answers its connect, receive, error and close callbacks.
 * Every received packet is forwarded to the server connection held by Core, and a dyno type
 * response also sets the server's producer type. A successful connect tunes an FTDI port when one
 * is present and copies the device serial to the server connection, and close clears that serial.
 * Repeated connect failures and identical errors are logged once, while the console shows every
 * event.
 */
using System;
using MiriTor;
using MiriTor.Connection;
using MiriTor.DynoServer;
using MiriTor.IO;
using MiriTor.Serial;
using MiriTor.USBDyno;
using MiriTor.Utilities;

namespace DynoClientUSB
{
    class DeviceManager
    {
        readonly DeviceConnection connection;
        readonly Core client;

        string lastError;
        /// <summary>
        /// Holds the last connect result, which each new result is compared against so that an
        /// unchanged failure is not logged again.
        /// </summary>
        IOStatus connectStatus;

        public DeviceManager(Core client)
        {
            this.client = client;

            connection = new DeviceConnection();
            connection.log = client.Log;
        }

        public DDLogger Log { get { return client.Log; } }

        public ProducerConnection ServerConnection {  get { return client.ServerConnection; } }

        public DeviceConnection Connection { get { return connection; } }

        public void Initialise()
        {
            connection.getConfig = GetPortConfig;
            connection.onConnect = OnConnect;
            connection.onRecv = OnRecv;
            connection.onError = OnError;
            connection.onClose = OnClose;

            connection.Initialise();

            lastError = null;
            // None acts as "no status yet", so the first non-success connect result is always
            // logged.
            connectStatus = IOStatus.None;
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
            connection.Run(callbackData);
        }

        /// <summary>
        /// Reads the port settings from the config file again on every call.
        /// </summary>
        private SerialPort.Config GetPortConfig(object callbackData)
        {
            return SerialPort.Config.ReadFromFile(client.ConfigFileName);
        }

        private void OnRecv(USBMessage message, object callbackData)
        {
            var packet = message.Packet;

            if (message.IsDynoTypeResponse())
            {
                eProducerType typeID = eProducerType.ProducerTypeInvalid;

                // Maps the reported value to a producer type: 0 or 1 gives 2d, 2 or 3 gives 3d, 4
                // gives XT2, 5 or 7 gives XT6, and 6 gives XL6. Any other value leaves the type
                // Invalid.
                switch (packet.ValueUnsigned)
                {           
                    case 0:                       
                    case 1: typeID = eProducerType.ProducerType2d; break;                   
                    case 2:        
                    case 3: typeID = eProducerType.ProducerType3d; break;                    
                    case 4: typeID = eProducerType.ProducerTypeXT2; break;
                    case 5:
                    case 7: typeID = eProducerType.ProducerTypeXT6; break;          
                    case 6: typeID = eProducerType.ProducerTypeXL6; break;                    
                }
             
                ServerConnection.ProducerType = (ushort)typeID;

                string message2 = "USBDyno Producer Type=" + typeID.ToString();

                Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, message2);
                Log.LogInfo(message2);
            }
            
            // Runs for every packet, type responses included.
            ServerConnection.Send(packet);

         }

        private void OnConnect(IOStatus ioStatus, Object state)
        {
            string state2 = string.Format("USBDyno Connect ({0})", ioStatus.ToString());

            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, state2);

            if (ioStatus == IOStatus.Succeeded)
            {
                if(connection.NativePort is FTDI_SerialPort)
                {
                    FTDI_SerialPort ftdi = connection.NativePort as FTDI_SerialPort;

                    // Sets RTS/CTS flow control, purges both buffers, sets a pipe reset retry
                    // count of 100, a latency timer of 2 and 64-byte USB transfer sizes.
                    ftdi.SetFlowControl(FTDI_SerialPort.FT_FLOW_RTS_CTS, (byte)'\0', (byte)'\0');
                    ftdi.Purge(FTDI_SerialPort.FT_PURGE.PURGE_RX | FTDI_SerialPort.FT_PURGE.PURGE_TX);
                    ftdi.SetResetPipeRetryCount(100);
                    ftdi.SetLatencyTimer(2);
                    ftdi.SetUSBParameters(64, 64);
                }

                byte[] serial = connection.GetDeviceSerial();

                if(serial != null)
                {
                    // The serial is trimmed, used only if bytes remain, and cut to 8 bytes; for
                    // example, a 12-byte serial keeps its first 8. A null or empty serial leaves
                    // the server's value unchanged.
                    Parser.TrimZero(ref serial);

                    if(serial.Length > 0)
                    {
                        if (serial.Length > 8)
                            Array.Resize(ref serial, 8);

                        ServerConnection.ProducerSerial = serial;
                    }                    
                }

                // Clearing lastError lets the next error be logged even if it matches the previous
                // one.
                lastError = null;

                Log.LogStatus(state2);
            }
            else if (ioStatus != connectStatus)
            {
                // A failure is logged only when it differs from the previous result, so Failed
                // three times in a row is logged once.
                Log.LogStatus(state2);
            }

            connectStatus = ioStatus;
        }
       
        private void OnError(System.Exception ex, Object state)
        {
            string text = "USBDyno Error " + ex.Message;
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, text);

            // Logs an error only when its text differs from the last logged one, while the console
            // line is written every time.
            if (!text.Equals(lastError))
            {
                lastError = text;
                Log.LogError(text);
                Log.LogDebug( ex.ToString());
            }
        }

        private void OnClose(IOStatus ioStatus, Object state)
        {
            string state2 = string.Format("USBDyno Closed ({0})", ioStatus.ToString());

            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, state2);
            Log.LogStatus(state2);
       
            ServerConnection.ProducerSerial = null;
        }
    }
}
