/*
 * Bridges server OBD-II requests to an ELM-style adapter on a serial port and returns its replies
 * as Obd2 packets through the sendObd2Data callback. ProcessRxServerReq queues requests, and
 * HandleServerRequests sends them one at a time through ProcessNextServerRequest, recording each
 * in LastReqMsg. ProcessRxData parses received bytes into messages for ProcessRxMessage. That
 * method drives ElmDevice setup until the adapter is Running, then decodes replies by mode against
 * LastReqMsg. An answered reply sets nextRequestEvent, so a new request waits for the previous
 * answer or a 2 s timeout. A 100 ms timer reports status, and a 5 s watchdog restarts adapter
 * setup.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Collections.Generic;
using MiriTor.Utilities;
using MiriTor.Connection;
using MiriTor.IO;
using MiriTor.Serial;

namespace MiriTor.OBD2
{
    public class DeviceConnection : SerialConnection, IConnection
    {		
        /// <summary>
        /// Set and cleared only by the server control message 0xF6 (bit 7 of data[0]). While false,
        /// dequeued requests are not sent to the adapter. It is reported as bit 7 of the status
        /// byte.
        /// </summary>
        private volatile bool runFlagFromServer;
        /// <summary>
        /// Raised when the adapter finishes its setup sequence and reported as status bit 6. It is
        /// cleared when the server switches off and at the start and end of each DoRun.
        /// </summary>
        private volatile bool reinitRequiredFlag;
        /// <summary>
        /// Set on every receive and cleared on every watchdog tick. A tick that finds it still
        /// false means no bytes arrived during the last period.
        /// </summary>
        private volatile bool rxDataFlag;
        /// <summary>
        /// True from a successful send until the next complete message is parsed. While it is true,
        /// the idle keep-alive ping is not sent.
        /// </summary>
        private volatile bool waitingForResponse;

        public string GetName() { return "OBDII Interface"; }

        private const int MIN_MODE1_RESPONSE_SIZE = 3;
        private const byte DEFAULT_RESPONSE_LENGTH = 2;

        /// <summary>
        /// Watchdog period in ms; the status and queue values below are also in ms.
        /// </summary>
        private const int ELM_TIMER_PERIOD = 5 * 1000;
        private const int STATUS_TIMER_PERIOD = 100;
        private const int REQUEST_QUEUE_TIMEOUT = 2000;
        private System.Threading.Timer StatusMessageTimer;
        private System.Threading.Timer ElmTimer;

        public delegate void TxMsgCallback(Obd2_Packet TxMsg);
        public TxMsgCallback sendObd2Data;

        private ElmDevice Elm;

        public DeviceConnection()
        {
            RX_TIMEOUT = 15 * 1000;
            RX_BLOCKSIZE = 1024;
            readIntervalTimeout = 5;
            readTotalTimeout = 20; 
            Elm = new ElmDevice( this );

            // Both timers are created stopped (Infinite due time). They only run once Initialise
            // or DoRun starts them.
            StatusMessageTimer = new Timer(OnStatusTimer, this, Timeout.Infinite, Timeout.Infinite);
            ElmTimer = new Timer(OnElmTimer, this, Timeout.Infinite, Timeout.Infinite);

        }

        /// <summary>
        /// Starts status reporting at once (due time 0), repeating every STATUS_TIMER_PERIOD;
        /// Shutdown stops it.
        /// </summary>
        public void Initialise()
        {
            StartStatusTimer();
        }

        public void Shutdown()
        {
            StopStatusTimer();
        }
 
        private void StartStatusTimer()
        {
            StatusMessageTimer.Change(0, STATUS_TIMER_PERIOD);
        }

        private void StopStatusTimer()
        {
            StatusMessageTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// The first watchdog tick comes after delay ms, then one every ELM_TIMER_PERIOD. DoRun
        /// passes 1000, so the first setup attempt starts one second after running begins.
        /// </summary>
        private void StartElmTimer(uint delay)
        {
            ElmTimer.Change(delay, ELM_TIMER_PERIOD);
        }

        private void StopElmTimer()
        {
            ElmTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Timer callbacks run on thread-pool threads; the connection arrives as the state object
        /// given when the timer was created.
        /// </summary>
        private static void OnStatusTimer(object cbData) 
        {
            DeviceConnection con = (DeviceConnection)cbData;
            con.SendStatusInformation( eStatusType.Periodic, 0, 0 );
        }

        /// <summary>
        /// The watchdog acts only while the connection is Running. An Idle adapter gets a full
        /// reset. An initialising or running adapter that produced no bytes since the last tick is
        /// dropped to Idle, so the following tick resets it.
        /// </summary>
        private static void OnElmTimer(object cbData)
        {
            DeviceConnection con = (DeviceConnection)cbData;
            if (con.GetStatus() == eConnectionStatus.Running)
            {
                if (con.Elm.State == ElmDevice.eState.Idle)
                {
                    con.ResetDevice();
                }
                else
                {
                    if (con.rxDataFlag == false)
                    {
                        // no OBD response, probably a bad setup
                        con.Elm.Reset();
                    }
                }
            }
            // Cleared on every tick, Running or not, so the next tick judges only the bytes
            // received during one period.
            con.rxDataFlag = false;
        }

        /// <summary>
        /// Sends AT Z and moves the adapter to Initialising. If the send fails, the adapter is left
        /// Idle and a later watchdog tick tries again.
        /// </summary>
        public void ResetDevice()
        {
            if ( Elm.ResetDevice() )
            {
                LogInfo("Reset Serial Device started");
            }
            else
            {
                LogInfo("Warning: Reset Device failed Serial Tx command");
            }
        }

        /// <summary>
        /// Begins setup at echo-off, without AT Z; it is called when the adapter's own reboot
        /// banner has been seen. A failed send leaves the adapter Idle.
        /// </summary>
        public void RestartDevice()
        {
                if (Elm.RestartDevice())
                {
                    LogInfo("Restart Serial Device started");
                }
                else
                {
                    LogInfo("Warning: Restart Device failed");
                }
        }

        /// <summary>
        /// During setup the reply goes to the adapter state machine. In the Idle state, any
        /// received line instead triggers a fresh reset, and the result tells whether that send
        /// worked.
        /// </summary>
        private bool ProcessElmResponse(string rxData )
        {
            if(Elm.State == ElmDevice.eState.Initialising)
            {
                return Elm.ProcessResponse( rxData );
            }
            return Elm.ResetDevice();
        }

        /// <summary>
        /// Rebuilds the request's sub-selector from LastReqMsg.ByteOffset (4 gives 1, 6 gives 2,
        /// anything else 0) and packs it under the response mode, keeping the low byte. For
        /// example, mode 0x41 with offset 4 gives 0x411, sent as 0x11, which matches the 0x11
        /// request byte that GetByteOffsetFromReqMsg decoded.
        /// </summary>
        private byte GetModeSub(int respMode)
        {
            int modeSub = 0;
            // Length is only ever set, to DEFAULT_RESPONSE_LENGTH, by ProcessRxServerReq. A
            // LastReqMsg never filled from a request has Length 0 and gives sub-selector 0.
            if( (LastReqMsg.Length == 2)&&(LastReqMsg.ByteOffset != 2))
            {
                if( LastReqMsg.ByteOffset == 4)
                    modeSub = 1;
                else if( LastReqMsg.ByteOffset == 6)
                    modeSub = 2;
                else
                    modeSub = 0;
            }
            else 
            {
                modeSub = 0;
            }
            int modeCode = (respMode<<4) | modeSub;
            return (byte)(modeCode & 0xFF);
        }

        /// <summary>
        /// How several reply lines for one request are combined into one byte array by
        /// MergeResponses.
        /// </summary>
        private enum eMergeType
        {
            First,
            Last,
            FirstNonZero,
            LastNonZero,
            Or,
            DTC
        }

        /// <summary>
        /// Combines reply lines that all carry the same mode (byte 0) and PID (byte 1); merged data
        /// starts at byte 2. Returns false on any mismatch or unsupported type, otherwise true with
        /// mergedResponse set.
        /// </summary>
        private bool MergeResponses(byte[][] responses, eMergeType mergeType, out byte[] mergedResponse )
        {
            // A single line, or the First type, is used as is, with no mode or PID check.
            if( (mergeType == eMergeType.First)|| (responses.Length == 1) )
            {
                mergedResponse = responses[0];
                if( mergeType == eMergeType.DTC )
                    log.LogDebug(String.Format("MergeResponses: Get DTCs response {0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2}",
                        mergedResponse[0], mergedResponse[1], mergedResponse[2], mergedResponse[3], mergedResponse[4], mergedResponse[5]));
                else if( mergeType == eMergeType.Or )
                    log.LogDebug(String.Format("MergeResponses: PIDs supported response {0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2}",
                        mergedResponse[0], mergedResponse[1], mergedResponse[2], mergedResponse[3], mergedResponse[4], mergedResponse[5]));
                return true;
            }
            if( mergeType == eMergeType.Last )
            {
                mergedResponse = responses[ responses.Length -1 ];
                return true;
            }

            // The first line sets the mode and PID that every line must match, including itself on
            // the first pass.
            byte modeRx = responses[0][0];
            byte pidRx = responses[0][1];
            mergedResponse = null;

            foreach( byte[] response in responses )
            {
                byte modeRsp = response[0];
                byte pidRsp = response[1];
                if( modeRsp != modeRx )
                {
                    LogInfo(String.Format("MergeResponses: Mode mismatch in multiple responses {0:X2} {1:X2}", modeRx, modeRsp));
                    return false;
                }
                if( pidRsp != pidRx )
                {
                    LogInfo(String.Format("MergeResponses: PID mismatch in multiple responses {0:X2} {1:X2}", pidRx, pidRsp));
                    return false;
                }

                switch( mergeType )
                {
                    // Keeps the first line whose bytes from index 2 are not all zero, and stops
                    // there. If every line is all zero, the first line stays.
                    case eMergeType.FirstNonZero:
                        if( mergedResponse == null )
                            mergedResponse = response;
                        for( int i = 2; i < response.Length; ++i )
                        {
                            if( response[i] != 0 )
                            {
                                mergedResponse = response;
                                return true;
                            }
                        }
                        break;
                    // Loops over every line and keeps the last one that has any non-zero byte,
                    // counting from index 0.
                    case eMergeType.LastNonZero:
                        for( int i = 0; i < response.Length; ++i )
                        {
                            if( response[i] != 0 )
                            {
                                mergedResponse = response;
                                break;
                            }
                        }
                        break;
                    // ORs the data bytes of all lines together, widening to the longest line. For
                    // example, 41 00 BE 00 00 00 and 41 00 00 18 00 01 merge to 41 00 BE 18 00 01.
                    case eMergeType.Or:
                        if( mergedResponse == null )
                        {
                            // Cloned so that later ORs do not change the received line.
                            byte[] tempMergedResponse = (byte[])response.Clone();
                            mergedResponse = tempMergedResponse;
                        }
                        else
                        {
                            if( mergedResponse.Length < response.Length )
                                Array.Resize(ref mergedResponse, response.Length);

                            for(int i = 2; i < response.Length; ++i )
                            {
                                mergedResponse[i] |= response[i];
                            }
                        }
                        log.LogDebug(String.Format("MergeResponses: PIDs supported response {0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2}",
                            mergedResponse[0], mergedResponse[1], mergedResponse[2], mergedResponse[3], mergedResponse[4], mergedResponse[5]));
                        break;
                    // Combines PID 01 status lines: the 0x80 flag bit is ORed, the 7-bit counts
                    // are added, and the bytes from index 3 onward are ORed.
                    case eMergeType.DTC:
                        if( mergedResponse == null )
                        {
                            byte[] tempMergedResponse = (byte[])response.Clone();
                            mergedResponse = tempMergedResponse;
                        }
                        else
                        {
                            if( mergedResponse.Length < response.Length )
                                Array.Resize(ref mergedResponse, response.Length);
                            else
                            {
                                // For example, 0x81 merged with 0x02 gives flag 0x80 and count 1 +
                                // 2 = 3, stored as 0x83.
                                byte MIL_stat = (byte)( (mergedResponse[2]|response[2]) & 0x80);
                                byte DTC_cnt = (byte)( ((mergedResponse[2]&0x7F)+(response[2]&0x7F) ) );
                                mergedResponse[2] = (byte)(MIL_stat | DTC_cnt);
                                for(int i = 3; i < response.Length; ++i )
                                {
                                    mergedResponse[i] |= response[i];
                                }
                            }
                        }
                        break;
                    default:
                        return false;
                }
            }
            if( mergedResponse == null)
                mergedResponse = responses[ responses.Length -1 ];
            return true;
        }
        
        /// <summary>
        /// Handles a mode 1 reply and rejects it unless its PID matches LastReqMsg. It merges
        /// multiple lines, picks the value at LastReqMsg.ByteOffset and sends one Obd2_DataPacket
        /// through sendObd2Data.
        /// </summary>
        private bool ProcessResponse_Mode1(byte[][] responses)
        {
            byte[] rxResponse;
            byte rxPid = responses[0][1];
            byte rxMode = responses[0][0];
            if( rxPid != LastReqMsg.Pid)
            {
                log.LogDebug(String.Format("ProcessRxMessage: Rx {0:X2} doesn't match Tx {1:X2}", rxPid, LastReqMsg.Pid ));
                return false;
            }
            eMergeType mergeType;

            // PID 01 lines are merged as status counts. PIDs 0x00, 0x20, 0x40 and other multiples
            // of 0x20 are merged as ORed bitmaps. Any other PID takes the first line with non-zero
            // data.
            if( rxPid == 0x01 )
                mergeType = eMergeType.DTC;
            else if( (rxPid%0x20) == 0 )
                mergeType = eMergeType.Or;
            else
                mergeType = eMergeType.FirstNonZero;

            if( !MergeResponses( responses, mergeType, out rxResponse ) )
                return false;

            Obd2_DataPacket txPacket = new Obd2_DataPacket();
            txPacket.Pid = rxPid;
            txPacket.ModeSub = GetModeSub( rxMode );
            txPacket.ValueLSB = 0;
            txPacket.ValueMSB = 0;

            // ByteOffset is 2, 4 or 6. Bytes 0 and 1 are mode and PID, so offset 2 is the first
            // data byte.
            int data_index = LastReqMsg.ByteOffset;
            // When the offset is the last byte, only one data byte exists: for example, 41 2F 80
            // with offset 2 gives LSB 0x80 and MSB 0.
            if( data_index == (rxResponse.Length-1) )
            {
                // fuel tank level
                txPacket.ValueLSB = rxResponse[ data_index ];
                txPacket.ValueMSB = 0;
            }
            else if( (rxPid%0x20) == 0)
            {
                // PIDs  NB relies on responses being merged (only one returned)
                txPacket.ValueLSB = rxResponse[ data_index ];
                txPacket.ValueMSB = rxResponse[ data_index+1 ];
            }
            else if( (rxPid==1)||(rxResponse.Length == 6))
            {
                // hack for both banks data being returned - uses bank2 response (odd offsets)
                byte[] tempResponse = (byte[])rxResponse.Clone();
                rxResponse[2] = tempResponse[4];
                rxResponse[3] = tempResponse[5];
                rxResponse[4] = tempResponse[2];
                rxResponse[5] = tempResponse[3];

                // After the swap, bytes 2-3 hold what arrived in bytes 4-5. For example, 41 01 AA
                // BB CC DD with offset 2 yields MSB 0xCC and LSB 0xDD.
                txPacket.ValueLSB = rxResponse[ data_index+1 ];
                txPacket.ValueMSB = rxResponse[ data_index ];
            }
            else
            {
                // Other PIDs are big-endian: for example, 41 0C 1A F8 with offset 2 gives MSB 0x1A
                // and LSB 0xF8.
                txPacket.ValueLSB = rxResponse[ data_index+1 ];
                txPacket.ValueMSB = rxResponse[ data_index ];
            }

            log.LogDebug(String.Format("txPacket PID:{0:X2} MODE:{1:X2} LSB:{2:X2} MSB:{3:X2}",
                txPacket.Pid, txPacket.ModeSub, txPacket.ValueLSB, txPacket.ValueMSB));

            // The callback is optional. With none set, the value is dropped but the reply still
            // counts as handled.
            if (null != sendObd2Data)
            {
                sendObd2Data(txPacket);
            }
            return true;
        }

        /// <summary>
        /// Classifies a received message. Text means some line was not hex; BadData means a short
        /// mode 1 line or mixed modes.
        /// </summary>
        private enum eMsgType {Empty, Elm, Data, BadData, Text }

        /// <summary>
        /// Parses each non-blank line as hex bytes into combinedResponse, keeping only modes 41,
        /// 43, 44 and 47. Lines with other modes are logged and skipped.
        /// </summary>
        private eMsgType BuildCombinedResponse( OBD2Message rxMsg, out byte[][] combinedResponse)
        {
            // Sized for one slot per line, then shrunk at the end to the lines actually kept.
            combinedResponse = new byte[rxMsg.data.Length][];
            int cnt = 0;
            byte mode = 0;
            // Checked after allocation, so combinedResponse is an empty array rather than null on
            // this path.
            if( rxMsg.data.Length == 0)
            {
                LogInfo("SERIAL RX: empty OBD2 Response");
                return eMsgType.Empty;
            }
            eMsgType msgType = eMsgType.Empty;
            foreach( string rxLine in rxMsg.data )
            {
                if( rxLine == null )
                    continue;
                string data = rxLine.Trim();
                if( string.IsNullOrEmpty( data) )
                    continue;
                byte[] buffer = Parser.ParseHexLine( data );
                // A single non-hex line makes the whole message Text, even if earlier lines
                // parsed.
                if( (buffer == null)||(buffer.Length == 0) )
                    return eMsgType.Text;

                // Set before the mode check, so a message whose lines were all skipped still
                // returns Data with an empty array; the caller tests for that.
                msgType = eMsgType.Data;
                switch( buffer[0] )
                {
                    case 0x41:
                        // Mode 1 diagnostic rsp
                        if( buffer.Length < 3 )
				        {
					        log.LogDebug(String.Format("SERIAL RX: OBD2 Mode1 Response too short '{0}' ", data ));
					        return eMsgType.BadData;
				        }
                        break;
                    case 0x43:
                        // Mode 3 Get stored DTCs rsp
                        break;
                    case 0x44:
                        // Mode 4 Clear stored DTCs rsp
                        break;
                    case 0x47:
                        // Mode 7 Request current powertrain diagnostic trouble codes
                        break;
			        // For unknown modes, continue moves on to the next line rather than just
			        // leaving the switch.
			        default:
				        LogInfo(String.Format("SERIAL RX: Unknown OBD2 Response '{0}' ", data ));
				        continue;
                }
                // The first kept line fixes the mode, and any later line with another mode makes
                // the message BadData.
                if( cnt == 0 )
                    mode = buffer[0];
                else if( buffer[0] != mode )
                {
                    LogInfo(String.Format("SERIAL RX: Bad OBD2 Mode '{0}' expecting {1}", data, mode ));
                    return eMsgType.BadData;
                }
                combinedResponse[cnt++] = buffer;
            }
            Array.Resize( ref combinedResponse, cnt );
            return msgType;
        }

        /// <summary>
        /// Decodes one complete adapter message. Returning true means the current request is
        /// answered, so the caller sets nextRequestEvent and the next request can go out.
        /// </summary>
        private bool ProcessRxMessage( OBD2Message rxMsg )
        {
            if( rxMsg.data.Length == 0)
            {
                LogInfo("SERIAL RX: empty OBD2 Response");
                return false;
            }
            //
            // handle ELM messages
            //
            if( Elm.State != ElmDevice.eState.Running )
            {
                // Until setup completes, each line feeds the adapter state machine. The true
                // return at completion lets queued requests start flowing.
                foreach( string rxData in rxMsg.data )
                {
                    if( rxData == null )
                        continue;
                    string data = rxData.Trim();
                    if( string.IsNullOrEmpty( data) )
                        continue;
                    if( ProcessElmResponse(data) )
                    {
                        log.LogDebug(String.Format("SERIAL RX: ELM H/W response '{0}' ", data ));
                        if( Elm.State != ElmDevice.eState.Running )
                            continue;	// still initialising
                        // Reported to the server in status bit 6, so it can see that setup has
                        // just completed.
                        reinitRequiredFlag = true;
			            return true;	// ready to trigger rx queue POLLing
                    }
                    else // not or no longer initialising and not done
                    {
                        log.LogDebug(String.Format("SERIAL RX: Ignored ELM Response '{0}' ", data ));
                    }
                }
                // Returning false keeps requests held back while setup continues.
                return false;
            }            

            //
            // break rx message into component bytes for mode specific processing
            //
            byte[][] rxResponse;
            eMsgType msgType = BuildCombinedResponse( rxMsg, out rxResponse);
            // For Text, the lines are scanned for an adapter reboot banner, a NO DATA answer or
            // other text.
            if( msgType == eMsgType.Text )
            {
                // empty responses are often echo, but may mean no data returned
                foreach( string rx in rxMsg.data )
                {
                    if( ! string.IsNullOrEmpty( rx ) )
                    {
                        // A reboot banner means the adapter reset itself. RestartDevice resends
                        // setup from echo-off, and false is returned so nothing new is sent yet.
                        if( rx.ToUpper().Contains("ELM") )
                        {
                            log.LogInfo(String.Format("SERIAL RX: ELM H/W reboot detected '{0}' ", rx ));
                            RestartDevice();
                            break;
                        }
                        else if( rx.ToUpper().Contains("NO DATA"))
                        {
                            // The adapter answered that the request has no data. This still counts
                            // as answered, so the next request goes out.
                            log.LogDebug("SERIAL RX: no data for current request");
                            return true;
                        }
                        else if( rx.Trim().Length  != 0)
                            log.LogDebug(String.Format("SERIAL RX: Ignored text '{0}' ", rx ));
                    }
                }
                return false;
            }
            else if( msgType != eMsgType.Data )
                return false;

            // Every line had an unknown mode, so there is nothing to decode.
            if( rxResponse.Length == 0)
                return false;

            byte mode = rxResponse[0][0];
            Obd2_DataPacket txPacket = new Obd2_DataPacket();
            switch(mode)
            {
                case 0x41:
                    // Mode 1 diagnostic rsp
                    if( !ProcessResponse_Mode1(rxResponse))
                        return false;
                    break;
                case 0x43:
                    // Mode 3 Get stored DTCs rsp
                    txPacket.Pid = LastReqMsg.Pid;
                    txPacket.ModeSub = GetModeSub( mode );
                    txPacket.ValueLSB = 0;
                    txPacket.ValueMSB = 0;
                    for( int respIdx = 0; respIdx < rxResponse.Length; ++respIdx )
                    {
                        for( int i = 1; (i < rxResponse[respIdx].Length) && ((i+1 < rxResponse[respIdx].Length) || (i == 1)); i+=2 )
                        {
                            int lastIndex = rxResponse[respIdx].Length-1;
                            if(lastIndex == 1)
                            {
                                txPacket.ValueLSB = rxResponse[respIdx][i];
                                txPacket.ValueMSB = 0;
                            }
                            else
                            {
                                txPacket.ValueLSB = rxResponse[respIdx][i+1];
                                txPacket.ValueMSB = rxResponse[respIdx][i];
                            }
                            // Zero pairs are not sent.
                            if((txPacket.ValueLSB != 0)||(txPacket.ValueMSB != 0))
                            {
                                        if (null != sendObd2Data)
                                        {
                                            sendObd2Data(txPacket);
                                            log.LogDebug(String.Format("DTC Response: {0:X2} {1:X2} {2:X2} {3:X2}",
                                                txPacket.Pid, txPacket.ModeSub, txPacket.ValueLSB, txPacket.ValueMSB));
                                        }
                            }
                        }
                    }
                    // end of sequence
                    txPacket.ValueLSB = 0;
                    txPacket.ValueMSB = 0;
                    // The final zero-value packet is sent even when no codes were found.
                    if (null != sendObd2Data)
                    {
                        sendObd2Data(txPacket);
                    }
                    break;
                case 0x44:
                    // Mode 4 Clear stored DTCs rsp
                    txPacket.Pid = LastReqMsg.Pid;
                    txPacket.ModeSub = GetModeSub( mode );
                    // Value 1 acknowledges the clear.
                    txPacket.ValueLSB = 1;
                    txPacket.ValueMSB = 0;

                    if (null != sendObd2Data)
                    {
                        sendObd2Data(txPacket);
                    }
                    log.LogDebug("ProcessRxMessage: Sending Clearing DTC Ack ...");
                    break;
                // Mode 7 replies are accepted and counted as answered but produce no packet.
                case 0x47:
                    break;
                default:
                    LogInfo(String.Format("ProcessRxMessage: Mode value {0:X2} currently not handled", mode));
                    break;
            }
            return true;
        }

        /// <summary>
        /// Called with newly buffered bytes. It parses complete OBD2 messages one after another
        /// from start and returns how many bytes they used; a partial trailing message is not
        /// counted.
        /// </summary>
        protected override int ProcessRxData( byte[] data, int start, int length, object callbackData)
		{
			bool repeat = true;
			int msgSize = 0;
			int size = length;
			// Any received byte, whether or not it completes a message, counts as activity for the
			// watchdog.
			rxDataFlag = true;
			while( repeat&&(size > 0))
			{
				int index = start+msgSize;
				//
				// Extract messages in a loop until no more complete messages in buffered data
				//
				int parsed;
				OBD2Message rxMsg ;
				OBD2Message.ParseStatus status = OBD2Message.Parse(data, index, size, out rxMsg, out parsed);

				switch( status )
				{
					case OBD2Message.ParseStatus.InvalidSize:
						throw new ApplicationException("Invalid message size");
					case OBD2Message.ParseStatus.MoreData:
						repeat = false;			// all messages read
						break;
					case OBD2Message.ParseStatus.Done:
						msgSize += parsed;
						Interlocked.Increment( ref rxMessageCount);
						// Any complete message ends the wait for a reply, which re-enables the
						// idle ping.
						waitingForResponse = false;
						if( ProcessRxMessage( rxMsg ))
						{
							// An AutoResetEvent, so this wakes HandleServerRequests once to send
							// the next queued request.
							nextRequestEvent.Set();
						}
						repeat = true;			// another packet may be in the buffer
						break;
					default:
						throw new ApplicationException("unknown rx status");
				}
				// The remaining unparsed bytes: for example, length 20 with a 12-byte message
				// parsed leaves 8 for the next pass, starting at start+12.
				size = length-msgSize;
			}
            return msgSize;
		}

        protected override void ProcessTxData(byte[] data, int start, int length, object callbackData)
        {
        }

        /// <summary>
        /// Requires Connected status. It clears the flags, starts the watchdog one second out and
        /// runs RunMainLoop. The finally block stops the watchdog and returns the adapter to Idle
        /// even if the loop throws, so the next run starts setup afresh.
        /// </summary>
        protected override IOStatus DoRun(object callbackData)
        {
            if(connectionStatus != eConnectionStatus.Connected)
                throw new InvalidOperationException("not connected");
            IOStatus status = IOStatus.Succeeded;
            try
            {
                reinitRequiredFlag = false;
                waitingForResponse = false;
                rxDataFlag = false;
                StartElmTimer(1000);
                status = RunMainLoop(callbackData);
                StopElmTimer();
            }
            finally
            {
                StopElmTimer();
                Elm.Reset();
                reinitRequiredFlag = false;
                waitingForResponse = false;
                rxDataFlag = false;
            }
            return status;
        }

        /// <summary>
        /// Sent in the low bits of status byte 2 as 0, 1 and 2.
        /// </summary>
        private enum eStatusType { Periodic, Response, Sequence };

        /// <summary>
        /// Decodes the low nibble of the request byte into a data offset within the reply: 1 gives
        /// 4, 2 gives 6, anything else gives 2. For example, 0x11 gives offset 4.
        /// </summary>
        private byte GetByteOffsetFromReqMsg(byte indexByte )
        {
            if( (indexByte & 0xF) == 0x01 )
                return 4;
            else if((indexByte & 0xF) == 0x02 )
                return 6;
            else
                return 2;
        }

        /// <summary>
        /// One queued server request. Mode is the request byte's high nibble, and Length is always
        /// DEFAULT_RESPONSE_LENGTH. When RepeatFlag is set, the request is requeued after each
        /// send.
        /// </summary>
        public struct ServerReqPkt
        {
            public byte Mode;
            public byte Pid;
            public byte ByteOffset;
            public byte Length;
            public bool RepeatFlag;
        }

        /// <summary>
        /// Entry point for server packets: 0xF6 switches the interface on or off, 0xF4 queues a
        /// request, and 0xF5 or any other command is ignored.
        /// </summary>
        public void ProcessRxServerReq(DynoCAN_Packet RxServerReqMsg)
        {
            switch (RxServerReqMsg.cmd)
            {
                // Bit 7 of data[0] is the on/off switch. Repeating an on or an off changes nothing
                // but still gets a status reply.
                case 0xF6:
                    // Control Message
                    if ((RxServerReqMsg.data[0] & 0x80) == 0x80)
                    {
                        if (!runFlagFromServer)
                        {
                            runFlagFromServer = true;
                            log.LogDebug("****OBDII Interface [ON]****");
                        }
                    }
                    else
                    {
                        reinitRequiredFlag = false;
                        if (runFlagFromServer )
                        {
                            runFlagFromServer = false;
                            log.LogDebug("****OBDII Interface [OFF]****");
                            // Switching off drops all pending requests, including repeating ones.
                            ClearRxRequestQueue();
                        }
                    }
                    // Every control message is answered with a Response status, whether on or off.
                    SendStatusInformation(eStatusType.Response, 0, 0);
                    break;
                case 0xF4:
                    // Mode 1 Request
                    ServerReqPkt pkt = new ServerReqPkt();
                    // For example, data[0]=0x0C and data[1]=0x11 give Mode 1, Pid 0x0C and
                    // ByteOffset 4.
                    pkt.Mode = (byte)(RxServerReqMsg.data[1]>>4);
                    pkt.Pid = RxServerReqMsg.data[0];
                    pkt.ByteOffset = GetByteOffsetFromReqMsg(RxServerReqMsg.data[1]);
                    pkt.Length = DEFAULT_RESPONSE_LENGTH;
                    byte pktLenRlSetting= RxServerReqMsg.data[3];
                    // Bit 7 of data[3] marks a request to be polled repeatedly.
                    pkt.RepeatFlag = (((pktLenRlSetting & 0x80) == 0) ? false : true);

                    log.LogDebug(String.Format("Server Request: Mode:{0:X2} Pid:{1:X2} Offset:{2:X2}",
                        pkt.Mode, pkt.Pid, pkt.ByteOffset));

                    // Repeating requests are acknowledged with a Sequence status echoing the PID
                    // and the request byte.
                    if(pkt.RepeatFlag)
                        SendStatusInformation(eStatusType.Sequence, RxServerReqMsg.data[0], RxServerReqMsg.data[1]);
                    AddDataToRxRequestQueue(pkt);
                    break;
                case 0xF5:
                    // Mode 9 Request
                    break;
            }
        }

        /// <summary>
        /// Called on switch-off. It takes the queue lock because the request thread dequeues under
        /// the same lock.
        /// </summary>
        private void ClearRxRequestQueue()
        {
            lock (serverRequestQueue)
            {
                serverRequestQueue.Clear();
            }
            log.LogDebug("Clearing Server Request Queue..");
        }

        /// <summary>
        /// Signals nextRequestEvent only when the queue goes from empty to one entry. With more
        /// entries, the next send is driven by replies or the 2 s timeout. Always returns true.
        /// </summary>
        private bool AddDataToRxRequestQueue(ServerReqPkt StatusMsg)
        {
            lock (serverRequestQueue)
            {
                serverRequestQueue.Enqueue(StatusMsg);
                if (serverRequestQueue.Count == 1)
                {
                    nextRequestEvent.Set();
                }
            }
            log.LogDebug("Adding Server Request To Queue..");
            return true;
        }

        /// <summary>
        /// Builds and sends a status packet. Byte 2 carries the type code in its low bits, plus
        /// 0x20 when the adapter is Running, 0x40 when reinit is flagged and 0x80 when the server
        /// run flag is on. For example, a periodic status while Running and switched on gives 0xA0.
        /// </summary>
        private void SendStatusInformation(eStatusType StatusType, int PID, int ModeSub)
        {
            Obd2_StatusPacket pkt = new Obd2_StatusPacket();
            byte typeCode;
            switch( StatusType )
            {
                case eStatusType.Periodic: typeCode = 0x00; break;
                case eStatusType.Response: typeCode = 0x01; break;
                case eStatusType.Sequence: typeCode = 0x02; break;
                default: throw new ApplicationException("Unknown status type");
            }
            pkt.Pid = (byte)(PID);
            pkt.ModeSub = (byte)(ModeSub);
            // data[2] and data[3] are the ValueLSB and ValueMSB slots of the packet.
            pkt.data[2] = typeCode;
            pkt.data[3] = 0;
            if (Elm.State== ElmDevice.eState.Running)
            {
                pkt.data[2] |= 0x20;
            }
            if(reinitRequiredFlag)
            {
                pkt.data[2] |= 0x40;
            }
            if (runFlagFromServer)
            {
                pkt.data[2] |= 0x80;
            }

            if (null != sendObd2Data)
            {
                sendObd2Data(pkt);
            }
                
         }

        /// <summary>
        /// The request most recently dequeued. Replies are matched to it and decoded with its
        /// offset. It is set even when the run flag keeps the request from being sent.
        /// </summary>
        private ServerReqPkt LastReqMsg = new ServerReqPkt();
        /// <summary>
        /// Every shown change to the queue happens under a lock on the queue itself.
        /// </summary>
        private Queue<ServerReqPkt> serverRequestQueue = new Queue<ServerReqPkt>();
        /// <summary>
        /// Auto-reset: each Set releases one wait in HandleServerRequests.
        /// </summary>
        private EventWaitHandle nextRequestEvent = new System.Threading.AutoResetEvent(false);
        /// <summary>
        /// Manual-reset: it stays set after Stop until HandleServerRequests resets it on its next
        /// start.
        /// </summary>
        private EventWaitHandle queueStopEvent = new System.Threading.ManualResetEvent(false);


        /// <summary>
        /// Dequeues one request into LastReqMsg and, if the server run flag is on, sends it as
        /// ASCII hex. Returns false only when the queue is empty.
        /// </summary>
        private bool ProcessNextServerRequest()
        {
            string toSerial = null;   

            lock (serverRequestQueue)
            {
                if (serverRequestQueue.Count == 0)
                    return false;
                LastReqMsg = (ServerReqPkt)serverRequestQueue.Dequeue();
            }
            if( runFlagFromServer )
            {
                // Modes 3 and 4 take no PID: mode 3 sends "03\r", while mode 1 with PID 0x0C sends
                // "01 0C\r".
                if( (LastReqMsg.Mode == 3)||(LastReqMsg.Mode == 4))
                    toSerial = String.Format("{0:X2}\r", LastReqMsg.Mode);
                else
                    toSerial = String.Format("{0:X2} {1:X2}\r", LastReqMsg.Mode, LastReqMsg.Pid);
                if((Send( toSerial )))
                {
                    waitingForResponse = true;
                }
                else
                {
                    log.LogDebug("ProcessNextServerRequest: Serial Tx failed");
                }
            }
            // Repeating requests go back to the tail, so several repeating requests are polled in
            // turn.
            if( LastReqMsg.RepeatFlag )
            {
                lock (serverRequestQueue)
                {
                    serverRequestQueue.Enqueue(LastReqMsg);
                }
            }
            return true;
        }

        /// <summary>
        /// Request loop: waits up to REQUEST_QUEUE_TIMEOUT for the stop or next-request signal, and
        /// returns Stopped once stop is set.
        /// </summary>
        public IOStatus HandleServerRequests(object callbackData)
        {
            // Stop is listed first because WaitAny reports the lowest signalled index, so stop
            // wins when both are set.
            WaitHandle[] waitHandles = new WaitHandle[] { queueStopEvent, nextRequestEvent  };
            
            bool moreRequests = true;
            IOStatus ioStatus = IOStatus.Succeeded;
            Exception innerException = null;
            // Cleared here so that a Stop from an earlier run does not end this loop at once.
            queueStopEvent.Reset();
            while (moreRequests)
            {
                int waitCode = WaitHandle.WaitAny(waitHandles, REQUEST_QUEUE_TIMEOUT);
                switch (waitCode)
                {
                    case 0:     // stop flag
                        ioStatus = IOStatus.Stopped;
                        moreRequests = false;
                        continue;
                    case 1:     // next request event from Rx thread
		                ProcessNextServerRequest();
                        continue;
                    // No reply triggered a next request within 2 s. Once setup is done, a queued
                    // request is sent anyway; otherwise an idle adapter is pinged.
                    case WaitHandle.WaitTimeout: // still waiting 
                        if( Elm.State != ElmDevice.eState.Running )
                            continue;
                        if (serverRequestQueue.Count > 0)
                        {
                            ProcessNextServerRequest();
                            continue;
                        }
                        // queue is empty and Tx idle, prompt OBD2 IF to keep alive
                        if (waitingForResponse)
                            continue;
                        // keep OBD I/F active
                        Send("AT RV\r");
                        // Marked as waiting so that only one ping is outstanding until some
                        // message arrives.
                        waitingForResponse = true;
                        log.LogDebug("Sent AT RV (ping) to device");
                        continue;

                    default:    // impossible
                         ioStatus = IOStatus.Error;
                         innerException = new ApplicationException("Impossible WaitEvent reply");
                         moreRequests = false;
                         throw ( innerException);
                }
            }
            return ioStatus;

        }

        /// <summary>
        /// Sets the stop event before stopping the base connection, so HandleServerRequests leaves
        /// its loop.
        /// </summary>
        public override void Stop()
        {
            queueStopEvent.Set();
            base.Stop();
        }

    }
}
