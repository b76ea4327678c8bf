/*
 * Reads the weather station over a serial connection and forwards its readings to the server
 * connection. Initialise wires the device callbacks and starts a 50 ms timer. Each tick sends a
 * status packet through Core's server connection, followed by temperature, pressure and humidity
 * packets while the readings are fresh. The connection callbacks report to console and log, and
 * the device serial read on connect becomes the producer serial until the device closes.
 */
using System;
using System.Threading;
using MiriTor.Connection;
using MiriTor.DynoServer;
using MiriTor.IO;
using MiriTor.Serial;
using MiriTor.WeatherStation;
using MiriTor.Utilities;

namespace DynoClientWSTN
{
    internal class DeviceManager
    {
        private const UInt32 TIMER_INTERVAL = 50;
        private readonly DeviceConnection connection;
        private readonly Core client;
        private string lastError;
        private MiriTor.IO.IOStatus connectStatus;
        private Timer weatherTimer;
        private WeatherTemperature_Packet temperaturePacket = new WeatherTemperature_Packet();
        private WeatherPressure_Packet pressurePacket = new WeatherPressure_Packet();
        private WeatherHumidity_Packet humidityPacket = new WeatherHumidity_Packet();
        private WeatherStatus_Packet statusPacket = new WeatherStatus_Packet();
        private MicroTimer timeRef = new MicroTimer();
        /// <summary>
        /// Readings count as valid only while the last device message is under 30 seconds old.
        /// </summary>
        private TimeSpan weatherValidTime = new TimeSpan(0, 0, 30);

        public DDLogger Log { get { return client.Log; } }
        public ProducerConnection ServerConnection { get { return client.ServerConnection; } }
        public DeviceConnection Connection { get { return this.connection; } }

        public DeviceManager(Core client)
        {
            this.client = client;
            this.connection = new DeviceConnection();
            this.connection.log = client.Log;
        }

        public void Initialise()
        {
            this.connection.getConfig = this.GetPortConfig;
            this.connection.onConnect = this.OnConnect;
            this.connection.onRecv = this.OnRecv;
            this.connection.onSend = this.OnSend;
            this.connection.onError = this.OnError;
            this.connection.onClose = this.OnClose;
            // The timer fires at once and then every 50 ms, whether or not the device has
            // connected, so the server gets an invalid status until readings arrive; Shutdown
            // disposes it and each Initialise creates a new one.
            this.weatherTimer = new Timer(OnWeatherTimer, this, 0, TIMER_INTERVAL);
            this.lastError = null;
            this.connectStatus = IOStatus.None;
        }


        public void Shutdown()
        {
            weatherTimer.Dispose();
            weatherTimer = null;
        }

        public void Stop()
        {
            this.connection.Stop();
        }
        
        public void Run(object callbackData)
        {
            this.connection.Run(callbackData);
        }


        #region Private Members


        private SerialPort.Config GetPortConfig(object callbackData)
        {
            // The serial port settings are read again from the service's config file on every
            // call.
            return SerialPort.Config.ReadFromFile(client.ConfigFileName);
        }

        private void SendWeatherPackets(bool bValid)
        {
            // The status packet goes out on every tick; the three readings follow only when valid,
            // all stamped with the same 16-bit timestamp.
            statusPacket.SetStatus(bValid);
            this.ServerConnection.Send(statusPacket);

            if (bValid)
            {
                UInt16 ts = timeRef.GetShortTS();
                temperaturePacket.SetValue(connection.Temperature);
                temperaturePacket.SetTimestamp(ts);
                pressurePacket.SetValue(connection.Pressure);
                pressurePacket.SetTimestamp(ts);
                humidityPacket.SetValue(connection.Humidity);
                humidityPacket.SetTimestamp(ts);
                this.ServerConnection.Send(temperaturePacket);
                this.ServerConnection.Send(pressurePacket);
                this.ServerConnection.Send(humidityPacket);
            }
        }

        private void OnWeatherTimer(object state)
        {
            bool bValid = false;

            TimeSpan elapsed = DateTime.Now.Subtract(this.connection.LastMessageTime);
            // A tick is valid only when there is a recent message and the connection is not
            // Closed, so values still held after a close are not sent.
            if (elapsed < weatherValidTime && connection.GetStatus() != eConnectionStatus.Closed)
            {
                bValid = true;
            }
            SendWeatherPackets(bValid);
        }

        private void OnConnect(IOStatus ioStatus, object state)
        {
            string msg = string.Format("WSTN Connect ({0})", ioStatus.ToString());
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, msg);
            if (ioStatus == IOStatus.Succeeded)
            {
                // On success the device serial, after Parser.TrimZero, becomes the producer serial
                // if any bytes remain; Array.Resize pads a shorter serial with zero bytes or cuts
                // a longer one to exactly 8.
                var serialBytes = connection.GetDeviceSerial();
                if (serialBytes != null)
                {
                    Parser.TrimZero(ref serialBytes);
                    if (serialBytes.Length > 0)
                    {
                        Array.Resize(ref serialBytes, 8);

                        this.ServerConnection.ProducerSerial = serialBytes;
                    }
                }
                // A success clears the remembered error so the next error is logged again.
                this.lastError = null;
                Log.LogStatus(msg);
            }
            else if (ioStatus != this.connectStatus)
            {
                // A failure is logged only when its status differs from the previous attempt, so
                // repeated retries with the same result do not fill the log; the console still
                // shows every one.
                Log.LogStatus(msg);
            }
            this.connectStatus = ioStatus;
        }

        private void OnRecv(DeviceMessage message, object state)
        {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} WSTN Temp={1} Press={2} Humid={3}", 
                DateTime.Now, message.temperature, message.pressure, message.humidity);
            this.lastError = null;
        }

        private void OnSend(byte[] sent, int start, int length, object state)
        {
        }

        private void OnError(Exception ex, object state)
        {
            string msg = "WSTN Error " + ex.Message;
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, msg);
            // An error with the same text as the last one is shown on the console but not logged
            // again until a connect or a received message clears lastError.
            if (!msg.Equals(this.lastError))
            {
                this.lastError = msg;
                Log.LogError(msg);
                Log.LogDebug(ex.ToString());
            }
        }

        private void OnClose(IOStatus ioStatus, object state)
        {
            string msg = string.Format("WSTN Closed ({0})", ioStatus.ToString());
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, msg);
            Log.LogStatus(msg);
            // The producer serial set on connect is cleared when the device closes.
            this.ServerConnection.ProducerSerial = null;
        }

        #endregion
    }
}
