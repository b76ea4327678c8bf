/*
 * Run is the only blocking method and owns the adapter, the read loop and the reconnect cycle.
 * Stop, ProcessServerMsg and the counter getters can run while Run is reading. They touch only the
 * stop event, the volatile configType and ecu fields, and counters updated with Interlocked.
 * ProcessServerMsg replaces ecu as a whole rather than editing it, so the reader picks up the new
 * decoder on its next packet.
 */
using System;
using System.Threading;
using MiriTor.CAN;
using MiriTor.Connection;
using MiriTor.IO;
using MiriTor.Utilities;

namespace MiriTor.ECU
{
    /// <summary>
    /// Reads an ECU's CAN broadcast through a CAN adapter and reports each channel through
    /// sendEcuData. Haltech V1 and Motec set 1 frames are assembled once the type is found, Motec
    /// set 3 frames from their start packet, and the streaming types (Haltech V2, Motec V8SC, IO
    /// expander, thermocouples) one packet at a time. Run opens the adapter, reads until Stop or
    /// a failure, then opens it again after retryTimeout.
    /// </summary>
    public class DeviceConnection : IConnection
    {
        /// <summary>
        /// getConfig is called on every connection attempt, so a changed configuration takes effect
        /// at the next reconnect.
        /// </summary>
        public delegate CANCore.Config ConfigCallback(object callbackData);
        public delegate void EventCallback(IOStatus ioStatus, object callbackData);
        public delegate void ErrorCallback(Exception ex, object callbackData);
        public delegate void EcuDataCallback(int channel, UInt16 value);

        public ConfigCallback getConfig;
        public EventCallback onConnect;
        public EventCallback onClose;
        public ErrorCallback onError;
        public EcuDataCallback sendEcuData;
        public DDLogger log;
        public int retryTimeout = 5000;     // ms before the adapter is opened again

        private const int RX_TIMEOUT = 1000;
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
        /// <summary>
        /// GetStatus reads this from other threads, and configType and ecu are replaced by
        /// ProcessServerMsg while ReadLoop uses them, so these fields are volatile.
        /// </summary>
        private volatile eConnectionStatus status = eConnectionStatus.Closed;
        private volatile int configType = EcuMessage.ECU_UNKNOWN;
        private volatile EcuMessage ecu = new EcuMessage();
        private CANCore can;
        private int rxByteCount;
        private int txByteCount;
        private int rxMessageCount;
        private int txMessageCount;
        private int rxErrorCount;

        public string GetName() { return "ECU Interface"; }
        public eConnectionStatus GetStatus() { return status; }
        public eConnectionType GetConnectionType() { return eConnectionType.CAN; }
        public int GetRxByteCount(bool clear) { return Count(ref rxByteCount, clear); }
        public int GetTxByteCount(bool clear) { return Count(ref txByteCount, clear); }
        public int GetRxMessageCount(bool clear) { return Count(ref rxMessageCount, clear); }
        public int GetTxMessageCount(bool clear) { return Count(ref txMessageCount, clear); }
        public int GetRxErrorCount(bool clear) { return Count(ref rxErrorCount, clear); }
        public int GetTxErrorCount(bool clear) { return 0; }

        /// <summary>
        /// With clear set, the old value is returned and zeroed in one atomic step, so an increment
        /// from the read loop cannot be lost in between; for example, a count of 42 returns 42 and
        /// leaves 0.
        /// </summary>
        private static int Count(ref int counter, bool clear)
        {
            return clear ? Interlocked.Exchange(ref counter, 0) : counter;
        }

        /// <summary>
        /// Blocks until Stop.
        /// </summary>
        public IOStatus Run(object callbackData)
        {
            // Clearing the event keeps a Stop from an earlier Run from ending this one at once.
            stopEvent.Reset();
            while (true)
            {
                IOStatus result = IOStatus.None;
                try
                {
                    can = new CANCore(getConfig(callbackData));
                    can.Open(stopEvent);
                    // Each new connection gets a fresh decoder, so a partly assembled frame from
                    // the last connection is not mixed with new data.
                    ecu = new EcuMessage();
                    ecu.log = log;
                    status = eConnectionStatus.Running;
                    if (log != null) log.LogInfo("CAN adapter open");
                    if (onConnect != null) onConnect(IOStatus.Succeeded, callbackData);
                    result = ReadLoop();
                }
                catch (Exception ex)
                {
                    result = IOStatus.Error;
                    // onConnect reports a failure only if the error came before status reached
                    // Running, such as a config or open error; a later failure is reported through
                    // onClose instead.
                    if (status == eConnectionStatus.Closed && onConnect != null)
                    {
                        try { onConnect(IOStatus.Failed, callbackData); } catch { }
                    }
                    if (log != null) log.LogError(ex.Message);
                    if (onError != null)
                    {
                        try { onError(ex, callbackData); } catch { }
                    }
                }
                if (can != null) can.Close();
                // onClose fires only after a connection reached Running, so each successful
                // onConnect is paired with one onClose.
                if (status != eConnectionStatus.Closed)
                {
                    status = eConnectionStatus.Closed;
                    if (onClose != null) onClose(result, callbackData);
                }
                // This retry delay also waits for Stop. If ReadLoop returned because of Stop, the
                // event is already set and Run returns Stopped at once. Otherwise the adapter is
                // opened again after retryTimeout ms, 5000 by default.
                if (stopEvent.WaitOne(retryTimeout, false))
                    return IOStatus.Stopped;
            }
        }

        public void Stop()
        {
            stopEvent.Set();
        }

        /// <summary>
        /// A server request SET_CONFIG with param ECU_SET_CONFIG_PARAM sets the ECU type (value in
        /// data[2-3]) and starts type detection again.
        /// </summary>
        public void ProcessServerMsg(DynoCAN_Packet pkt)
        {
            // All three fields must match; any other server message is ignored.
            if (pkt.DestId == eDeviceId.ECU_INTERFACE && pkt.Cmd == DynoCAN_Packet.eCmd.SET_CONFIG
                && pkt.Param == EcuMessage.ECU_SET_CONFIG_PARAM)
            {
                configType = pkt.ValueUnsigned;
                // The new decoder is fully set up before it is assigned, so the read loop never
                // sees one without its logger.
                EcuMessage fresh = new EcuMessage();
                fresh.log = log;
                ecu = fresh;
                if (log != null) log.LogInfo("ECU type set to " + configType);
            }
        }

        private IOStatus ReadLoop()
        {
            while (true)
            {
                CAN_Packet pkt;
                // A read timeout just goes round again. The loop ends only on stop, or when Read
                // throws, in which case Run's catch reconnects.
                IOStatus rx = can.Read(out pkt, stopEvent, RX_TIMEOUT);
                // Checking the event as well lets a Stop that comes in while a frame is being
                // returned end the loop before that frame is processed.
                if (rx == IOStatus.Stopped || stopEvent.WaitOne(0, false))
                    return IOStatus.Stopped;
                if (rx != IOStatus.Succeeded)
                    continue;
                Interlocked.Increment(ref rxMessageCount);
                Interlocked.Add(ref rxByteCount, pkt.length);
                // A packet that fails to decode counts as a receive error and is logged, but the
                // connection stays open.
                try
                {
                    ProcessPacket(pkt);
                }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref rxErrorCount);
                    if (log != null) log.LogError("ECU packet " + CANCore.FormatFrame(pkt) + ": " + ex.Message);
                }
            }
        }

        private void ProcessPacket(CAN_Packet pkt)
        {
            // A local copy keeps one packet on a single decoder, even if ProcessServerMsg swaps
            // ecu meanwhile.
            EcuMessage msg = ecu;
            uint id = pkt.id;
            if (id >= EcuMessage.HALTECH_V2_FIRST_FRAME_ID && id <= EcuMessage.HALTECH_V2_LAST_FRAME_ID)
            {
                // Channels follow the packet ids in order: 0x360-0x363, 0x368-0x375, 0x3E0-0x3E4.
                int index = id <= EcuMessage.HALTECH_V2_PKT4 ? (int)(id - EcuMessage.HALTECH_V2_PKT1)
                    : id <= EcuMessage.HALTECH_V2_PKT18 ? 4 + (int)(id - EcuMessage.HALTECH_V2_PKT5)
                    : 18 + (int)(id - EcuMessage.HALTECH_V2_PKT19);
                // Channel numbers are spaced four per packet; the sixth packet (index 5) starts at
                // channel 20.
                Publish(index * 4, msg.UnpackHaltechV2Data(pkt));
            }
            else if (id >= EcuMessage.MOTEC_V8SC_FIRST_FRAME_ID && id <= EcuMessage.MOTEC_V8SC_LAST_FRAME_ID)
            {
                // For example, the third Motec V8SC id (offset 2) starts at channel 8.
                Publish((int)(id - EcuMessage.MOTEC_V8SC_FIRST_FRAME_ID) * 4, msg.UnpackMotecV8SCData(pkt));
            }
            else if (id >= EcuMessage.IOEXP_FIRST_FRAME_ID && id <= EcuMessage.IOEXP_LAST_FRAME_ID)
            {
                Publish((int)(id - EcuMessage.IOEXP_FIRST_FRAME_ID) * 4, msg.UnpackIOExpData(pkt));
            }
            else if (id >= EcuMessage.TC2A_ID && id <= EcuMessage.TC4B_STS)
            {
                // Thermocouple ids from TC2A_ID up to TC4B_STS use the same four-channels-per-id
                // layout.
                Publish((int)(id - EcuMessage.TC2A_ID) * 4, msg.UnpackTCData(pkt));
            }
            else if (id == EcuMessage.MOTEC_SET3_FRAME_ID)
            {
                // A start-of-frame packet only resynchronises and publishes nothing, and packets
                // are dropped until the decoder is in sync.
                if (msg.CheckForStartOfFrame(pkt) || !msg.MotecSet3_DataInSynch)
                    return;
                // NewFrame means the frame is complete and is published from channel 0. Any status
                // other than Ok or NewFrame is counted as an error.
                EcuMessage.PacketStatus st = msg.ProcessMotecSet3Packet(pkt);
                if (st == EcuMessage.PacketStatus.NewFrame)
                    Publish(0, msg.UnpackMotecSet3Message());
                else if (st != EcuMessage.PacketStatus.Ok)
                    FrameError(st);
            }
            else if ((id >= EcuMessage.HALTECH_FIRST_FRAME_ID && id <= EcuMessage.HALTECH_LAST_FRAME_ID) || id == EcuMessage.MOTEC_SET1_FRAME_ID)
            {
                // Without a configured type, the frame ids tell Haltech V1 from Motec set 1.
                int type = configType != EcuMessage.ECU_UNKNOWN ? configType
                    : id == EcuMessage.MOTEC_SET1_FRAME_ID ? EcuMessage.ECU_MOTEC_SET1 : EcuMessage.ECU_HALTECH_V1;
                // Packets are dropped until EcuTypeFound accepts the type.
                if (!msg.EcuTypeFound(pkt, type))
                    return;
                EcuMessage.PacketStatus st = msg.ProcessPacket(pkt);
                // The frame is queued by reference, so it is unpacked before the next packet.
                if (st == EcuMessage.PacketStatus.NewFrame)
                    Publish(0, msg.UnpackFrame());
                else if (st != EcuMessage.PacketStatus.Ok)
                    FrameError(st);
            }
        }

        private void FrameError(EcuMessage.PacketStatus st)
        {
            // This uses the same counter as decode exceptions, so GetRxErrorCount includes both.
            Interlocked.Increment(ref rxErrorCount);
            if (log != null) log.LogError("ECU frame " + st);
        }

        private void Publish(int firstChannel, ushort[] values)
        {
            // With no subscriber, the unpacked values are thrown away.
            if (sendEcuData == null)
                return;
            // Channels run on from firstChannel; for example, four values from channel 8 go to
            // channels 8 to 11.
            for (int i = 0; i < values.Length; i++)
                sendEcuData(firstChannel + i, values[i]);
        }
    }
}
