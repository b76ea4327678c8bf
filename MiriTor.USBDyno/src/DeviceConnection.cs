using System;
using System.IO.Ports;
using System.Threading;

namespace MiriTor.USBDyno
{
	using Serial;
	using Connection;
    using IO;
    using Utilities;

    public class DeviceConnection : SerialConnection, IConnection
	{		
        #region DATA_MEMBERS
       
        public RxCallback onRecv;

        // The number of times to retry sending a Flush message
        public const int FlushRetryCount = 5;

        // The number of milliseconds to wait after sending a Flush message before sending a retry
        public const int FlushInterval = 1000;

        private bool dynoTypeReceived;
        private bool flushResponseReceived;
        private volatile bool hasRecvdMsg;
        private volatile uint lastMsgTime;
        private volatile ushort msgTimeOffset;

        private int timeOffsetCount;
        private double timeOffset;
        private int offsetErrorCount;

        // Damp factor for timestamp offset.
        private const double TS_DAMP_FACTOR = 1000.0;

        // How long to leave without comms before deciding they are lost (and trying a flush again).
        private const int COMMS_LIFETIME = 5000;   // ms

        // When offset updated after startup (with at least 250 damped values), if the timestamp
        // differs from the calculated value by more than this then it could be due to a usb
        // disconnect of say 2 seconds and we need to get the offset back in sync.
        private const int MAX_TS_ERROR = 500;  // ms

        // When offset is updated, if the timestamp differs from the calculated value by more
        // than this amount for more than MAX_OFFSET_ERRORS times then we need to get the offset
        // back in sync.
        private const int MAX_OFFSET_DELTA = 250;  // roughly 200ms expected.
        private const int MAX_OFFSET_ERRORS = 5;

        // Minimum number of damped values before we act on the MAX_TS_ERROR trigger.
        private const int OFFSET_STABILISE = 10;
        private int flushRetries = FlushRetryCount;
        private object offsetLock = new Object();
        private MicroTimer timeRef = new MicroTimer();
        #endregion
        #region PUBLIC_METHODS
        public string GetName()
        {
            return "USB Dyno Interface";
        }
        #endregion

        #region PRIVATE_METHODS
        public DeviceConnection()
            : base()
        {
            readIntervalTimeout = 0x02;
            readTotalTimeout = 0x0A;
        }

        /// <summary>
        /// Callback function used for timer events.
        /// This is to check for a dead comms condition and has nothing to do
        ///	with pings between test software and DynoLogger software.
        /// </summary>
        private void OnTimer(object state)
        {
            DeviceConnection ch = (DeviceConnection)state;

            // if we have rx'd some messages (e.g. not first call then) then check if we still have comms...
            if (ch.hasRecvdMsg)
            {
                // Both values are unsigned millisecond counts, so the subtraction wraps and the
                // int cast turns a small backwards step into a small negative number; Math.Abs
                // then treats it like a forward gap.
                int tsOffset = (int)(ch.timeRef.GetMS() - ch.lastMsgTime); // unsigned cast and subtraction
                if (Math.Abs(tsOffset) > COMMS_LIFETIME)
                {
                    // Here if no message received for COMMS_LIFETIME ms, try and re-initialise comms...
                    // ...causes a Flush operation to be performed.
                    ch.LogError("Rx data timeout");
                    // Clears hasRecvdMsg, so this check stays quiet until a new message arrives,
                    // and restarts the flush retries that the next timer tick will send.
                    ch.ResyncTime();
                }
            }

            // Try a number (default 5) of times to send a FIFO flush message to the Dyno, every 1sec until response
            if (!flushResponseReceived)
            {
                if (flushRetries > 0)
                {
                    SendFlush();
                    flushRetries--;
                    if (log != null)
                        log.LogInfo(string.Format("sendFlush: Tx Flush FIFO buffers Command"));
                }
                else if (flushRetries == 0)
                {
                    if (log != null)
                        log.LogInfo(string.Format("sendFlush: Flushing Of FIFO buffers Aborted, No Response"));
                    // Setting -1 lets neither branch match again, so the abort is logged once and
                    // no more flushes are sent until ResyncTime or DoRun resets the counter.
                    flushRetries = -1;  // stop infinite loop
                }
            }
            else if (!dynoTypeReceived)
            {
                // Sent on every one-second tick until a type response arrives, and only after the
                // flush was acknowledged.
                SendGetDynoType();
            }
        }

        #region SerialConnection Interface Implementation

        protected override MiriTor.IO.IOStatus DoRun(object callbackData)
        {
			// Only runnable when we are connected...
			if (connectionStatus != eConnectionStatus.Connected) 
				throw new System.InvalidOperationException("not connected");

			// Reset before the timer starts, because the timer's first tick (due time 0) reads
			// these flags straight away.
			flushResponseReceived = false;
            flushRetries = DeviceConnection.FlushRetryCount; 
            dynoTypeReceived = false;
            
            // create a timer and save it before we sent any msgs (we need saved copy as it needs to be disposed)
            Timer timer = new Timer(new TimerCallback(OnTimer), this, 0, DeviceConnection.FlushInterval);
            try
            {
                return RunMainLoop(callbackData);
            }
            finally
            {
                // Disposed in finally so the timer stops sending flushes once the main loop
                // returns or throws.
                timer.Dispose();
            }
         }

        public void Initialise()
        {
        }
        #endregion

        #region TIMESTAMP FUNCTIONS
        // The comms is broken. Re-sync and hope comms is reinstated.
        private void ResyncTime()
        {
            lock (offsetLock)
            {
                hasRecvdMsg = false;
                timeOffsetCount = 0;
                offsetErrorCount = 0;

                // Re-use receipt of the flush ack to trigger a resync.
                flushResponseReceived = false;
                // With flushResponseReceived false, ProcessRxMessage drops everything except the
                // flush reply, and the timer resends the flush up to FlushRetryCount times.
                flushRetries = DeviceConnection.FlushRetryCount;
            }

            SendFlush();
        }

        private void UpdateTimeOffset(ushort deviceTS)
        {
            lock (offsetLock)
            {
                // Non wrapped (signed) delta should never be -ve as we always send ts before dyno
                // receives it and that delay should be constant.
                ushort tsDelta = (ushort)(timeRef.GetShortTS() - deviceTS);
                // The cast to short takes the smallest signed difference across the 16-bit wrap,
                // e.g. 0x0002 - 0xFFFE gives +4, not -65532.
                int deltaDelta = (short)(tsDelta - msgTimeOffset);
                if (Math.Abs(deltaDelta) > MAX_OFFSET_DELTA)
                {
                    offsetErrorCount++;
                }
                else
                {
                    offsetErrorCount = 0;
                }

                // A step change only replaces the average after more than OFFSET_STABILISE samples
                // and MAX_OFFSET_ERRORS large deviations in a row; any sample within
                // MAX_OFFSET_DELTA resets that run.
                if ((timeOffsetCount > OFFSET_STABILISE) &&
                    (offsetErrorCount >= MAX_OFFSET_ERRORS))
                {
                    LogError(string.Format("Timestamp offset update from {0} to {1}", msgTimeOffset, tsDelta));
                    msgTimeOffset = tsDelta;
                    timeOffset = (short)msgTimeOffset;
                    // Count 1 gives the old value weight 1 on the next sample, so the new offset
                    // settles again quickly.
                    timeOffsetCount = 1;
                    offsetErrorCount = 0;
                }
                else
                {
                    double value = (short)tsDelta;
                    double damp;

                    // A running mean up to TS_DAMP_FACTOR samples, then an exponential average.
                    // The first sample (count 0) replaces timeOffset; later ones are weighted,
                    // e.g. count 3, offset 200, value 204 gives (600+204)/4 = 201.
                    if (timeOffsetCount < TS_DAMP_FACTOR)
                    {
                        damp = timeOffsetCount++;
                    }
                    else
                    {
                        damp = TS_DAMP_FACTOR;
                    }
                    timeOffset = ((timeOffset * damp) + value) / (damp + 1);

                    // Rounds the signed average, then stores its 16-bit two's-complement form,
                    // e.g. -3 becomes 0xFFFD, so adding it wraps the same way.
                    msgTimeOffset = (ushort)(int)Math.Round(timeOffset);
                }

                LogInfo(string.Format("Timestamp={0}, offset={1} ({2})", deviceTS, timeOffset, msgTimeOffset));
            }
        }
        #endregion

        // Process a received USB message, returning true if the message should be used
        private bool ProcessRxMessage(USBMessage message)
        {
            lastMsgTime = timeRef.GetMS();
            hasRecvdMsg = true;

            // Tweak time offset in timestamp if a ping.
            if (flushResponseReceived &&
                message.Cmd == DynoCAN_Packet.eCmd.LogMessage &&
                message.SourceId == eDeviceId.PIT_MASTER &&
                message.Param == (byte)DynoCAN_Packet.LogParam.StatusUpdate)
            {
                // Only StatusUpdate log messages from the Dyno feed the offset, and only after the
                // flush is acknowledged, so stale buffered data cannot skew it.
                UpdateTimeOffset(message.Timestamp);
            }

            // Make timestamp relative to our start time...
            message.Timestamp += msgTimeOffset;

            // Until the flush is acknowledged, every message, including ones buffered before the
            // flush, is consumed here and never passed to onRecv.
            if (!flushResponseReceived)
            {
                // See if respose to flush is here!!
                if (message.IsFlushResponse())
                {
                    flushResponseReceived = true;
                    // Zero stops the timer from sending more flushes even if flushResponseReceived
                    // is later cleared without a reset.
                    flushRetries = 0;
                    if (log != null)
                        log.LogInfo("ProcessRxMessage: Flushing Of FIFO buffers Complete, Response received");

                    // As well as flushing the buffers, we need to find out the dynotype because 
                    // the Dyno cannot process speed signals over USB
                    if (!dynoTypeReceived)
                        SendGetDynoType();
                }

                // We don't want to see the flush response, so don't send this message on
                return false;
            }

            // See if respose to get_dyno_type is here!!
            if (!dynoTypeReceived && message.IsDynoTypeResponse())
                this.dynoTypeReceived = true;

            return true;
        }

        protected override int ProcessRxData(
            byte[] data, 
            int start, 
            int length, 
            object callbackData)
        {
            bool done = true;
            int used = 0;
            int size = length;

            // Note: Sync and length preserved in the Packet...
            while (done && (size > 0))
            {                
                int offset = start + used;

                int nUsed;
                USBMessage msg;
                USBMessage.ParseStatus status = USBMessage.Parse(data, offset, size, out msg, out nUsed);
                switch (status)
                {
                    case USBMessage.ParseStatus.BadParam:
                        // Any of these statuses throws out of ProcessRxData, so bytes already
                        // counted in used are never returned to the caller.
                        throw new ApplicationException("Bad length parameter");
                    case USBMessage.ParseStatus.BadCheck:
                        throw new ApplicationException("Bad checksum");	
                    // Leaves the loop with used unchanged for this pass, so the caller keeps the
                    // partial packet for the next call. When no sync byte is found, nUsed is
                    // ignored and those bytes stay too.
                    case USBMessage.ParseStatus.MoreData:
                        done = false;
                        break;
                    // Parse marks one byte after the sync as used, so the next pass searches again
                    // from the following byte.
                    case USBMessage.ParseStatus.BadSync:
 					    used += nUsed;
                        done = true;
                        break;
                    case USBMessage.ParseStatus.Done:
 					    used += nUsed;

                        // Update our statistics
                        System.Threading.Interlocked.Increment(ref rxMessageCount);

                        // After a CRC failure Parse has advanced only one byte past the sync, so
                        // the loop rescans the rest of the packet for a real sync byte.
                        if (!msg.IsPktValid && log != null)
                        {
                            log.LogDebug("BAD PACKET");
                            // Dumps all the bytes still unprocessed from this packet's offset, not
                            // only this packet.
                            log.LogHexData("BAD PACKET", data, offset, size);
                        }

                        // Handle the received message
                        if (msg.IsPktValid && ProcessRxMessage(msg) && (onRecv != null))
                            onRecv(msg, callbackData);

                        done = true;
                        break;
                    case USBMessage.ParseStatus.InvalidSize:
					    throw new ApplicationException("Invalid size value");
					default:
						throw new ApplicationException("unknown rx status");
				}

				// Calc the data left to process	
				size = (length - used);		
			}

            // return the consumption count...
            return used;
         }

        protected override void ProcessTxData(
            byte[] data, 
            int start, 
            int length, 
            object callbackData)
        {
        }
        #endregion

        #region PUBLIC INTERFACE METHODS
        /* send packet */
        public bool Send(DynoCAN_Packet pkt)
        {
            // The wrapped array adds the framing that Parse strips on receive.
            return base.Send(pkt.ToWrappedArray());
        }

        /* 
        * This function sends a flush_fifo command without waiting for a confirmation.
        */
        private void SendFlush()
        {
            DynoCAN_Packet _pkt = new DynoCAN_Packet();

            _pkt.id = 0x01;
            _pkt.cmd = ((byte)DynoCAN_Packet.eCmd.DynoStatusRequest);
            _pkt.data[0] = (byte)DynoCAN_Packet.DynoStatusRequestParam.Flush;
            _pkt.data[1] = 0x00;
            // Must match the 0xA5 0x55 bytes that IsFlushResponse checks for in the reply.
            _pkt.data[2] = 0xA5;
            _pkt.data[3] = 0x55;
            _pkt.tsl = 0x00; // NOTE: These should be set at low timer level...
            _pkt.tsh = 0x00;

            Send(_pkt);
        }

        /* 
        * This function sends a Get_Dyno_Type command without waiting for a confirmation.
        */
        private void SendGetDynoType()
        {
            DynoCAN_Packet _pkt = new DynoCAN_Packet();

            _pkt.id = 0x02;
            _pkt.cmd = (byte)DynoCAN_Packet.eCmd.Configuration_Dyno;
            _pkt.data[0] = (byte)DynoCAN_Packet.Configuration_DynoParam.Type;
            // IsDynoTypeResponse requires this bit clear in the reply.
            _pkt.data[1] = 0x80;    // Request DynoType, NOT DynoName
            _pkt.data[2] = 0x00;
            _pkt.data[3] = 0x00;
            _pkt.tsl = 0x00; // NOTE: These should be set at low timer level...
            _pkt.tsh = 0x00;

            Send(_pkt);
        }

        #region IConnection Members
        eConnectionStatus IConnection.GetStatus()
        {
            return GetStatus();
        }

        eConnectionType IConnection.GetConnectionType()
        {
            return GetConnectionType();
        }

        int IConnection.GetRxByteCount(bool resetCounters)
        {
            return GetRxByteCount(resetCounters);
        }

        int IConnection.GetTxByteCount(bool resetCounters)
        {
            return GetTxByteCount(resetCounters);
        }

        int IConnection.GetRxMessageCount(bool resetCounters)
        {
            return GetRxMessageCount(resetCounters);
        }

        int IConnection.GetTxMessageCount(bool resetCounters)
        {
            return GetTxMessageCount(resetCounters);
        }

        int IConnection.GetRxErrorCount(bool resetCounters)
        {
            return GetRxErrorCount(resetCounters);
        }

        int IConnection.GetTxErrorCount(bool resetCounters)
        {
            return GetTxErrorCount(resetCounters);
        }
        #endregion
        #endregion

        public delegate void RxCallback(USBMessage message, object callbackData);
    }
}
