/*
 * Runs a serial link to a dyno. Received bytes are split into framed messages by SerialPacket, and
 * each message passes through ProcessRxMessage, which updates link state, before reaching the
 * onRecv callback unless it is held back. Received timestamps are shifted into local time by an
 * offset averaged from the comms box's Timing packets, and outgoing CAN packets get the reverse
 * shift. DoRun clears per-run state and starts a one-second timer that watches for receive silence
 * and keeps requesting the dyno type, dyno time and serial number until each reply arrives. Group
 * definitions are cached by group index so later group data can be checked and unpacked.
 */
using System;
using MiriTor.Connection;
using MiriTor.IO;
using MiriTor.Serial;
using System.Threading;
using MiriTor.Utilities;
using System.Collections.Generic;

namespace MiriTor.SerialDyno
{   
    public class DeviceConnection : SerialConnection, IConnection {

        /// <summary>
        /// Called with each received message that ProcessRxMessage lets through, along with the
        /// callbackData passed to ProcessRxData.
        /// </summary>
        public delegate void RxCallback(DeviceMessage message, object callbackData);
        
        /// <summary>
        /// Called from ProcessTxData with the bytes written and the caller's callbackData.
        /// </summary>
        public delegate void TxCallback( byte[] sent, int start, int length, object callbackData);
        
        public RxCallback onRecv = null;
        public TxCallback onSend = null;

        /// <summary>
        /// Null until a SerialNumberMessage arrives; OnTimer keeps sending a request while it is
        /// null, and DoRun resets it.
        /// </summary>
        private volatile byte[] serialNumber = null;

        public string GetName( ) {
            return "Serial Dyno Interface";
        }
        
        public byte[] DynoSerialNumber {
            get {
                return serialNumber;
            }
        }
                
        /// <summary>
        /// Upper bound on the running-average weight in UpdateTimeOffset: once reached, each new
        /// sample moves the offset by 1/251 of its difference.
        /// </summary>
        private const double TS_DAMP_FACTOR = 250;
        private const int COMMS_LIFETIME = 2000; // ms
        private const int MAX_TS_ERROR = 500; // 1mS
        private const int MAX_OFFSET_DELTA = 250; // should remove most second frames out of the ts offset average
        private const int MAX_OFFSET_ERRORS = 5; // should allow 150mS of 'dropped live messages'
        private const int OFFSET_STABILISE = 5; // number of valid messages needed before accepting an apparant timing error
	    /// <summary>
	    /// Added to device timestamps on receive and subtracted from local time on send.
	    /// </summary>
	    private volatile ushort msgTimeOffset = 0;
        
        public ushort DynoType {
            get {return (ushort)dynoType;} // 0xFFFF until the dyno has sent its type
        }
        
        private volatile int dynoType = -1;
   
        // dynoTimestamp = deviceTimestamp + timeOffset (all in ushort space but with the 16th bit cleared)
        private volatile bool hasDynoTime = false;
        /// <summary>
        /// Set by each received message; OnTimer checks for a timeout only while it is set, and
        /// ResyncTime clears it, so one silence logs one timeout.
        /// </summary>
        private volatile bool hasRecvdMsg = false;
        private volatile uint lastMsgTime = 0;
        /// <summary>
        /// Guards the averaging state shared by UpdateTimeOffset and ResyncTime, which the timer
        /// callback also reaches.
        /// </summary>
        private object offsetLock = new Object();
        MicroTimer timeRef = new MicroTimer();

	    /// <summary>
	    /// Field layouts per group index, filled from GroupDefMessage and cleared at the start of
	    /// each run.
	    /// </summary>
	    Dictionary<byte, GroupDefMessage.FieldDef[]> fieldDefs = new Dictionary<byte, GroupDefMessage.FieldDef[]>();

        /// <summary>
        /// Running-average state: sample count toward TS_DAMP_FACTOR, the averaged offset as a
        /// signed value, and the count of consecutive samples beyond MAX_OFFSET_DELTA.
        /// </summary>
        private int timeOffsetCount;
        private double timeOffset;
        private int offsetErrorCount;

        public DeviceConnection() {
                readIntervalTimeout = 2; // mS
                readTotalTimeout = 50;   // mS
        } 
        
        /// <summary>
        /// Restarts offset averaging and marks the dyno time as unknown, so OnTimer requests it
        /// again once the dyno type is known; msgTimeOffset keeps its last value until new samples
        /// arrive.
        /// </summary>
        private void ResyncTime() {
             lock (offsetLock) {
                hasRecvdMsg = false;
                hasDynoTime = false;
                timeOffsetCount = 0;
                offsetErrorCount = 0;
            }          
        }

        /// <summary>
        /// Takes an offset sample as local short time minus the device timestamp, wrapped to 16
        /// bits, then either folds it into a damped running average or jumps straight to it.
        /// Example: local 100 and device 65500 give a sample of 136.
        /// </summary>
        private void UpdateTimeOffset(ushort deviceTS) {
            lock (offsetLock) {
                ushort newTS = unchecked((ushort)(timeRef.GetShortTS() - deviceTS));
                // Signed 16-bit difference, so values on either side of the wrap compare as near:
                // a sample of 4 against an offset of 65530 gives an error of 10.
                int error = unchecked((short)(newTS - msgTimeOffset));
                if ( Math.Abs(error) > MAX_OFFSET_DELTA ) { 
                    offsetErrorCount++;
                } else {
                    offsetErrorCount = 0;
                }
                // A lasting step must show as MAX_OFFSET_ERRORS samples in a row beyond
                // MAX_OFFSET_DELTA after more than OFFSET_STABILISE samples; a single stray sample
                // only bumps the counter and is still averaged in below.
                if ( timeOffsetCount > OFFSET_STABILISE && offsetErrorCount >= MAX_OFFSET_ERRORS) {
                    LogError(String.Format("Timestamp offset update from {0} to {1}", msgTimeOffset, newTS));
                    msgTimeOffset = newTS;
                    timeOffset = (short)msgTimeOffset;
                    timeOffsetCount = 1;
                    offsetErrorCount = 0;
                } else {
                    double d = (short)newTS;
                    double df;
                    // The weight grows with the sample count. The first sample (count 0) replaces
                    // timeOffset outright, and the second averages evenly with it. The weight
                    // stops growing at TS_DAMP_FACTOR.
                    if (timeOffsetCount < TS_DAMP_FACTOR) {
                        df = timeOffsetCount++;
                    } else {
                        df = TS_DAMP_FACTOR;
                    }
                    timeOffset = (timeOffset*df + d)/(df+1.0);
                    // Rounded back into the 16-bit offset, so a negative average such as -3
                    // becomes 65533.
                    msgTimeOffset = unchecked((ushort)(int)Math.Round(timeOffset));               
                }
                LogInfo(string.Format("Timestamp={0}, offset={1} ({2})", deviceTS, timeOffset, msgTimeOffset));
            }
        }
        
                      
        /// <summary>
        /// Expands one group-data message into one CalData_D16 packet per field of its cached
        /// definition, each carrying the field id, a zero status byte, the value and the group's
        /// timestamp. Returns null when no definition has been received. ProcessRxMessage forwards
        /// only group data whose field count matches the definition.
        /// </summary>
        public DynoCAN_Packet[] UnpackGroupData(GroupDataMessage msg) {
            if (! fieldDefs.ContainsKey(msg.groupIndex)) {
                return null;
            }
            GroupDefMessage.FieldDef[] def = fieldDefs[msg.groupIndex];
            DynoCAN_Packet[] array = new DynoCAN_Packet[def.Length];
            for (int i = 0; i < def.Length; i++) {
                array[i] = new DynoCAN_Packet();
                array[i].id = def[i].sourceId;
                array[i].cmd = (byte)DynoCAN_Packet.eCmd.CalData_D16;
                array[i].data[0] = def[i].fieldId;
                array[i].data[1] = 0; // invalidates STAT not not any other fields
                // The value is cut to 16 bits and written high byte first on any host: 0x1234
                // gives data[2]=0x12 and data[3]=0x34.
                byte[] caldata = BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder((Int16)msg.fieldData[i]));
                array[i].data[2] = caldata[0];
                array[i].data[3] = caldata[1];
                array[i].tsl = msg.tsl;
                array[i].tsh = msg.tsh;
            }
            return array;
        }
                
        /// <summary>
        /// Updates link state from one decoded message and returns whether it goes on to onRecv. It
        /// returns false only for group data without a matching definition, and sends a definition
        /// request instead.
        /// </summary>
        bool ProcessRxMessage(DeviceMessage message) {
            lastMsgTime = timeRef.GetMS();
            hasRecvdMsg = true;
            bool forward = true;
            if (message is DataMessage) {
                DataMessage data = (DataMessage)message;
                if ((DynoCAN_Packet.eCmd)data.packet.Cmd == DynoCAN_Packet.eCmd.Timing && (eDeviceId)data.packet.SourceId == eDeviceId.COMMS_BOX) {
                    // The offset is updated before the shift below, so this packet is converted
                    // with its own sample included.
                    UpdateTimeOffset(data.packet.Timestamp);
                }
                data.packet.Timestamp +=  msgTimeOffset;
            } else if (message is GroupDefMessage) {
                GroupDefMessage gd = (GroupDefMessage)message;
                // A later definition for the same index replaces the earlier one.
                fieldDefs[gd.groupIndex] = gd.fieldList;
            } else if (message is GroupDataMessage) {
                GroupDataMessage gd = (GroupDataMessage)message;
                gd.Timestamp += msgTimeOffset;
                if (fieldDefs.ContainsKey(gd.groupIndex)) {
                    GroupDefMessage.FieldDef[] def = fieldDefs[gd.groupIndex];
                    // A field count that disagrees with the cached definition means the definition
                    // is stale, so it is requested again and this data is dropped.
                    if (def.Length != gd.fieldData.Length) {
                        GroupDefRequestMessage rq = new GroupDefRequestMessage(gd.groupIndex);
                        Send(rq);
                        forward = false;
                    }
                } else {
                    GroupDefRequestMessage rq = new GroupDefRequestMessage(gd.groupIndex);
                    Send(rq);
                    forward = false;
                }

            } else if (message is SerialNumberMessage) {
                serialNumber = ((SerialNumberMessage)message).serialId;
            } else if (message is DynoTypeMessage) {
                dynoType = ((DynoTypeMessage)message).dynoType;
            } else if (message is DynoTimeMessage) {
                uint dynoTimestamp = ((DynoTimeMessage)message).timeStamp;
                LogInfo(String.Format("Device timestamp = {0}", dynoTimestamp));
                // Only the arrival matters; once this is set, OnTimer stops asking for the dyno
                // time until ResyncTime clears it.
                hasDynoTime = true;
            }
            return forward;
        }

        /// <summary>
        /// Runs on a System.Threading.Timer every second. Flags a timeout after more than
        /// COMMS_LIFETIME ms without a message, then re-sends each outstanding request. The dyno
        /// time is requested only after the dyno type is known.
        /// </summary>
        private static void OnTimer(object state) {
            DeviceConnection p = (DeviceConnection)state;
            if (p.hasRecvdMsg) {
                int dt = (int)(p.timeRef.GetMS() - p.lastMsgTime);
                if (Math.Abs(dt) > COMMS_LIFETIME) {
                    p.LogError("Rx data timeout");
                    p.ResyncTime();
                }
            }
            if (p.dynoType == -1) {
                p.Send(new DynoTypeReqMessage());
            } else if (!p.hasDynoTime) {
                p.Send(new DynoTimeReqMessage());
            }
            if (p.serialNumber == null) {
                p.Send(new SerialNumberReqMessage());
            }
            
        }
        
        /// <summary>
        /// Parses as many whole frames as the buffer holds, starting at start, and returns the
        /// number of bytes consumed, leaving a trailing partial frame unconsumed. Bad checksums,
        /// sizes or parameters throw, while bytes before a sync pattern are skipped one at a time.
        /// </summary>
        protected override int ProcessRxData(byte[] data,
        int start, int length, object callbackData) {
            bool keepGoing = false;
            int bytesUsed = 0;
	        int bytesLeft = length;
            do {
                int pos = start+bytesUsed;
                // Recomputed on each pass, so after the last frame is consumed the next pass sees
                // 0 bytes, gets MoreData and ends the loop.
                bytesLeft = length-bytesUsed;
                SerialPacket.RxStatus s = SerialPacket.GetRxStatus(data, pos, bytesLeft);
                switch (s) {
                    case SerialPacket.RxStatus.BadParam:
                        throw new ApplicationException("Bad length parameter");
                    case SerialPacket.RxStatus.BadCheck:
                        throw new ApplicationException("Bad checksum");
                    case SerialPacket.RxStatus.InvalidSize:
                        throw new ApplicationException("Invalid size value");
                    case SerialPacket.RxStatus.MoreData:
                        keepGoing = false;
                        break;
                    case SerialPacket.RxStatus.BadSync:
                        bytesUsed++;
                        keepGoing = true;
                        break;
                    case SerialPacket.RxStatus.Done: {
                            int msgLength;
                            DeviceMessage message = SerialPacket.GetMessage(data, pos, bytesLeft, out msgLength);
                            if (msgLength <= 0)
                                throw new ApplicationException("Byes used=0");

                            bytesUsed += msgLength;
                            Interlocked.Increment(ref rxMessageCount);
                            // An unrecognised message is still counted and consumed, so parsing
                            // continues after it.
                            if (message == null) {
                                LogError("Unknown Message");
                            } else {
                                if (ProcessRxMessage(message)) {
                                    if (onRecv != null)
                                        onRecv ( message, callbackData);
                                }
                            }
                            keepGoing = true;
                            break;
                        }
                    default:
                        throw new ApplicationException("unknown rx status");
                }
            } while (keepGoing && bytesLeft > 0);
            return bytesUsed;
        }

        protected override void ProcessTxData(byte[] data, int start, int length, object callbackData) {
            if (onSend != null)
                onSend ( data, start, length, callbackData);
        }
               
        /// <summary>
        /// Clears state left by any earlier run, then starts the timer with no initial delay so the
        /// first requests go out at once. The timer is disposed however the main loop ends.
        /// </summary>
        protected override IOStatus DoRun(object callbackData) {
            if (connectionStatus != eConnectionStatus.Connected)
                throw new InvalidOperationException("not connected");  
            
            serialNumber = null;
            dynoType = -1;
            ResyncTime();
            fieldDefs.Clear();
            Timer timer = new Timer(OnTimer, this, 0, 1000);
            try {
              return RunMainLoop(callbackData);
            } finally {
                timer.Dispose();
            }
        }

        public bool Send(DeviceMessage msg) {
            return Send(SerialPacket.ToByteArray(msg));
        }
           
        /// <summary>
        /// Stamps the packet in device time by subtracting the current offset from local time, the
        /// inverse of the shift applied to received DataMessages.
        /// </summary>
        public bool Send(DynoCAN_Packet pkt) {
            DataMessage msg = new DataMessage(pkt);
            msg.packet.Timestamp = unchecked((ushort)(timeRef.GetShortTS() - msgTimeOffset));
            return Send(msg);
        }

        /// <summary>
        /// These IConnection members forward to the SerialConnection implementations.
        /// </summary>
        eConnectionStatus IConnection.GetStatus() {
             return base.GetStatus();
        }
        
       eConnectionType IConnection.GetConnectionType() {
		 return base.GetConnectionType();
       }

       int IConnection.GetRxByteCount(bool resetCounter) {
           return base.GetRxByteCount(resetCounter);
       }
        
        int IConnection.GetTxByteCount(bool resetCounter) {
           return base.GetTxByteCount(resetCounter);
        }

        int IConnection.GetRxMessageCount(bool resetCounter) {
           return base.GetRxMessageCount(resetCounter);
        }
        
        int IConnection.GetTxMessageCount(bool resetCounter) {
           return base.GetTxMessageCount(resetCounter);
        }

       int IConnection.GetRxErrorCount(bool resetCounter) {
           return base.GetRxErrorCount(resetCounter);
       }
        
        int IConnection.GetTxErrorCount(bool resetCounter) {
           return base.GetTxErrorCount(resetCounter);
        }
        
    }
        
}
