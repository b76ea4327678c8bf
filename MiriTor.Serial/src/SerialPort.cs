/*
 * Configures and drives a serial device through an INativeSerialPort, holding its settings in a
 * Config object that can be built in code or read from a key/value file. Open picks a native port
 * type from the port name, then applies the settings to the device control block in SetupPort.
 * Setting a config property while the port is open re-applies the settings at once, and changing
 * the port name also closes and reopens the device. Reads and writes are handed to one overlapped
 * reader and one overlapped writer, with a stop event and a timeout.
 */
using System;
using System.Collections.Generic;
using MiriTor.Win32;
using System.ComponentModel;
using MiriTor.Utilities;
using System.IO;
using System.Threading;
using MiriTor.IO;

namespace MiriTor.Serial
{
    /// <summary>
    /// Device-independent parity choice; SetupPort maps each member to the matching Win32 parity
    /// value, and any parity other than None also turns on parity checking in the DCB.
    /// </summary>
    public enum Parity : byte
    {
        None = 0,
        Odd = 1,
        Even = 2,
        Mark = 3,
        Space = 4,
    }

    /// <summary>
    /// These values are never written to the device as they stand: SetupPort maps each member to a
    /// Win32 stop-bit constant, and any value it does not recognise falls back to one stop bit.
    /// </summary>
    public enum StopBits : byte
    {
        One = 0,        // 1.0 stop bits
        OnePointFive = 1, // 1.5 stop bits
        Two = 2,       // 2.0 stop bits
    }

    /// <summary>
    /// Each member's value equals its bit count, so SetupPort casts it straight into the DCB
    /// ByteSize field.
    /// </summary>
    public enum DataBits : byte
    {
        Seven = 7,  // Seven data bits 
        Eight = 8,  // Eight data bits 
    }

    /// <summary>
    /// SetupPort first clears every flow-control flag in the DCB and then sets only the flags for
    /// the chosen member, so switching from one handshake to another leaves nothing of the old one
    /// behind.
    /// </summary>
    public enum Handshake : byte
    {
        None = 0,  //No flow control used in either direction
        RequestToSend = 1, //RTS/CTS flow control signals used in both directions 
        RequestToSendXOnXOff = 2, //RTS/CTS and XON\XOFF flow control signals used in both directions 
        XOnXOff = 3, //XON\XOFF flow control characters used in both directions 
    }

    
    /// <summary>
    /// SerialPort uses only this interface to reach the device, except for the FTDI-specific calls
    /// to GetDeviceSerial and ResetDevice, which need a cast to FTDI_SerialPort.
    /// </summary>
    public interface INativeSerialPort : IOverlapped, IDisposable
    {
        bool IsOpen { get; }
        DCB CommState { get; set; }
        COMMTIMEOUTS CommTimeouts { get; set; }
        CommEvents CommMask { get; set; }
        ModemStatus ModemStatus { get; }
        int GetLastWin32Error();
        void Close();        
        bool Read(byte[] buffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead);
        bool Write(byte[] buffer, uint numberOfBytesToWrite, out uint numberOfBytesWritten);
        void ClearCommError(out CommErrors errors, out COMSTAT comstat);
        void ClearCommError(out CommErrors errors);
        void ClearCommError();        
        void PurgeComm(PurgeFlags purgeFlags);
        void EscapeCommFunction(EscapeFunction dwFunc);        
        void SetupComm(uint rxBufferSize, uint txBufferSize);        
        void SetBreak(bool bOn);
        void SetRTS(bool bOn);
        void WaitCommEvent(out CommEvents dwEvent, IntPtr lpOverlapped);
        void WaitCommEvent(out CommEvents dwEvent);
    }

    public class SerialPort
    {
        #region Subtypes
        /// <summary>
        /// Plain settings holder; changing its fields directly does not reach an open device,
        /// because only the SerialPort setters and SetConfig re-apply settings.
        /// </summary>
        public class Config
        {
            public string portName = "Com1";
            public int baudRate = 9600;
            public Parity parity = Parity.None;
            public DataBits dataBits = DataBits.Eight;
            public StopBits stopBits = StopBits.One;
            public Handshake handshake = Handshake.None;
            /// <summary>
            /// These two read timings are filled in by ReadFromDictionary, but SetupPort does not
            /// apply them; SetReadTimeouts is the call that changes the device's read timeouts.
            /// </summary>
            public int readIntervalTime = 0;
            public int readTotalTime = 0;

            public Config() { }

            public Config(string portName)
            {
                this.portName = portName;
            }

            public Config(string portName, int baudRate)
            {
                this.portName = portName;
                this.baudRate = baudRate;
            }

            static public Config ReadFromFile(string file)
            {
                // A missing file is reported as an ArgumentException, the same exception type used
                // for bad values, so callers catch one type for every config problem.
                if (!File.Exists(file)) throw new ArgumentException(string.Format("Config file '{0}' not found", file));                
                Dictionary<string, string> dict = Parser.ParseDictFile(file, false);
                return ReadFromDictionary(dict);
            }
            /// <summary>
            /// Only Serial_Port is required; every other key is optional, and a key that is missing
            /// or has an empty value leaves the Config default in place. Any value that is present
            /// but can't be read throws, so a partly valid file never yields a Config.
            /// </summary>
            static public Config ReadFromDictionary(Dictionary<string, string> dict)
            {
                string s;
                dict.TryGetValue("Serial_Port", out s);
                // The port name is checked only for being non-empty here; whether the name is
                // usable is decided later, when OpenPort tries each port parser.
                if (string.IsNullOrEmpty(s)) throw new ArgumentException("Serial_Port tag not found");
                Config cfg = new Config(s);
                if (dict.TryGetValue("Serial_Baud_Rate", out s) && !string.IsNullOrEmpty(s))                
                {
                    // int.TryParse writes 0 into the field when it fails, but the exception that
                    // follows means that Config is never returned.
                    if (!int.TryParse(s, out cfg.baudRate)) throw new ArgumentException(string.Format("SERIAL_BAUD_RATE '{0}' is not valid", s));                    
                }
                if (dict.TryGetValue("Serial_Handshake", out s) && !string.IsNullOrEmpty(s))                
                {
                    // Values are upper-cased before matching, so for example "rts" becomes "RTS"
                    // and selects RequestToSend, just as "RTS_CTS" would.
                    string hsks = s.ToUpper();
                    switch (hsks)                    
                    {
                        case "N":
                        case "NONE": cfg.handshake = Handshake.None; break;
                        case "RTS":
                        case "RTS_CTS": cfg.handshake = Handshake.RequestToSend; break;
                        case "XON":
                        case "XON_XOFF": cfg.handshake = Handshake.XOnXOff; break;
                        case "RTS_XON":
                        case "RTS_XON_XOFF": cfg.handshake = Handshake.RequestToSendXOnXOff; break;
                        default: throw new ArgumentException(string.Format("SERIAL_HANDSHAKE '{0}' not recognised",s));                        
                    }
                }
                if (dict.TryGetValue("Serial_Parity", out s) && !string.IsNullOrEmpty(s))                
                {
                    string strs = s.ToUpper();
                    switch (strs)                    
                    {
                        case "N":
                        case "NONE": cfg.parity = Parity.None; break;
                        case "O":
                        case "ODD": cfg.parity = Parity.Odd; break;
                        case "E":
                        case "EVEN": cfg.parity = Parity.Even; break;
                        case "M":
                        case "MARK": cfg.parity = Parity.Mark; break;
                        case "S":
                        case "SPACE": cfg.parity = Parity.Space; break;
                        default: throw new ArgumentException(string.Format("SERIAL_PARITY '{0}' not recognised", s));                            
                    }
                }
                if (dict.TryGetValue("Serial_Data_Bits", out s) && !string.IsNullOrEmpty(s))                
                {
                    switch (s.ToUpper())                    
                    {
                        case "7": cfg.dataBits = DataBits.Seven; break;
                        case "8": cfg.dataBits = DataBits.Eight; break;
                        default: throw new ArgumentException(string.Format("SERIAL_DATA_BITS '{0}' not recognised", s));
                    }
                }
                if (dict.TryGetValue("Serial_Stop_Bits", out s) && !string.IsNullOrEmpty(s))
                {
                    switch (s.ToUpper())                    
                    {
                        case "1": cfg.stopBits = StopBits.One; break;
                        // Stop bits are matched as exact text, so "1.5" selects OnePointFive but
                        // "1.50" or " 2" throws.
                        case "1.5": cfg.stopBits = StopBits.OnePointFive; break;
                        case "2": cfg.stopBits = StopBits.Two; break;
                        default: throw new ArgumentException(string.Format("SERIAL_STOP_BITS '{0}' not recognised",s));                        
                    }
                }
                if (dict.TryGetValue("Serial_Read_Interval", out s) && !string.IsNullOrEmpty(s))                
                {
                    if (!int.TryParse(s, out cfg.readIntervalTime)) throw new ArgumentException(string.Format("SERIAL_READ_INTERVAL '{0}' is not valid",s));                    
                }
                if (dict.TryGetValue("Serial_Read_Time", out s) && !string.IsNullOrEmpty(s))                
                {
                    if (!int.TryParse(s, out cfg.readTotalTime)) throw new ArgumentException(string.Format("SERIAL_READ_TIME '{0}' is not valid", s));
                }
                return cfg;
            }
        }        
        #endregion Subtypes

        /// <summary>
        /// The constructor that takes a Config keeps the caller's instance itself, not a copy, so
        /// later changes to its fields through the caller's reference also change this port's
        /// settings without re-applying them.
        /// </summary>
        Config config;
        #region Config Properties
        public string PortName
        {
            get { return config.portName; }
            // Only the port name passes true, because a new name needs a different device handle;
            // every other setting can be applied to the handle that is already open.
            set { config.portName = value; ConfigChanged(true); }
        }
        public int BaudRate
        {
            get { return config.baudRate; }
            set { config.baudRate = value; ConfigChanged(false); }
        }
        public Parity Parity
        {
            get { return config.parity; }
            set { config.parity = value; ConfigChanged(false); }
        }
        public StopBits StopBits
        {
            get { return config.stopBits; }
            set { config.stopBits = value; ConfigChanged(false); }
        }
        public DataBits DataBits
        {
            get { return config.dataBits; }
            set { config.dataBits = value; ConfigChanged(false); }
        }
        public Handshake Handshake
        {
            get { return config.handshake; }
            set { config.handshake = value; ConfigChanged(false); }
        }
        #endregion Config Properties

        /// <summary>
        /// Stays null until the first Open; Close leaves the closed object here, and the next
        /// OpenPort disposes of it before making a new one.
        /// </summary>
        INativeSerialPort port = null;
        #region Overlapped Read and Write classes
        /// <summary>
        /// One reader and one writer serve every Read and Write call on this port, for the whole
        /// life of this object.
        /// </summary>
        Win32.OverlappedReader Reader = new OverlappedReader();
        Win32.OverlappedWriter Writer = new OverlappedWriter();
        #endregion

        #region Public Properties
        /// <summary>
        /// Being non-null is not enough, because a port that has been closed stays assigned until
        /// OpenPort replaces it.
        /// </summary>
        public bool IsOpen { get { return (port != null && port.IsOpen); } }
        public INativeSerialPort NativePort { get { return port; } }
        #endregion Public Properties

        #region Constructors
        public SerialPort()
        {
            config = new Config();
        }
        public SerialPort(Config config)
        {
            this.config = config;
        }
        public SerialPort(string portName)
        {
            config = new Config(portName);
        }
        public SerialPort(string portName, int baudRate)
        {
            config = new Config(portName, baudRate);
        }
        /// <summary>
        /// Closes a device that is still open when the object is collected, so its handle is
        /// released even if Close was never called.
        /// </summary>
        ~SerialPort()
        {
            if (IsOpen) Close();
        }
        #endregion Constructors

        #region Public Methods
        public void SetConfig(Config cfg)
        {
            // The name is compared by exact text, so changing "Com1" to "COM1" counts as a new
            // port and causes a close and reopen while open.
            string oldName = config.portName;
            config = cfg;
            ConfigChanged(oldName != config.portName);
        }
        /// <summary>
        /// Opens current port with current config
        /// </summary>
        /// <exception cref="System.ArgumentException">If a device has not been configured or specified</exception>
        /// <exception cref="System.ArgumentException">If specified open failed</exception>
        /// <exception cref="System.InvalidOperationException">If port is already open</exception>
        public bool Open()
        {
            // Always returns true; any failure comes out as an exception from OpenPort or
            // SetupPort.
            OpenPort();
            SetupPort();
            return true;
        }

        /// <summary>
        /// Closes Port
        /// </summary>
        public void Close()
        {
            // Calling this when the port was never opened, or is already closed, does nothing.
            if (IsOpen) port.Close();
        }

        /// <summary>
        /// Valid until new SetCommState or new overlapped i/o call
        /// </summary>
        public void SetReadTimeouts(int interval, int multiplier, int totalConstant)
        {
            // Reads the current timeouts and writes them back with only the read fields changed,
            // so the write timeouts stay as they were. Each int is cast to uint, so -1 becomes
            // 0xFFFFFFFF.
            COMMTIMEOUTS config = port.CommTimeouts;
            config.ReadIntervalTimeout = (uint)interval;
            config.ReadTotalTimeoutMultiplier = (uint)multiplier;
            config.ReadTotalTimeoutConstant = (uint)totalConstant;
            port.CommTimeouts = config;
        }
        /// <summary>
        /// Valid until new SetCommState or new overlapped i/o call
        /// </summary>
        public void SetWriteTimeouts(int multiplier, int totalConstant)
        {
            COMMTIMEOUTS config = port.CommTimeouts;
            config.WriteTotalTimeoutMultiplier = (uint)multiplier;
            config.WriteTotalTimeoutConstant = (uint)totalConstant;
            port.CommTimeouts = config;
        }
        /// <summary>
        /// Ovelapped Read from port
        /// </summary>
        /// <returns>IOStatus</returns>
        /// <exception cref="System.InvalidOperationException">If serial port is closed</exception>
        public IOStatus Read(byte[] buffer, int offset, int nBytes, out int nRead, WaitHandle stopEvent, int timeoutMS)
        {
            if (!IsOpen) throw new System.InvalidOperationException("Port is closed");
            // Returns the reader's IOStatus as it stands; nRead reports how many bytes arrived
            // even when the status is not success.
            return Reader.Read(port, buffer, offset, nBytes, out nRead, stopEvent, timeoutMS);
        }
        /// <summary>
        /// Overlapped write to port
        /// </summary>
        /// <returns>IOStatus</returns>
        /// <exception cref="System.InvalidOperationException">If serial port is closed</exception>
        public IOStatus Write(byte[] buffer, int offset, int nBytes, out int nWritten, WaitHandle stopEvent, int timeoutMS)
        {
            if (!IsOpen) throw new System.InvalidOperationException("Port is closed");
            return Writer.Write(port, buffer, offset, nBytes, out nWritten, stopEvent, timeoutMS);
        }
        public byte[] GetDeviceSerial()
        {
            // Only FTDI devices report a serial number; for any other port type, and for a port
            // that has not been opened, this returns null.
            if (port is FTDI_SerialPort) return ((FTDI_SerialPort)port).GetDeviceSerial();
            return null;
        }
        /// <summary>
        /// Puts the TX line into the break state (On) or clears it (Off)
        /// </summary>
        public void SetBreak(bool On)
        {
            if (IsOpen) port.SetBreak(On);
        }
        #endregion Public Methods

        #region Private Methods
        private void ThrowLastPortError()
        {
            int lastError = port.GetLastWin32Error();
            throw new Win32Exception(lastError);
        }
        private void OpenPort()
        {
            if (IsOpen) throw new InvalidOperationException("Port is already open");
            // Disposes of the earlier native port, which must be closed at this point, so its
            // handle is released before a new one is made.
            if (port != null)
            {
                port.Dispose();
                port = null;
            }
            // Names are tried as a native COM port first, then as a device path, then as an FTDI
            // device. A name that no parser accepts ends in an ArgumentException and leaves the port null.
            if (NativeSerialPort.ParseName(config.portName))
            {
                port = NativeSerialPort.Open(config.portName);
            }
            else if (PathSerialPort.ParseName(config.portName))
            {
                port = PathSerialPort.Open(config.portName);
            }
            else if (FTDI_SerialPort.ParseName(config.portName))
            {
                // The FTDI device is reset straight after opening, before SetupPort applies any
                // settings to it.
                port = FTDI_SerialPort.Open(config.portName);
                ((FTDI_SerialPort)port).ResetDevice();
            }
            else
            {
                throw new ArgumentException(string.Format("Serial device {0} is invalid", config.portName));
            }
        }
        /// <summary>
        /// When the port is closed this does nothing, and the new settings take effect at the next
        /// Open. When it is open, a new name needs a fresh handle before SetupPort can run.
        /// </summary>
        private void ConfigChanged(bool newPort)
        {
            if (IsOpen)
            {
                if (newPort)
                {
                    Close();
                    OpenPort();
                }                
                SetupPort();
            }    
        }
        private void SetupPort()
        {
            // Clears any pending error state before the current DCB is read back from the device.
            port.ClearCommError();

            // set device control block
            DCB dcb = port.CommState;

            // Port settings
            dcb.Flags &= ~DCBFlags.fAbortOnError; // Keep going after comm errors
            // The int baud rate is cast to uint with no range check, so a negative value becomes a
            // very large rate and is left for the device to reject.
            dcb.BaudRate = (uint)config.baudRate; // baud rate 
            dcb.Flags &= ~DCBFlags.fParity;       // Disable parity checking

            // Set parity and parity check
            switch (config.parity)
            {
                case Parity.Even: dcb.Parity = Win32.Parity.EVEN; break;
                case Parity.Odd: dcb.Parity = Win32.Parity.ODD; break;
                case Parity.Mark: dcb.Parity = Win32.Parity.MARK; break;
                case Parity.Space: dcb.Parity = Win32.Parity.SPACE; break;
                case Parity.None:
                default: dcb.Parity = Win32.Parity.NONE; break;
            }
            // The parity-check flag was cleared above and is set again only here, so choosing None
            // always turns parity checking off.
            if (dcb.Parity != Win32.Parity.NONE) dcb.Flags |= DCBFlags.fParity;

            // Byte Size            
            dcb.ByteSize = (byte)config.dataBits;

            // Stop Bits
            switch (config.stopBits)
            {
                case StopBits.Two:
                    dcb.StopBits = Win32.StopBits.TWO;
                    break;                
                case StopBits.OnePointFive:
                    dcb.StopBits = Win32.StopBits.ONE5;
                    break;
                default:
                case StopBits.One:
                    dcb.StopBits = Win32.StopBits.ONE;
                    break;
            }

            // Handshaking
            dcb.Flags &= ~DCBFlags.fDtrControl;    // Clear DTR control mode
            dcb.Flags &= ~DCBFlags.fRtsControl;    // Clear RTS control mode
            dcb.Flags &= ~DCBFlags.fOutxCtsFlow;   // Disable CTS output flow control
            dcb.Flags &= ~DCBFlags.fOutxDsrFlow;   // Disable DSR output flow control
            dcb.Flags &= ~DCBFlags.fDsrSensitivity; // Ignore DSR state when receiving
            dcb.Flags &= ~(DCBFlags.fOutX | DCBFlags.fInX); // Disable XON/XOFF in both directions
            dcb.Flags &= ~DCBFlags.fErrorChar;     // Disable error character replacement
            switch (config.handshake)
            {
                case Handshake.RequestToSend:
                    // RTS is raised and dropped by the driver as a handshake line, and output
                    // waits on CTS.
                    dcb.Flags |= DCBFlags.fRtsControl_HANDSHAKE | DCBFlags.fOutxCtsFlow;
                    break;
                case Handshake.RequestToSendXOnXOff:
                    dcb.Flags |= DCBFlags.fRtsControl_HANDSHAKE | DCBFlags.fOutxCtsFlow | DCBFlags.fOutX | DCBFlags.fInX;
                    break;
                case Handshake.XOnXOff:
                    dcb.Flags |= DCBFlags.fOutX | DCBFlags.fInX;
                    break;
                case Handshake.None:
                default:
                    break;
            }
            

            // sanity check 
            port.ClearCommError();

            // Set device control block
            port.CommState = dcb;
        }
        #endregion Priavte Methods
    }
}
