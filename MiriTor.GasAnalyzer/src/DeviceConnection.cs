using System;
using System.Timers;

using MiriTor.Utilities;
using MiriTor.Serial;
using MiriTor.Connection;

namespace MiriTor.GasAnalyzer
{
    /// <summary>
    /// Serial driver for the gas analyser. Received frames drive the eStateType machine in
    /// ProcessRxMessage, and timers send status requests, detect lost comms and publish data once a
    /// second.
    /// </summary>
    public class DeviceConnection : SerialConnection, IConnection
    {
        #region Definitions
        /// <summary>
        /// Bounds txBuffer (10 bytes); the largest frame built here is the 7 byte calibrate
        /// command. It is also reused as the count of failed sends before a warning is logged.
        /// </summary>
        public const int MAX_TX_SIZE = 10;
        public const int MAX_ERROR_CHK = 20;
        /// <summary>
        /// Used both as the lost-comms resend limit and as the serial read interval timeout in the
        /// constructor.
        /// </summary>
        public const int MAX_NUMBER_RETRIES = 5;

        // Tx Command Definitions
        public const byte PUMP_CONTROL = 1;
        /// <summary>
        /// Server request Param codes handled by ProcessRxServerReq; any other Param throws.
        /// </summary>
        public const byte CALIBRATE_CONTROL = 2;
        public const byte RESET_CONTROL = 3;
        public const byte AUTOZERO_CONTROL = 4;
        /// <summary>
        /// Values of data[1] in pump and auto-zero requests; any other value leaves the flag
        /// unchanged.
        /// </summary>
        public const byte CMD_OFF = 1;
        public const byte CMD_ON = 2;

        // Const State
        public const byte CSTATE_CO2 = 100;
        public const byte CSTATE_CO = 101;
        public const byte CSTATE_HC = 102;
        public const byte CSTATE_O2 = 103;
        public const byte CSTATE_NOX = 104;

        public const byte CSTATE_GAS_PRESSURE = 105;
        public const byte CSTATE_GAS_TEMPERATURE = 106;
        public const byte CSTATE_GAS_STATUS = 107;
        public const byte CSTATE_GAS_ZERO_TIMER = 109;

        // define Rx and Tx structure for processing Serial messages
        public struct GasDataPkt
        {
            /// <summary>
            /// DSM bits are mapped into Status bits 0x0080..0x0400 by OnTxDataTimedEvent.
            /// </summary>
            public byte DSM;            // specific Gas Data Status Message containing validity of gas data readings
            public ushort Status;        // generic device sub-system status e.g. faults, standby etc.
            /// <summary>
            /// Counts down by one per TxData tick (1 s) and is reloaded as zeroInterval * 60
            /// whenever the device reports a new interval.
            /// </summary>
            public ushort GasTimer;      // Elapsed time counter for reporting since last zero in the Gas Analyzer
        };

        public delegate void RxCallback(byte[] message, object callbackData);
        public delegate void TxCallback(byte[] sent, int start, int length, object callbackData);
        /// <summary>
        /// Must be assigned before Initialise starts TxDataTmr; SendData calls it without a null
        /// check.
        /// </summary>
        public delegate void TxMsgCallback(GasData_Packet TxMsg);

        public RxCallback onRecv;
        public TxCallback onSend;
        public TxMsgCallback sendGasData;

        // define avaiable states and current state, new commands to Gas Analyser are 
        // managed using this state machine
        public enum eStateType
        {
            UNKNOWN,
            RESET,
            INIT,
            WARMING_UP,
            ZEROING,
            DEVICE_RDY,
            START_PUMP,
            GET_DATA,
            STOP_DATA,
            STOP_PUMP
        };
        /// <summary>
        /// Written from timer threads and the receive thread without locking.
        /// </summary>
        eStateType currentState;
        
        // define timers that will be used to control Gas Analyzer
        private static Timer SysStatusReqTmr = new Timer();      // periodic request to get Gas Analyzer system status
        private static Timer SubStatusReqTmr = new Timer();      // periodic request to get Gas Analyzer sub-system status
        private static Timer InitTmr = new Timer();              // timer for initialisation, wait timeout before initialising Gas Analyzer
        private static Timer TxDataTmr = new Timer();            // periodic Tx of Gas Data to other modules e.g. Vehicle Emissions, Applications
        private static Timer LostCommsTmr = new Timer();         // timer used when serial connection lost with device
        #endregion

        #region Private Data
        /// <summary>
        /// Cleared by each successful send and set again by an expected reply; the lost-comms timer
        /// resends while it stays false.
        /// </summary>
        private volatile bool commsReceived = true;
        private MicroTimer timeRef = new MicroTimer();

        private GasDataPkt GasData = new GasDataPkt();

        // misc module data
        private int systemErrorCnt;
        /// <summary>
        /// Shared by every send so that GasResendLastCmd can repeat the last frame unchanged; a new
        /// command overwrites it.
        /// </summary>
        public byte[] txBuffer = new byte[MAX_TX_SIZE];
        public byte txMessageSize;   // Tx msg size in bytes
        
        // module state variables
        private volatile bool deviceConnected;
        private volatile bool deviceInitialised;
        private volatile bool deviceInialising;
        private volatile bool warmingUp;
        private volatile bool zeroInProgress;
        private volatile bool zeroRequired;
        private volatile bool pumpOn;

        // fault and failure status
        private volatile bool errorFlagSet;
        private volatile byte subSysFaults;
        private volatile byte subSysFailures;

        private volatile bool lostCommsFault;
        private volatile int lostCommsCount;

        // misc command and status
        private volatile byte zeroInterval;
        private int txFailedCnt;
        #endregion

        #region New Private Data

        // incoming command requests from the Gas Analyzer HMI
        private volatile bool pumpOnRequest;
        private volatile bool resetRequired;
        private volatile bool autoZeroDisabled;

        #endregion

        #region Public Interface

        #region IConnection
        // return the timer reference object instance 
        public MicroTimer TimeRef
        {
            get { return timeRef; }
        }

        // override so that new device name can be returned
        public string GetName()
        {
            // Fixed display name; it does not depend on the connected port.
            string usbName = "Gas Analyzer Interface";
            return usbName;
        }
        #endregion

        public DeviceConnection()
        {
            // default timeout values, derived from USB base class
            readIntervalTimeout = MAX_NUMBER_RETRIES;
            // Passed to the base SerialConnection read timeouts.
            readTotalTimeout = 100;
        }

        // timer functions used to send Gas Data to interested clients e.g. vehicle emissions control or application
        private void SendData(byte CState, short ival, ushort timestamp)
        {
            GasData_Packet TxPkt = new GasData_Packet(CState,ival,timestamp);

            sendGasData(TxPkt);
        }
        private void SendData(byte CState, ushort uival, ushort timestamp)
        {
            GasData_Packet TxPkt = new GasData_Packet(CState, uival, timestamp);

            sendGasData(TxPkt);
        }
        private void SendData(byte CState, byte MSB, byte LSB, ushort timestamp)
        {
            GasData_Packet TxPkt = new GasData_Packet(CState, MSB, LSB, timestamp);

            sendGasData(TxPkt);
        }
        /// <summary>
        /// Runs every second. It builds the status word from the state flags and sends it, then the
        /// zero countdown.
        /// </summary>
        private void OnTxDataTimedEvent(Object source, ElapsedEventArgs args)
        {
            ushort timestamp = timeRef.GetShortTS();

            // update the gas data status register to latest data validity status
            if ((GasData.Status & 0x0008) != 0 || sendGasData == null)
            {
                GasData.Status = (ushort)(GasData.Status & ~0x0008);      // clear new data bit
                if (GasData.DSM != 0)      // any invalid or alarm data reported in Gas data set 
                {
                    // DSM 0x80 -> 0x0080, 0x40 -> 0x0100, 0x20 -> 0x0200, and any of the low five
                    // bits -> 0x0400. If DSM is zero these bits keep their earlier values.
                    GasData.Status = (GasData.DSM & 0x80) == 0x80
                                    ? (ushort)(GasData.Status | 0x0080)
                                    : (ushort)(GasData.Status & ~0x0080);

                    GasData.Status = (GasData.DSM & 0x40) == 0x40
                                    ? (ushort)(GasData.Status | 0x0100)
                                    : (ushort)(GasData.Status & ~0x0100);

                    GasData.Status = (GasData.DSM & 0x20) == 0x20
                                    ? (ushort)(GasData.Status | 0x0200)
                                    : (ushort)(GasData.Status & ~0x0200);

                    GasData.Status = (GasData.DSM & 0x1F) != 0
                                    ? (ushort)(GasData.Status | 0x0400)
                                    : (ushort)(GasData.Status & ~0x0400);
                }
            }

            // Bits: 0x0001 connected, 0x0002 warming, 0x0004 zeroing, 0x0010 zero required, 0x0020
            // pump on, 0x0040 lost comms, 0x0800 sub-system fault, 0x8000 error flag.
            GasData.Status = deviceConnected ? (ushort)(GasData.Status | 0x0001) : (ushort)(GasData.Status & ~0x0001);
            GasData.Status = zeroRequired ? (ushort)(GasData.Status | 0x0010) : (ushort)(GasData.Status & ~0x0010);
            GasData.Status = zeroInProgress ? (ushort)(GasData.Status | 0x0004) : (ushort)(GasData.Status & ~0x0004);
            GasData.Status = pumpOn ? (ushort)(GasData.Status | 0x0020) : (ushort)(GasData.Status & ~0x0020);
            GasData.Status = warmingUp ? (ushort)(GasData.Status | 0x0002) : (ushort)(GasData.Status & ~0x0002);

            GasData.Status = errorFlagSet ? (ushort)(GasData.Status | 0x8000) : (ushort)(GasData.Status & ~0x8000);
            GasData.Status = subSysFaults != 0 ? (ushort)(GasData.Status | 0x0800) : (ushort)(GasData.Status & ~0x0800);
            GasData.Status = lostCommsFault ? (ushort)(GasData.Status | 0x0040) : (ushort)(GasData.Status & ~0x0040);

            // Failure bits 0,1,2 map to 0x2000, 0x4000, 0x1000. When no failure is set these bits
            // are left as they were, not cleared.
            if (subSysFailures != 0)
            {
                GasData.Status = (subSysFailures & (1 << 0)) == (1 << 0)
                                ? (ushort)(GasData.Status | 0x2000)
                                : (ushort)(GasData.Status & ~0x2000);

                GasData.Status = (subSysFailures & (1 << 1)) == (1 << 1)
                                ? (ushort)(GasData.Status | 0x4000)
                                : (ushort)(GasData.Status & ~0x4000);

                GasData.Status = (subSysFailures & (1 << 2)) == (1 << 2)
                                ? (ushort)(GasData.Status | 0x1000)
                                : (ushort)(GasData.Status & ~0x1000);
            }

            SendData(CSTATE_GAS_STATUS, GasData.Status, timestamp);

            // The countdown is only published while connected, and only counts in GET_DATA or
            // DEVICE_RDY; other states report 0.
            if (deviceConnected)
            {
                if ((currentState == eStateType.GET_DATA) || (currentState == eStateType.DEVICE_RDY))
                {
                    // Stops at zero so the ushort cannot wrap to 65535.
                    if (GasData.GasTimer > 0)
                    {
                        GasData.GasTimer--;
                    }
                    SendData(CSTATE_GAS_ZERO_TIMER, GasData.GasTimer, timestamp);
                }
                else
                {
                    SendData(CSTATE_GAS_ZERO_TIMER, (short)0, timestamp);
                }
            }

        }

        // get status does periodic status to be sent
        private void StatusReqTimerOn(bool requestedState)
        {
            SysStatusReqTmr.Enabled = requestedState;
        }

        // periodic request to get system status
        private void OnStatusReqTimedEvent(Object source, ElapsedEventArgs args)
        {
            // Requests are only sent while the serial link is up, even if the timer stays enabled.
            if (connectionStatus == eConnectionStatus.Running)
            {
                GasSendStatusCmd();
            }
        }

        // get status does periodic status to be sent
        private void SubStatusReqTimerOn(bool requestedState)
        {
            SubStatusReqTmr.Enabled = requestedState;
        }

        // periodic request to get subsystem status
        private void OnSubStatusReqTimedEvent(Object source, ElapsedEventArgs args)
        {
            if (connectionStatus == eConnectionStatus.Running)
            {
                GasSendSubStatusCmd();
            }
        }

        // start initialisation timer used to wait 10 seconds after sending reset power on command
        private void StartInitTimer()
        {
            // One-shot timer. After the reset is acknowledged it waits 10 s, then OnInitTimedEvent
            // sends the first status request.
            InitTmr.Interval = 10000;  // wait 10 sec before checking reset status
            InitTmr.AutoReset = false;
            InitTmr.Enabled = true;
        }

        private void OnInitTimedEvent(Object source, ElapsedEventArgs args)
        {
            // stop timer
            InitTmr.Enabled = false;

            if (connectionStatus == eConnectionStatus.Running)
            {
                InitialiseDevice();
            }
        }

        // periodic timer when the connection with the device comes up
        private void OnLostCommsTimedEvent(Object source, ElapsedEventArgs args)
        {
            // On disconnect all progress is dropped, so the next connection starts again from
            // UNKNOWN with a fresh reset.
            if (connectionStatus != eConnectionStatus.Running)
            {
                // disconnected clear Tx data and wait for comms
                ClearTxData();
                deviceInitialised = false;
                deviceInialising = false;
                deviceConnected = false;
                currentState = eStateType.UNKNOWN;
                LogInfo("Serial Connection has been lost, re-initialise");
                return;
            }

            // if we are in the middle of initialising the device then don't keep re-setting all the time
            if (!deviceInitialised && !deviceInialising)
            {
                // Only UNKNOWN starts a reset here. A reset already sent sets deviceInialising,
                // which blocks a repeat until the device is initialised or the link drops.
                if (currentState == eStateType.UNKNOWN)
                {
                    // its up, and we haven't already initialised the device so initiate reset, then wait 10sec
                    // and initialise communications
                    GasSendResetCmd();
                    LogInfo("Resetting Gas Analyzer");
                    currentState = eStateType.RESET;
                    deviceInialising = true;
                }
            }
            else if (!commsReceived)
            {
                LogInfo(string.Format("Lost Comms to device, resend CMD 0x{0:X2}", txBuffer[0]));
                GasResendLastCmd();           // try to re-send last cmd
                lostCommsCount++;

                // if lost comms count exceeds then reset the comms for a fresh start
                if (lostCommsCount > MAX_NUMBER_RETRIES)
                {
                    // stop status requests
                    StatusReqTimerOn(false);
                    SubStatusReqTimerOn(false);

                    GasSendResetCmd();
                    LogInfo("Comms lost, Resetting Gas Analyzer");
                    currentState = eStateType.RESET;
                    ClearTxData();
                    deviceInitialised = false;
                    deviceInialising = true;
                    deviceConnected = false;
                    lostCommsFault = true;
                    lostCommsCount = 0;
                    return;
                }
            }
            else
            {
                // A reply has arrived since the last send, so the fault and counter are cleared.
                lostCommsFault = false;
                lostCommsCount = 0;
            }
        }

        
		#endregion

        #region private methods
        /// <summary>
        /// Must run once before use. It wires the timers and starts the data and lost-comms timers;
        /// status timers are enabled later by the state machine.
        /// </summary>
        public void Initialise()
        {
            // gas data timer used to send data to clients
            TxDataTmr.Elapsed += new ElapsedEventHandler(OnTxDataTimedEvent);
            TxDataTmr.Interval = 1000; // 1 second;
            TxDataTmr.Enabled = true;

            SysStatusReqTmr.Elapsed += new ElapsedEventHandler(OnStatusReqTimedEvent);
            SysStatusReqTmr.Interval = 5000;

            SubStatusReqTmr.Elapsed += new ElapsedEventHandler(OnSubStatusReqTimedEvent);
            SubStatusReqTmr.Interval = 5000;

            // timer used to signal a loss of comms error
            LostCommsTmr.Elapsed += new ElapsedEventHandler(OnLostCommsTimedEvent);
            LostCommsTmr.Interval = 5000;
            LostCommsTmr.Enabled = true;

            // initialisation timer 
            InitTmr.Elapsed += new ElapsedEventHandler(OnInitTimedEvent);

            ClearTxData();
            deviceInitialised = false;
            deviceInialising = false;
            deviceConnected = false;
            currentState = eStateType.UNKNOWN;
        }
        // initial setup and automatic startup of device
        public void InitialiseDevice()
        {
            GasSendStatusCmd();
            currentState = eStateType.INIT;

            ClearTxData();

            LogInfo("Start serial device initialisation");
        }

        /// <summary>
        /// Two's-complement checksum in the last byte, so all bytes of the frame sum to 0 mod 256.
        /// Example: bytes 0x10,0x01,0x01 give 0xEE, since 0x12 + 0xEE = 0x100. txMessageSize must
        /// be set first.
        /// </summary>
        private void GasSetTxChksum()
        {
            Byte Chksum = 0;

            for (int i = 0; i < txMessageSize - 1; i++)
            {
                Chksum -= txBuffer[i];
            }
            txBuffer[txMessageSize - 1] = Chksum;
        }

        // Tx commands to Gas Analyzer device
        private void GasSendResetCmd()
        {
            GasSendCmd(0x80, 0xAB);
        }
        private void GasSendStatusCmd()
        {
            GasSendCmd(0x10, 0x01);
        }
        private void GasSendSubStatusCmd()
        {
            GasSendCmd(0x80, 0xAA);
        }
        private void GasSendDataCmd(bool turnOn)
        {
            if (turnOn) GasSendCmd(0x80, 0xBC);
            else GasSendCmd(0x80, 0xBD);
        }

        /// <summary>
        /// Frame layout: address, data length, command, params, checksum. The device acknowledges
        /// with command 0xA5.
        /// </summary>
        private void GasSendPumpCmd(bool turnOn)
        {
            txBuffer[0] = 0x80;       // System dest address 
            txBuffer[1] = 3;          // data length
            txBuffer[2] = 0xA5;       // cmd
            txBuffer[3] = 0x01;       // param        
            txBuffer[4] = (turnOn) ? (byte) 0x01 : (byte) 0x00;      // turn pump on
            txBuffer[5] = 0;          // checksum placeholder
            txMessageSize = 6;        // total message size

            GasSetTxChksum();
            SendToGas();
        }
        /// <summary>
        /// 7 byte frame. The checksum goes into txBuffer[6] through GasSetTxChksum; txBuffer[7]
        /// lies beyond the frame and is not sent.
        /// </summary>
        private void GasSendCalibrateCmd()
        {
            txBuffer[0] = 0x80;
            txBuffer[1] = 4;
            txBuffer[2] = 0xA2;
            txBuffer[3] = 0x10;     // Status info - do calibrate
            txBuffer[4] = 0x08;     // Status info - do zero
            txBuffer[5] = 0x2F;     // Status info - 00101111
            txBuffer[7] = 0;
            txMessageSize = 7;      // total message size
            GasSetTxChksum();
            SendToGas();
        }
        /// <summary>
        /// Single-byte command frame of 4 bytes. The reply's command byte, rxData[1], matches cmd
        /// and is what the state machine waits for.
        /// </summary>
        private void GasSendCmd(byte sysId, byte cmd)
        {
            txBuffer[0] = sysId; // System dest address 
            txBuffer[1] = 1;     // data length
            txBuffer[2] = cmd;   // cmd
            txBuffer[3] = 0;     // checksum placeholder
            txMessageSize = 4;   // total message size
            GasSetTxChksum();
            SendToGas();
        }

        private void GasResendLastCmd()
        {
            SendToGas();
        }

        /// <summary>
        /// A successful send marks a reply as outstanding. Failed sends log a warning once every
        /// MAX_TX_SIZE (10) failures, not on each one.
        /// </summary>
        private void SendToGas()
        {
            if (Send(txBuffer, 0, (int)txMessageSize))
            {
                commsReceived = false;
                txFailedCnt = 0;
            }
            else
            {
                txFailedCnt++;
                if (txFailedCnt == MAX_TX_SIZE)
                {
                    LogInfo(string.Format("Warning: Serial Tx Failed: CMD=0x{0:X2}", txBuffer[2]));
                    txFailedCnt = 0;
                }
            }
        }

        /// <summary>
        /// Frames are acted on only when their command byte matches what the current state expects;
        /// others are dropped. In DEVICE_RDY and GET_DATA, pending server requests are also served
        /// when any frame arrives.
        /// </summary>
        private void ProcessRxMessage(Byte[] rxData)
        {
            Byte Cmd = rxData[1];

            switch (currentState)
            {
                default:
                    break;
                case eStateType.RESET:
                    if (Cmd == 0xAB)
                    {
                        // Reset acknowledged. The state stays RESET until OnInitTimedEvent moves
                        // on to INIT.
                        commsReceived = true;
                        LogInfo("Reset activated, starting 10sec delay");
                        StartInitTimer();
                    }
                    break;
                case eStateType.INIT:
                    if (Cmd == 0x01)
                    {
                        commsReceived = true;
                        Byte es1 = rxData[6];
                        Byte es2 = rxData[7];

                        // Error when ES1 is non-zero or either top bit of ES2 is set.
                        errorFlagSet = (es1 == 0) && ((es2 & 0xC0) == 0) ? false : true;
                        if (errorFlagSet)
                        {
                            // After more than MAX_ERROR_CHK (20) error resets it only logs and
                            // stays in INIT, so another status reply is needed to retry.
                            if (systemErrorCnt > MAX_ERROR_CHK)
                            {
                                LogError("Gas Analyzer is continually reporting errors, device maybe faulty");
                                systemErrorCnt = 0;
                            }
                            else
                            {
                                // system error flag send reset again
                                GasSendResetCmd();
                                systemErrorCnt++;
                                LogInfo(string.Format("Gas Analyzer Error Status: ES1=0x{0:X2}, ES2=0x{1:X2}. Reset is active", es1, es2));
                                currentState = eStateType.RESET;
                                ClearTxData();
                                deviceInitialised = false;
                                deviceInialising = true;
                            }
                        }
                        else
                        {
                            // Periodic status requests now poll the device until warm-up ends.
                            StatusReqTimerOn(true);
                            currentState = eStateType.WARMING_UP;
                            LogInfo("Gas Analyzer Warming Up");
                        }
                    }
                    break;
                case eStateType.WARMING_UP:
                    if (Cmd == 0x01)
                    {
                        commsReceived = true;
                        Byte SS1 = rxData[3];
                        warmingUp = (SS1 & 0x08) == 0x08;   // check for warming bit

                        Byte YS1 = rxData[4];
                        zeroRequired = (YS1 & 0x60) != 0;    // check for analyzer gas zeroing

                        // YS1 low five bits are the zero interval in minutes. Example: 0x0A gives
                        // 10 min and a 600 s countdown.
                        if (zeroInterval != (YS1 & 0x1F))    // only change # of zero minutes when requested.
                        {
                            zeroInterval = (byte)(YS1 & 0x1F);
                            GasData.GasTimer = (ushort)((UInt16)zeroInterval * 60);
                        }
                        // robustness: ensure that warming up always needs zeroing
                        if (warmingUp)
                        {
                            LogDebug("Warming Up, Zero Required");
                            zeroRequired = true;
                            break;
                        }

                        if (zeroRequired)
                        {
                            // Polling stops during calibration; the 0xA2 reply switches to
                            // sub-status polling in ZEROING.
                            StatusReqTimerOn(false);
                            GasSendCalibrateCmd();
                            zeroRequired = false;
                            currentState = eStateType.ZEROING;
                            LogInfo("Start Zeroing and Calibration");
                        }
                        else
                        {
                            StatusReqTimerOn(false);
                            // Sub-status polling keeps replies coming in DEVICE_RDY, where server
                            // requests are served, as after zeroing.
                            SubStatusReqTimerOn(true);
                            currentState = eStateType.DEVICE_RDY;
                            deviceInitialised = true;   // now device can be used
                            deviceInialising = false;   // device was already warm so goto ready state
                            zeroInProgress = false;
                            LogInfo("No Warmup required, Device Ready");
                        }
                    }
                    break;
                case eStateType.ZEROING:
                    if (Cmd == 0xAA)
                    {
                        commsReceived = true;
                        subSysFaults = (byte)(rxData[3] & (Byte)0xF0);
                        subSysFailures = (byte)(rxData[5] & (Byte)0x07);

                        // Zeroing is over only when both bytes 4 and 7 of the sub-status are 0.
                        zeroInProgress = (rxData[4] == 0) && (rxData[7] == 0) ? false : true;
                        if (!zeroInProgress)
                        {
                            // SubStatusReqTmr stays enabled here, so sub-status polling continues
                            // in DEVICE_RDY.
                            currentState = eStateType.DEVICE_RDY;
                            LogInfo("Reset Serial Device complete, Device Ready");
                            deviceInitialised = true;
                            deviceInialising = false;
                        }
                    }
                    else if (rxData[1] == 0xA2)
                    {
                        // periodic status is now called rather than one off calibrate response
                        commsReceived = true;
                        SubStatusReqTimerOn(true);
                        LogInfo("Calibrate Response Received, Start Subsystem Status requests");
                    }
                    break;
                case eStateType.DEVICE_RDY:
                    if (Cmd == 0x01)
                    {
                        commsReceived = true;
                        Byte es1 = rxData[6];
                        Byte es2 = rxData[7];

                        // Same error rule as in INIT, but here it only reports the error and does
                        // not reset.
                        errorFlagSet = (es1 == 0) && ((es2 & 0xC0) == 0) ? false : true;

                        Byte YS1 = rxData[4];
                        zeroRequired |= ((YS1 & 0x60) != 0);

                        if (zeroInterval != (YS1 & 0x1F))  // when zero timer  changes
                        {
                            zeroInterval = (byte)(rxData[4] & 0x1F);
                            GasData.GasTimer = (ushort)(zeroInterval * 60);  // time = minutes x 60
                        }
                        if (zeroRequired)
                        {
                            StatusReqTimerOn(false);
                            GasSendCalibrateCmd();
                            zeroRequired = false;
                            currentState = eStateType.ZEROING;
                            LogInfo("Start Zeroing and Calibration");
                        }
                    }
                    else if (Cmd == 0xAA)
                    {
                        commsReceived = true;
                        subSysFaults = (byte)(rxData[3] & (Byte)0xF0);
                        subSysFailures = (byte)(rxData[5] & (Byte)0x07);
                    }
                    // process any incoming requests
                    if (pumpOnRequest)
                    {
                        // Status polling continues during pumping; GET_DATA uses it to spot a due
                        // zero.
                        StatusReqTimerOn(true);
                        GasSendPumpCmd(true);
                        currentState = eStateType.START_PUMP;
                        LogInfo("Pump ON Command received");
                    }
                    else if (zeroRequired)
                    {
                        // no more data so start zeroing
                        GasSendCalibrateCmd();
                        zeroRequired = false;
                        currentState = eStateType.ZEROING;
                        LogInfo("Zero Required, Re-start Zero and Calibration");
                    }
                    else if (resetRequired)
                    {
                        GasSendResetCmd();
                        LogInfo("Resetting Gas Analyzer");
                        currentState = eStateType.RESET;
                        ClearTxData();
                        deviceInitialised = false;
                        deviceInialising = true;
                        deviceConnected = false;
                        lostCommsCount = 0;
                        resetRequired = false;
                    }
                    break;
                case eStateType.START_PUMP:
                    if (Cmd == 0xA5)
                    {
                        commsReceived = true;
                        StatusReqTimerOn(true);
                        pumpOn = true;
                        GasSendDataCmd(true);
                        LogInfo("Starting Continous Data Tx");
                        currentState = eStateType.GET_DATA;
                    }
                    break;
                case eStateType.GET_DATA:

                    // process any incoming requests
                    if (resetRequired)
                    {
                        // stop status requests
                        StatusReqTimerOn(false);
                        SubStatusReqTimerOn(false);

                        GasSendResetCmd();
                        LogInfo("Resetting Gas Analyzer");
                        currentState = eStateType.RESET;
                        ClearTxData();
                        deviceInitialised = false;
                        deviceInialising = true;
                        deviceConnected = false;
                        lostCommsCount = 0;
                    }
                    else if (!pumpOnRequest)
                    {
                        GasSendDataCmd(false);
                        LogInfo("Stop Pump Cmd received, Stopping Continous Data Tx");
                        currentState = eStateType.STOP_DATA;
                    }
                    else if (Cmd == 0x01)
                    {
                        commsReceived = true;

                        // process and extract device faults & failures
                        Byte es1 = rxData[6];
                        Byte es2 = rxData[7];

                        errorFlagSet = (es1 == 0) && ((es2 & 0xC0) == 0) ? false : true;

                        // check for zero required based on timer up
                        Byte YS1 = rxData[4];
                        zeroRequired |= (YS1 & 0x60) != 0;

                        if (zeroInterval != (YS1 & 0x1F))  // when zero timer  changes
                        {
                            zeroInterval = (byte)(rxData[4] & 0x1F);
                            GasData.GasTimer = (ushort)(zeroInterval * 60);  // time = minutes x 60
                        }

                        // With auto-zero disabled a due zero is ignored while pumping.
                        // zeroRequired stays set and is acted on once the pump stops.
                        if (zeroRequired && !autoZeroDisabled)
                        {
                            // stop data and wait for response then start zeroing.
                            StatusReqTimerOn(false);
                            // Forces the next status reply to reload the countdown.
                            zeroInterval = 0;
                            GasSendDataCmd(false);
                            LogInfo("Zero required, Stopping Continous Data Tx");
                            currentState = eStateType.STOP_DATA;
                        }
                    }
                    else if (Cmd == 0xAA)
                    {
                        commsReceived = true;
                        // get device state information extract sub status for use in determining sub-system faults
                        subSysFaults = (byte)(rxData[3] & (Byte)0xF0);
                        subSysFailures = (byte)(rxData[5] & (Byte)0x07);
                    }
                    else if (Cmd == 0xBC)
                    {

                        // strip out continuous data and fill in register with latest information
                        Byte length = rxData[2];           // get size of message to extract data with differences per analyser type
                        ushort timestamp = timeRef.GetShortTS();  

                        commsReceived = true;

                        // process and extract information from incomming data 
                        if (length == 13)
                        {
                            GasData.DSM = rxData[3];
                            SendData(CSTATE_CO2, rxData[4], rxData[5], timestamp);      // CO2_H, CO2_L
                            SendData(CSTATE_CO, rxData[6], rxData[7], timestamp);       // CO_H, CO_L
                            SendData(CSTATE_HC, rxData[8], rxData[9], timestamp);       // HC_H, HC_L
                            SendData(CSTATE_O2, rxData[10], rxData[11], timestamp);      // O2_H, O2_L
                            SendData(CSTATE_GAS_PRESSURE, rxData[12], rxData[13], timestamp); //Press_H, Press_L
                            SendData(CSTATE_GAS_TEMPERATURE, rxData[14], rxData[15], timestamp); // Temp_H, Temp_L

                            // Tells the next TxData tick to refresh the DSM alarm bits.
                            GasData.Status = (ushort)(GasData.Status | 0x0008);  // a set of new data has been sent to the client device
                        }
                        else if (length > 13)
                        {
                            GasData.DSM = rxData[3];
                            SendData(CSTATE_CO2, rxData[4], rxData[5], timestamp);      // CO2_H, CO2_L
                            SendData(CSTATE_CO, rxData[6], rxData[7], timestamp);       // CO_H, CO_L
                            SendData(CSTATE_HC, rxData[8], rxData[9], timestamp);       // HC_H, HC_L
                            SendData(CSTATE_NOX, rxData[10], rxData[11], timestamp);     // NOX_H, NOX_L
                            SendData(CSTATE_O2, rxData[12], rxData[13], timestamp);      // O2_H, O2_L
                            SendData(CSTATE_GAS_PRESSURE, rxData[14], rxData[15], timestamp); //Press_H, Press_L
                            SendData(CSTATE_GAS_TEMPERATURE, rxData[16], rxData[17], timestamp); // Temp_H, Temp_L

                            GasData.Status = (ushort)(GasData.Status | 0x0008);  // a set of new data has been sent to the client device
                        }
                        else
                        {
                            // An unrecognised length clears the new-data flag, so DSM bits are not
                            // refreshed.
                            GasData.Status = (ushort)(GasData.Status & ~0x0008);
                        }
                    }
                    break;

                case eStateType.STOP_DATA:
                    if (Cmd == 0xBD)
                    {
                        commsReceived = true;
                        GasSendPumpCmd(false);
                        currentState = eStateType.STOP_PUMP;
                        LogInfo("Stopping Pump (OFF)");
                    }
                    break;

                case eStateType.STOP_PUMP:
                    if (Cmd == 0xA5)
                    {
                        commsReceived = true;
                        pumpOn = false;
                        // Set when the stop was caused by a due zero, or by a server zero request
                        // during pumping.
                        if (zeroRequired)
                        {
                            GasSendCalibrateCmd();
                            zeroRequired = false;
                            currentState = eStateType.ZEROING;
                            LogInfo("Re-start Zero and Calibration");
                        }
                        else
                        {
                            currentState = eStateType.DEVICE_RDY;
                            LogInfo("Device Ready, Waiting for Pump command");
                        }
                    }
                    break;
            }
        }
        #endregion

        #region Serial Connection Interface
        // non-blocking function is to be called when work thread is ready to Rx messages from an external source
        protected override int ProcessRxData(byte[] data, int start, int length, object callbackData)
        {
            bool done = true;
            int processed = 0;
            int remain = length;

            while (done && (remain > 0))
            {
                int didx = start + processed;

                int size;
                byte[] message;
                GasMessage.ParseStatus status =
                    GasMessage.Parse(data, didx, remain, out message, out size);

                switch (status)
                {
                    case GasMessage.ParseStatus.InvalidSize:
                        // Thrown to the base read loop. No byte is reported as consumed.
                        throw new ApplicationException("Invalid message size");

                    case GasMessage.ParseStatus.BadSynch:
                        processed += size;        // update
                        done = false;           // no more to process
                        LogInfo("Bad Synch");
                        break;

                    case GasMessage.ParseStatus.BadCrc:
                        done = false; // no more to process
                        processed += size;
                        LogInfo("Bad CRC");
                        break;

                    case GasMessage.ParseStatus.Nack:
                        processed += size;
                        ++rxMessageCount;   // increment # message received
                        // A NAK still proves the device is alive. It is counted but not passed to
                        // the state machine.
                        deviceConnected = true;    // any message received connot be NAK so the device responded so ok
                        done = true; // process next message
                        if (message.Length >= 4)
                        {
                            LogInfo(string.Format("Nak received, data = 0x{0:X2} 0x{1:X2} 0x{2:X2} 0x{3:X2} from Analyzer Device",
                            message[0], message[1], message[2], message[3]));
                        }
                        break;
                    // Partial frame; the remaining bytes stay unconsumed until more data arrives.
                    case GasMessage.ParseStatus.MoreData:
                        done = false; // no more to process
                        break;

                    case GasMessage.ParseStatus.Done:
                        processed += size;
                        ++rxMessageCount;   // increment # message received
                        deviceConnected = true;

                        ProcessRxMessage(message);

                        // callback to owner if OnRecv interface defined
                        if (onRecv != null)
                            onRecv(message, callbackData);

                        done = true;        // process next message

                        break;

                    default:
                        throw new ApplicationException("unknown rx status");
                }
                remain = length - processed;
            }

            return processed;
        }


        // Construct external Gas Anaylyser commmand requests into message packets

        public void ProcessRxServerReq(DynoCAN_Packet RxServerReqMsg)
        {
            byte cmd;

            // only interest in this destination id 
            if ((RxServerReqMsg.DestId == eDeviceId.GAS_INTERFACE) &&
                (RxServerReqMsg.Cmd == DynoCAN_Packet.eCmd.DEVICE_CONTROL_1))
            {

                switch (RxServerReqMsg.Param)
                {
                    case PUMP_CONTROL:
                        // Pump and auto-zero requests read their argument from data[1]; CMD_OFF
                        // and CMD_ON are 1 and 2.
                        cmd = RxServerReqMsg.data[1];
                        LogInfo("Pump Request received");
                        if (cmd == CMD_OFF) pumpOnRequest = false;
                        else if (cmd == CMD_ON) pumpOnRequest = true;
                        break;
                    case CALIBRATE_CONTROL:
                        zeroRequired = true;
                        LogInfo("Zero Analyser request received");
                        break;
                    case RESET_CONTROL:
                        resetRequired = true; 
                        LogInfo("Reset Analyser request received");
                        break;
                    case AUTOZERO_CONTROL:
                        cmd = RxServerReqMsg.data[1];
                        if (cmd == CMD_OFF)
                        {
                            // CMD_OFF turns off the "disabled" flag, so it enables auto-zero.
                            autoZeroDisabled = false;
                            LogInfo("Auto Zeroing Enabled Request received");
                        }
                        else if (cmd == CMD_ON)
                        {
                            autoZeroDisabled = true;
                            LogInfo("Auto Zeroing Disabled Request received");
                        }
                        break;
                    default:
                        throw new ApplicationException("Unknown Gas Analyser command recieved");
                }
            }
        }

        protected override void ProcessTxData(byte[] data, int start, int length, object callbackData)
        {
            // Oversized frames are only logged; the callback still receives them.
            if (length > 64)
            {
                LogInfo(string.Format("Tx size too large: Length= {0:D} bytes", length));
            }

            // callback to owner if Ontx interface defined
            if (onSend != null)
                onSend(data, start, length, callbackData);
        }

        /// <summary>
        /// Clears the whole status word, including the DSM and failure bits that only update on
        /// change.
        /// </summary>
        void ClearTxData()
        {
            GasData.DSM = 0;                             
            GasData.Status = 0;                       
        }

        #region IConnection

        // prefix with IConnection because fields are already public in base class
        eConnectionStatus IConnection.GetStatus() { return base.GetStatus(); }
        eConnectionType IConnection.GetConnectionType() { return base.GetConnectionType(); }
        int IConnection.GetRxByteCount(bool reset) { return base.GetRxByteCount(reset); }
        int IConnection.GetTxByteCount(bool reset) { return base.GetTxByteCount(reset); }
        int IConnection.GetRxMessageCount(bool reset) { return base.GetRxMessageCount(reset); }
        int IConnection.GetTxMessageCount(bool reset) { return base.GetTxMessageCount(reset); }
        int IConnection.GetRxErrorCount(bool reset) { return base.GetRxErrorCount(reset); }
        int IConnection.GetTxErrorCount(bool reset) { return base.GetTxErrorCount(reset); }

        #endregion
        #endregion
    }
}
