/*
 * Reads a weather station's serial stream, turns each complete text line into a DeviceMessage, and
 * keeps the latest temperature, pressure and humidity along with the time they arrived. The serial
 * base class calls ProcessRxData with buffered bytes and ProcessTxData with sent bytes, and the
 * parse loop decides how many received bytes are used up. Each parsed message is also handed to
 * the optional onRecv callback. The IConnection members are explicit and only forward to the base
 * class.
 */
using System;
using System.Threading;
using MiriTor.Serial;
using MiriTor.Connection;
using MiriTor.Utilities;

namespace MiriTor.WeatherStation
{
    public class DeviceConnection : SerialConnection, IConnection
    {
        /// <summary>
        /// Receives each parsed message together with the callbackData object that was passed to
        /// ProcessRxData.
        /// </summary>
        public delegate void RxCallback(DeviceMessage message, Object callbackData);
        /// <summary>
        /// Receives the sent slice of the buffer, given as start and length, together with the
        /// caller's callbackData.
        /// </summary>
        public delegate void TxCallback(byte[] sent, int start, int length, Object callbackData);



        // set this to get notiifcation when a message is sent
        public TxCallback onSend;

        // set thie to get notification when a message is received
        public RxCallback onRecv;

        /// <summary>
        /// Volatile, like pressure and humidity, so a thread reading the properties sees the value
        /// written by the receive path without taking a lock.
        /// </summary>
        private volatile float temperature = 0;

        private volatile float pressure = 0;

        private volatile float humidity = 0;

        /// <summary>
        /// Stays DateTime.MinValue until the first complete message, so callers can tell a station
        /// that never reported from one whose reading is stale.
        /// </summary>
        private DateTime lastRxMessageTime = DateTime.MinValue;

        public String GetName() 
        {
            return "Weather Station Interface";
        }

        public DeviceConnection()
        {
            // the device pumps out updates ~2x/sec, and it is ~30 chars

            // increaase the interval time a bit
            readIntervalTimeout = 5; // in milliseconds

            // increase the total timeout time also
            readTotalTimeout = 500; // in milliseconds
        }

        public float Temperature
        {
            get 
            {
                return temperature;
            }
         }

        public float Pressure
        {
            get 
            {
                return pressure;
            }
        }

        public float Humidity
        {
            get 
            {
                return humidity;
            }
        }

        public DateTime LastMessageTime
        {
            get
            {
                return lastRxMessageTime;
            }
        }

        private void ProcessRxMessage(DeviceMessage message)
        {
            temperature = message.temperature;
            pressure = message.pressure;
            humidity = message.humidity;
            // Local clock time taken when the message is processed, not a time sent by the device.
            lastRxMessageTime = DateTime.Now;
        }

        /// <summary>
        /// Parses one line per pass, starting at start, and returns how many bytes were used:
        /// complete messages plus skipped sync bytes. Example: 100 bytes with no line end exceed
        /// the 80-char limit and give BadSync, so one byte is skipped and parsing retries on 99,
        /// then 98 bytes. Once 80 or fewer remain, MoreData ends the loop with 20 consumed.
        /// </summary>
        protected override int ProcessRxData(byte[] data, int start, int length, Object callbackData)
        {
            bool bMore = false;

            int consumed = 0;
            int len = length;

            do
            {
                // update position
                int offset = start + consumed;
                len = length - consumed;

                int nUsed;
                DeviceMessage msg;
                DeviceMessage.ParseStatus status = DeviceMessage.Parse(data, offset, len, out msg, out nUsed);

                switch (status)
                {

                    default:
                        // Should never get this
                        throw new ApplicationException("unknown rx status");

                    // A line shorter than the minimum length throws here, so the exception leaves
                    // this method and no consumed count is returned for this call.
                    case DeviceMessage.ParseStatus.InvalidSize:
                        throw new ApplicationException("Invalid message size");

                    // Leaves consumed unchanged, so the returned position is where the partial
                    // line begins.
                    case DeviceMessage.ParseStatus.MoreData:
                        // Partial message - need more data before parsing
                        bMore = false;

                       break;

                    case DeviceMessage.ParseStatus.BadSync:
                        // advance past the char
                        consumed++;

                        // continue trying to find a complete message
                        bMore = true;

                        break;

                    case DeviceMessage.ParseStatus.Done:
                        // complete message

                        // consume it
                        consumed += nUsed;

                        // count it
                        System.Threading.Interlocked.Increment(ref rxMessageCount);

                        // The cache is updated before the callback runs, so a handler that reads
                        // Temperature, Pressure or Humidity on this thread sees this message's
                        // values.
                        ProcessRxMessage(msg);

                        // notify callback
                        if (onRecv != null)
                        {
                            onRecv(msg, callbackData);
                        }

                        // continue trying to parse
                        bMore = true;

                        break;

                }

            }
            while (bMore && len > 0);

            return consumed;
        }

        /// <summary>
        /// Forwards sent data to onSend when it is set; when it is null nothing happens.
        /// </summary>
        protected override void ProcessTxData(byte[] data, int start, int length, Object callbackData)
        {
            if (onSend != null)
            {
                onSend(data, start, length, callbackData);
            }
        }




        #region IConnection Members

        /// <summary>
        /// Explicit IConnection members, each returning the base class's result unchanged.
        /// </summary>
        eConnectionStatus IConnection.GetStatus()
        {
            return base.GetStatus();
        }

        eConnectionType IConnection.GetConnectionType()
        {
            return base.GetConnectionType();
        }

        int IConnection.GetRxByteCount(bool bReset)
        {
            return base.GetRxByteCount(bReset);
        }

        int IConnection.GetTxByteCount(bool bReset)
        {
            return base.GetTxByteCount(bReset);
        }

        int IConnection.GetRxMessageCount(bool bReset)
        {
            return base.GetRxMessageCount(bReset);
        }

        int IConnection.GetTxMessageCount(bool bReset)
        {
            return base.GetTxMessageCount(bReset);
        }

        int IConnection.GetRxErrorCount(bool bReset)
        {
            return base.GetRxErrorCount(bReset);
        }

        int IConnection.GetTxErrorCount(bool bReset)
        {
            return base.GetTxErrorCount(bReset);
        }

        #endregion
    }
}
