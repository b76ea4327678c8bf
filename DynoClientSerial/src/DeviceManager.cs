/*
 * DeviceManager runs the serial DeviceConnection and turns what the dyno sends into traffic on the
 * server's ProducerConnection. Initialise attaches the callbacks, and Run blocks in the connection
 * loop on Core's device thread. Data messages and unpacked group data are forwarded packet by
 * packet. Serial-number and dyno-type messages set the producer's identity, and a close clears the
 * serial. Every event is written to the console, while lastError and connectStatus keep repeated
 * identical errors and unchanged failing connect results out of the log.
 */
using System;
using System.Text;

using MiriTor.IO;
using MiriTor.DynoServer;
using MiriTor.SerialDyno;
using MiriTor.Serial;
using MiriTor.Utilities;
using MiriTor.Connection;


namespace DynoClientSerial
{
    internal class DeviceManager
    {
        readonly DeviceConnection connection;
        readonly Core client;

        /// <summary>
        /// Text of the last error that was logged. A successful connect, any receive or any send
        /// clears it, so the same error is logged again after a recovery.
        /// </summary>
        string          lastError;
        /// <summary>
        /// Result of the previous connect attempt. It starts as None, so the first unsuccessful
        /// result always differs and is logged.
        /// </summary>
        IOStatus        connectStatus;


        public DeviceManager(Core client)
        {
            this.client= client;

            this.connection= new DeviceConnection();
            connection.log= client.Log;
        }


        public DDLogger              Log             { get { return client.Log; } }
        public ProducerConnection    ServerConnection{ get { return client.ServerConnection; } }


        public DeviceConnection Connection { get { return connection; } }


        public void Initialise()
        {
            // Port settings are read from the configuration file whenever the connection asks, not
            // cached here.
            connection.getConfig=  GetPortConfig;
            connection.onConnect=  OnConnect;
            connection.onRecv=     OnRecv;
            connection.onSend=     OnSend;
            connection.onError=    OnError;
            connection.onClose=    OnClose;

            lastError= null;
            connectStatus= IOStatus.None;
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
            connection.Run(callbackData);
        }


        SerialPort.Config GetPortConfig(object callbackData)
        {
            return SerialPort.Config.ReadFromFile(client.ConfigFileName);
        }

        void OnConnect(IOStatus  ioStatus, object state)
        {
            string txt= string.Format("Dyno Connect ({0})", ioStatus.ToString());
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, txt);
            // Success is always logged. A failure is logged only when it differs from the previous
            // result, so three identical failures in a row produce one log entry.
            if (ioStatus == IOStatus.Succeeded)
            {
                lastError= null;
                Log.LogStatus(txt);
            }
            else
            {
                if (ioStatus != connectStatus) Log.LogStatus(txt);
            }
            connectStatus= ioStatus;
        }

        void OnRecv(DeviceMessage message, object state)
        {
            lastError= null;

            Log.LogDebug(message.GetType().ToString());

            // Messages of any other type are only debug-logged and otherwise dropped.
            if (message is DataMessage)
            {
                DataMessage dataMessage= (DataMessage)message;
                ServerConnection.Send(dataMessage.packet);
            }
            else if (message is GroupDataMessage)
            {
                GroupDataMessage gMessage= (GroupDataMessage)message;
                DynoCAN_Packet[] packets= connection.UnpackGroupData(gMessage);
                // A null result from unpacking forwards nothing.
                if (packets != null)
                {
                    foreach  (DynoCAN_Packet packet in packets)
                    {
                        ServerConnection.Send(packet);
                    }
                }
            }
            else if (message is SerialNumberMessage)
            {
                // The raw bytes are stored on the producer connection, and only the console and
                // log text decodes them as ASCII.
                byte[] serialId= ((SerialNumberMessage)message).serialId;
                ServerConnection.ProducerSerial= serialId;
                string txt= "SerialDyno SerialId=" + Encoding.ASCII.GetString(serialId);
                Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, txt);
                Log.LogInfo(txt);
            }
            else if (message is DynoTypeMessage)
            {
                DynoTypeMessage dtMessage= (DynoTypeMessage)message;
                ushort dynoType= dtMessage.dynoType;
                // The type reported to the server is replaced with the value the device sends.
                ServerConnection.ProducerType= dynoType;
                string txt= "SerialDyno Producer Type=" + dynoType.ToString();
                Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, txt);
                Log.LogInfo(txt);
            }
        }

        /// <summary>
        /// A completed send counts as recovery, so the next error is logged even if its text
        /// repeats.
        /// </summary>
        void OnSend(byte[] sent, int start, int length, object state)
        {
            lastError= null;
        }

        void OnError(Exception ex, object state)
        {
            string txt= "Dyno Error " + ex.Message;
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, txt);
            // Identical consecutive error texts log once. The console still shows every
            // occurrence.
            if (!txt.Equals(lastError))
            {
                lastError= txt;

                Log.LogError(txt);
                Log.LogDebug(ex.ToString());
            }
        }

        void OnClose(IOStatus  ioStatus, object state)
        {
            string txt= string.Format("Dyno Closed ({0})", ioStatus.ToString());
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, txt);
            Log.LogStatus(txt);

            // Clearing the serial leaves no stale device identity on the server connection until a
            // new SerialNumberMessage arrives.
            ServerConnection.ProducerSerial= null;
        }
    }
}
