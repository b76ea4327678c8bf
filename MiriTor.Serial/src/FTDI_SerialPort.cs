/*
 * Wraps an FTDI USB serial device, driven through the FTD2XX native library, as a serial port
 * object. The static helpers parse a name of the form "ftdi,SERIAL|DESCRIPTION|LOCATION,value",
 * open the device with FT_W32_CreateFile and pass the returned int handle to the protected
 * constructor. Other static helpers list the attached devices. Instance members forward to two
 * kinds of native call: FT_W32_* calls, whose false result becomes a Win32Exception, and FT_*
 * calls, whose non-OK FT_STATUS becomes an FT_EXCEPTION. Most members read the handle through
 * hOpenFile, so once Close or Dispose has reset it to -1 they throw InvalidOperationException
 * instead of calling the driver.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using MiriTor.Win32;

namespace MiriTor.Serial
{
    /// <summary>
    /// Instances come from the static Open methods, or from a subclass, since the constructor is
    /// protected. Each instance owns one driver handle until Close or Dispose releases it.
    /// </summary>
    public class FTDI_SerialPort : INativeSerialPort, IOverlapped, IDisposable
    {
        /// <summary>
        /// Open-mode bits. One of them is ORed into the dwAttrsAndFlags argument of
        /// FT_W32_CreateFile, next to the overlapped flag, and decides whether the first argument
        /// is matched as a serial number, a description or a location.
        /// </summary>
        public const uint FT_OPEN_BY_SERIAL_NUMBER = 0x00000001;
        public const uint FT_OPEN_BY_DESCRIPTION = 0x00000002;
        public const uint FT_OPEN_BY_LOCATION = 0x00000004;
        /// <summary>
        /// FT_W32_CreateFile returns this value on failure, and hFile holds it while the port is
        /// closed. IsOpen compares hFile against it.
        /// </summary>
        private const int INVALID_FT_HANDLE = -1;

        #region Enums & Structs

        /// <summary>
        /// Bit flags that FT_GetStatus reports in eventStatus. Several can be set at once; for
        /// example, 5 means RXCHAR plus LINE_STATUS.
        /// </summary>
        [Flags]
        public enum FT_EVENT : uint
        {
            EVENT_RXCHAR = 1,
            EVENT_MODEM_STATUS = 2,
            EVENT_LINE_STATUS = 4
        }

        /// <summary>
        /// The values are implicit, so member order fixes the numbers the driver returns:
        /// DEVICE_232BM is 0 and DEVICE_X_SERIES is 9. Reordering the members would misread the
        /// chip type.
        /// </summary>
        public enum FT_DEVICE
        {
            DEVICE_232BM,
            DEVICE_232AM,
            DEVICE_100AX,
            DEVICE_UNKNOWN,
            DEVICE_2232C,
            DEVICE_232R,
            DEVICE_2232H,
            DEVICE_4232H,
            DEVICE_232H,
            DEVICE_X_SERIES
        }

        /// <summary>
        /// Every FT_* import returns this code. OK is 0 and the other values follow declaration
        /// order, so inserting or moving a member would misread driver results. ThrowFTFail treats
        /// anything other than OK as a failure.
        /// </summary>
        public enum FT_STATUS
        {
            OK, // No Error
            INVALID_HANDLE,
            DEVICE_NOT_FOUND,
            DEVICE_NOT_OPENED,
            IO_ERROR,
            INSUFFICIENT_RESOURCES,
            INVALID_PARAMETER,
            INVALID_BAUD_RATE,
            DEVICE_NOT_OPENED_FOR_ERASE,
            DEVICE_NOT_OPENED_FOR_WRITE,
            FAILED_TO_WRITE_DEVICE,
            EEPROM_READ_FAILED,
            EEPROM_WRITE_FAILED,
            EEPROM_ERASE_FAILED,
            EEPROM_NOT_PRESENT,
            EEPROM_NOT_PROGRAMMED,
            INVALID_ARGS,
            NOT_SUPPORTED,
            OTHER_ERROR
        }

        /// <summary>
        /// A secondary error kind used only when building exception messages. FT_EXCEPTION always
        /// passes NO_ERROR.
        /// </summary>
        enum FT_ERROR
        {
            NO_ERROR,
            INCORRECT_DEVICE,
            INVALID_BITMODE,
            BUFFER_SIZE
        }

        /// <summary>
        /// Purge selectors for FT_Purge. They can be combined; 3 clears both the receive and the
        /// transmit buffers.
        /// </summary>
        [Flags]
        public enum FT_PURGE : uint
        {
            PURGE_RX = 1,
            PURGE_TX = 2
        }

        public enum FT_LIST_FLAGS : uint
        {
            LIST_NUMBER_ONLY = 0x80000000, // Flags.
            LIST_BY_INDEX = 0x40000000,
            LIST_ALL = 0x20000000
        }

        /// <summary>
        /// One entry of GetDeviceList's result. The numeric fields are filled through ref arguments
        /// to FT_GetDeviceInfoDetail, and the two strings are decoded from the driver's
        /// NUL-terminated byte buffers.
        /// </summary>
        public class FT_DEVICE_INFO_NODE
        {
            public uint Flags;
            public FT_DEVICE Type;
            public uint ID;
            public uint LocId;
            public string SerialNumber;
            public string Description;
            public IntPtr ftHandle;
        }

        public enum FT_DRIVER_TYPE_
        {
            DRIVER_TYPE_D2XX = 0,
            DRIVER_TYPE_VCP = 1
        }

        #endregion
        #region File Open

        /// <summary>
        /// String overload: the serial number or description is passed as text, and the FT_OPEN_BY
        /// bit in dwAttrsAndFlags says which. Returns an int handle, or -1 on failure.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        public static extern int FT_W32_CreateFile(string NameOrDescription, // File name or port name
            FileAccess dwAccess, // Acces
            FileShare dwShareMode, // File share mode
            IntPtr lpSecurityAttributes, // SD
            CreationDisposition dwCreate, // how to create
            uint dwAttrsAndFlags, // file attributes
            IntPtr hTemplate); // handle to template file

        /// <summary>
        /// Same entry point, but the first argument is a number; it is used together with
        /// FT_OPEN_BY_LOCATION.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        public static extern int FT_W32_CreateFile(uint Location, // File name or port name
            FileAccess dwAccess, // Acces
            FileShare dwShareMode, // File share mode
            IntPtr lpSecurityAttributes, // SD
            CreationDisposition dwCreate, // how to create
            uint dwAttrsAndFlags, // file attributes
            IntPtr hTemplate); // handle to template file

        /// <summary>
        /// Close ignores this result.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        public static extern bool FT_W32_CloseHandle(int ftHandle);
        #endregion
        #region File I/O

        /// <summary>
        /// [Out] has the marshaler copy the bytes the driver received back into the managed array.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        public static extern bool FT_W32_ReadFile(
            int hFile,								// Handle to a file
            [Out] byte[] lpBuffer,							// Data buffer
            uint nNumberOfBytesToRead,				// Number of bytes to read
            out uint lpNumberOfBytesRead,			// Number of bytes read
            IntPtr lpOverlapped						// Overlapped	
            );

        /// <summary>
        /// IntPtr form, used with an OVERLAPPED pointer. The buffer must stay at a fixed address
        /// until the operation completes, which a managed array the GC may move does not guarantee.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        public static extern bool FT_W32_ReadFile(
            int hFile,								// Handle to a file
            IntPtr lpBuffer,						// Data buffer
            uint numberOfBytesToRead,				// Number of bytes to read
            out uint lpNumberOfBytesRead,			// Number of bytes read
            IntPtr lpOverlapped						// Overlapped	
            );

        [DllImport("FTD2XX.dll")]
        public static extern bool FT_W32_WriteFile(
            int hFile,								// Handle to a file
            byte[] buffer,							// Data buffer
            uint numberOfBytesToWrite,				// Number of bytes to write
            out uint numberOfBytesWritten,			// Number of bytes written
            IntPtr lpOverlapped						// Overlapped
            );

        [DllImport("FTD2XX.dll")]
        public static extern bool FT_W32_WriteFile(
            int hFile,								// Handle to a file
            IntPtr lpBuffer,						// Data buffer
            uint numberOfBytesToWrite,				// Number of bytes to write
            out uint numberOfBytesWritten,			// Number of bytes written
            IntPtr lpOverlapped						// Overlapped
            );

        /// <summary>
        /// Returns the byte count of an overlapped read or write. With bWait true it blocks until
        /// the operation finishes.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        public static extern bool FT_W32_GetOverlappedResult(
            int hFile,								// Handle to a file
            IntPtr lpOverlapped,					// Handle to the Overlapped
            out uint numberOfBytesTransferred,		// Read/Written bytes
            bool bWait								// wait
            );

        [DllImport("FTD2XX.dll")]
        public static extern bool FT_W32_EscapeCommFunction(
            int ftHandle,								// Port.
            EscapeFunction dwFunc						// Escape flags.
            );

        [DllImport("FTD2XX.dll")]
        public static extern bool FT_W32_GetCommModemStatus(
            int ftHandle,								// Port.
            out ModemStatus lpdwStat					// Modem status flags.
            );

        [DllImport("FTD2XX.dll")]
        public static extern bool FT_W32_SetupComm(int hFile,
            uint dwReadBufferSize, uint dwWriteBufferSize);

        [DllImport("FTD2XX.dll")]
        public static extern bool FT_W32_GetCommState(int hFile, out DCB pDcb);

        [DllImport("FTD2XX.dll")]
        public static extern bool FT_W32_SetCommState(int hFile, ref DCB lpDcb);

        [DllImport("FTD2XX.dll")]
        public static extern bool FT_W32_GetCommTimeouts(int hFile,
            out COMMTIMEOUTS lpCommTimeouts);

        [DllImport("FTD2XX.dll")]
        public static extern bool FT_W32_SetCommTimeouts(int hFile,
            ref COMMTIMEOUTS lpCommTimeouts);

        [DllImport("FTD2XX.dll")]
        public static extern bool FT_W32_PurgeComm(int hFile, PurgeFlags purgeFlags);

        [DllImport("FTD2XX.dll")]
        public static extern bool FT_W32_ClearCommError(int hFile,
            out CommErrors lpErrors, out COMSTAT lpStat);

        [DllImport("FTD2XX.dll")]
        public static extern bool FT_W32_SetCommBreak(int hFile);

        [DllImport("FTD2XX.dll")]
        public static extern bool FT_W32_ClearCommBreak(int hFile);

        [DllImport("FTD2XX.dll")]
        public static extern bool FT_W32_SetCommMask(int hFile, CommEvents dwMask);

        [DllImport("FTD2XX.dll")]
        public static extern bool FT_W32_GetCommMask(int hFile, out CommEvents dwMask);

        [DllImport("FTD2XX.dll")]
        public static extern bool FT_W32_WaitCommEvent(int hFile,
            out CommEvents dwEvent, IntPtr lpOverlapped);

        /// <summary>
        /// Takes the port handle and returns the driver's last error code for that handle.
        /// ThrowWin32Fail builds its Win32Exception from this code.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        public static extern int FT_W32_GetLastError(int hFile);

        [DllImport("FTD2XX.dll")]
        public static extern bool FT_W32_CancelIo(int hFile);

        #endregion

        #region FT_XYZ

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_GetLibraryVersion(out uint version);

        /// <summary>
        /// Builds the driver's internal device list and reports how many entries it holds. The
        /// index passed to FT_GetDeviceInfoDetail refers to this list, so this call has to come
        /// first.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_CreateDeviceInfoList(out uint numdevs);

        /// <summary>
        /// serialnumber and description are buffers the caller allocates; the driver writes
        /// NUL-terminated text into them. GetDeviceList sizes them at 16 and 64 bytes.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_GetDeviceInfoDetail(uint index,
        ref uint flags, ref FT_DEVICE chiptype, ref uint id, ref uint locid,
        byte[] serialnumber, byte[] description, ref IntPtr ftHandle);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_GetDeviceInfo(int ftHandle,
            out FT_DEVICE ftType, out uint deviceID, byte[] serialnumber,
            byte[] description, IntPtr pvDummy);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_GetDriverVersion(int ftHandle,
            out uint DriverVersion);

        /// <summary>
        /// Declared here with a 64-bit out value; GetComPortNumber keeps only the low 32 bits.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_GetComPortNumber(int ftHandle,
           out long portNumber);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_ResetPort(int ftHandle);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_ResetDevice(int ftHandle);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_Purge(int ftHandle, FT_PURGE flags);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_GetStatus(int ftHandle, out uint rxQcount,
            out uint txQcount, out FT_EVENT eventStatus);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_GetQueueStatus(int ftHandle, out uint rxQcount);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetRts(int ftHandle);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_ClrRts(int ftHandle);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetTimeouts(int ftHandle,
            uint readMS, uint writeMS);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetResetPipeRetryCount(int ftHandle,
             uint count);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetLatencyTimer(int ftHandle, uint ms);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetUSBParameters(int ftHandle,
            uint rxBufferSize, uint txBufferSize);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetBaudRate(int ftHandle, uint baudRate);

        /// <summary>
        /// flow takes one of the FT_FLOW_* values; the XON and XOFF characters matter only with
        /// FT_FLOW_XON_XOFF.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetFlowControl(int ftHandle,
            ushort flow, byte xOnChar, byte xOffChar);

        /// <summary>
        /// setEvent and setError are 0/1 bytes; SetEventChars converts its bools into them.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetChars(int ftHandle,
            byte eventChar, byte setEvent, byte errorChar, byte setError);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetDataCharacteristics(int ftHandle,
            byte dataBits, byte stopBits, byte parity);

        #endregion

        #region Constants

        /// <summary>
        /// Arguments for SetDataCharacteristics. Note that one stop bit is encoded as 0 and two
        /// stop bits as 2, not as the bit count.
        /// </summary>
        public const byte FT_BITS_8 = 8;
        public const byte FT_BITS_7 = 7;

        public const byte FT_STOP_BITS_1 = 0;
        public const byte FT_STOP_BITS_2 = 2;

        public const byte FT_PARITY_NONE = 0;
        public const byte FT_PARITY_ODD = 1;
        public const byte FT_PARITY_EVEN = 2;
        public const byte FT_PARITY_MARK = 3;
        public const byte FT_PARITY_SPACE = 4;

        /// <summary>
        /// Flow modes for SetFlowControl; each one is a single bit in the high byte of the ushort.
        /// </summary>
        public const ushort FT_FLOW_NONE = 0x0000;
        public const ushort FT_FLOW_RTS_CTS = 0x0100;
        public const ushort FT_FLOW_DTR_DSR = 0x0200;
        public const ushort FT_FLOW_XON_XOFF = 0x0400;
    
        #endregion

        /// <summary>
        /// Character used to separate ftdi,<SERIAL|DESCRIPTION|LOCATION>,"<value>"
        /// </summary>
        static private char[] NameSeparators = { ',', '=', ' ' };

        /// <summary>
        /// Parse a FTDI port name of form
        /// "ftdi,SERIAL,<FT_OPEN_BY_SERIAL_NUMBER_string>" or
        /// "ftdi,DESCRIPTION,<FT_OPEN_BY_DESCRIPTION_string>" or
        /// "ftdi,LOCATION,<FT_OPEN_BY_LOCATION_number>"
        /// </summary>
        /// <param name="name">Port name to be parsed</param>
        /// <param name="openMode">returns open mode to be used (FT_OPEN_BY_xyz)</param>
        /// <param name="tag">returns value to identify port</param>
        /// <returns>true if name is valid</returns>

        public static bool ParseName(string name, ref uint openMode, ref string tag)
        {
            // A quick rejection before splitting. A name such as "ftdix,..." passes this test and
            // is caught later by the exact check on the first part.
            if (!name.StartsWith("ftdi", StringComparison.InvariantCultureIgnoreCase))
                return(false);

            // Any of ',', '=' or ' ' splits the name. The limit of 3 keeps everything after the
            // second separator in the last part, so a description with spaces survives:
            // "ftdi,DESCRIPTION,\"My Board\"" gives "ftdi", "DESCRIPTION" and "\"My Board\"".
            string[] nameParts = name.Split(NameSeparators, 3 , StringSplitOptions.RemoveEmptyEntries);
            // Fewer parts, as in "ftdi,SERIAL", mean no value was given.
            if (nameParts.Length != 3)
                return(false);
   
            if (!nameParts[0].Equals("ftdi", StringComparison.InvariantCultureIgnoreCase))
                return(false);

            // Upper-casing makes the keyword match case-insensitive, so "serial" and "Serial" both
            // select serial-number mode.
            switch (nameParts[1].ToUpper())
            {
                case "SERIAL":
                    openMode = FT_OPEN_BY_SERIAL_NUMBER;
                    // Only surrounding double quotes are stripped, so "\"A1B2\"" and "A1B2" give
                    // the same tag.
                    tag = nameParts[2].Trim(new Char[]{'"'});
                    break;
                case "DESCRIPTION":
                    openMode = FT_OPEN_BY_DESCRIPTION;
                    tag = nameParts[2].Trim(new Char[]{'"'});
                    break;
                case "LOCATION":
                    openMode = FT_OPEN_BY_LOCATION;
                    // The location must fit in a UInt16 (0..65535). A value such as "70000", or a
                    // quoted number, fails here and the whole name is rejected.
                    ushort locationId;
                    if (!UInt16.TryParse(nameParts[2], out locationId))
                        return(false);
                    // Kept as text. Open parses it again with UInt16.Parse, and after this check
                    // that parse succeeds on the same string.
                    tag = nameParts[2];
                    break;
                default:
                    return(false);
            }
            
            return (true);
        }

        /// <summary>
        /// Parse a FTDI port name of form
        /// "ftdi,SERIAL,<FT_OPEN_BY_SERIAL_NUMBER_string>" or
        /// "ftdi,DESCRIPTION,<FT_OPEN_BY_DESCRIPTION_string>" or
        /// "ftdi,LOCATION,<FT_OPEN_BY_LOCATION_number>"
        /// </summary>
        /// <param name="name">Port name to be parsed</param>
        /// <returns>true if name is valid</returns>
        public static bool ParseName(string name)
        {
            // The outputs are thrown away; only the validity result is reported.
            uint openMode = 0;
            string tag = null;
            return (ParseName(name, ref openMode, ref tag));
        }

        /// <summary>
        /// Attempt to open specified Port.
        /// </summary>
        /// <param name="name">
        /// Port name to open using "ftdi,SERIAL,\"<FT_OPEN_BY_SERIAL_NUMBER_string>\"" or
        /// "ftdi,DESCRIPTION,\"<FT_OPEN_BY_DESCRIPTION_string>\"" or
        /// "ftdi,LOCATION,<FT_OPEN_BY_LOCATION_number>"</param>
        /// <returns>open return</returns>

        public static FTDI_SerialPort Open(string name)
        {
            uint openMode = 0;
            string tag=null;
            // An invalid name raises ArgumentException; Open never returns null.
            if (!ParseName(name, ref openMode, ref tag))
                throw new ArgumentException(
                    string.Format("FTDI name {0} is invalid", name));

            // ParseName sets only the three modes below, so the default branch is reached only if
            // the two switches stop listing the same modes. Every branch opens with overlapped set
            // to true.
            switch (openMode)
            {
                case FT_OPEN_BY_SERIAL_NUMBER:
                    return OpenBySerialNumber(tag, true);
                case FT_OPEN_BY_DESCRIPTION:
                    return OpenByDescription(tag, true);
                case FT_OPEN_BY_LOCATION:
                    // The parsed ushort widens to uint and selects the numeric overload of
                    // FT_W32_CreateFile.
                    return OpenByLocation(UInt16.Parse(tag), true);
                default:
                    throw new ApplicationException(
                        String.Format("impossible open mode {0}", openMode));
            }
        }

        public static FTDI_SerialPort OpenBySerialNumber(string serialNumber, bool overlapped)
        {
            // The overlapped flag and the open-mode bit share dwAttrsAndFlags; an overlapped open
            // by serial number passes OVERLAPPED | 1.
            uint overlappedFlag = (uint)(overlapped ? FileFlags.OVERLAPPED : 0);
            // Share mode 0 requests exclusive access. The string overload is chosen because
            // serialNumber is a string.
            int fileHandle = FT_W32_CreateFile(
                serialNumber,
                MiriTor.Win32.FileAccess.GENERIC_READ | MiriTor.Win32.FileAccess.GENERIC_WRITE,
                0,
                IntPtr.Zero,
                CreationDisposition.OPEN_EXISTING,
                overlappedFlag | FT_OPEN_BY_SERIAL_NUMBER,
                IntPtr.Zero);

            // A failed open surfaces as ArgumentException naming the serial number; no driver
            // error code is attached.
            if (fileHandle == INVALID_FT_HANDLE)
                throw new ArgumentException(
                    String.Format("FTDI device serial '{0}' not found", serialNumber));

            // From here on the new instance owns the handle and has to be closed or disposed.
            return (new FTDI_SerialPort(fileHandle));
        }

        public static FTDI_SerialPort OpenByDescription(string description, bool overlapped)
        {
            // Same flag composition as OpenBySerialNumber, with FT_OPEN_BY_DESCRIPTION as the mode
            // bit.
            uint overlappedFlag = (uint)(overlapped ? FileFlags.OVERLAPPED : 0);
            int fileHandle = FT_W32_CreateFile(
                description,
                MiriTor.Win32.FileAccess.GENERIC_READ | MiriTor.Win32.FileAccess.GENERIC_WRITE,
                0,
                IntPtr.Zero,
                CreationDisposition.OPEN_EXISTING,
                overlappedFlag | FT_OPEN_BY_DESCRIPTION,
                IntPtr.Zero);

            if (fileHandle == INVALID_FT_HANDLE)
                throw new ArgumentException(
                    String.Format("FTDI device description '{0}' not found", description));

            return (new FTDI_SerialPort(fileHandle));
        }

        /// <summary>
        /// Takes a uint, but the name path through Open supplies only values that fit a UInt16.
        /// </summary>
        public static FTDI_SerialPort OpenByLocation(uint location, bool overlapped)
        {
            uint overlappedFlag = (uint)(overlapped ? FileFlags.OVERLAPPED : 0);
            // The uint argument selects the numeric overload, which pairs with
            // FT_OPEN_BY_LOCATION.
            int fileHandle = FT_W32_CreateFile(
                location,
                MiriTor.Win32.FileAccess.GENERIC_READ | MiriTor.Win32.FileAccess.GENERIC_WRITE,
                0,
                IntPtr.Zero,
                CreationDisposition.OPEN_EXISTING,
                overlappedFlag | FT_OPEN_BY_LOCATION,
                IntPtr.Zero);

            if (fileHandle == INVALID_FT_HANDLE)
                throw new ArgumentException(
                    String.Format("FTDI device location {0} is invalid", location));

            return (new FTDI_SerialPort(fileHandle));
        }

        /// <summary>
        /// Guards the check and set of disposed in Dispose, so concurrent Dispose calls run the
        /// close path at most once.
        /// </summary>
        private object disposeLock = new object();
        /// <summary>
        /// Holds -1 while closed. Close resets it to -1, after which calls through hOpenFile throw.
        /// </summary>
        private int hFile = INVALID_FT_HANDLE;
        /// <summary>
        /// Set once Dispose has run; any later Dispose call then does nothing.
        /// </summary>
        private bool disposed;

        #region Construction

        /// <summary>
        /// Takes over an already opened handle without checking it; the Open methods reject -1
        /// before calling this.
        /// </summary>
        protected FTDI_SerialPort(int hFile)
        {
            this.hFile = hFile;
        }

        public void Dispose()
        {
            lock (disposeLock)
            {
                if (!disposed)
                {
                    // Dispose(true) closes the handle and marks the object disposed before
                    // finalization is suppressed.
                    Dispose(true);
                    // Take yourself off the Finalization queue 
                    GC.SuppressFinalize(this);
                }
                disposed = true;
            }
        }

        /// <summary>
        /// Releases the handle through Close and sets disposed. In this class it is called only
        /// from Dispose(), under disposeLock.
        /// </summary>
        private void Dispose(bool freeManaged)
        {
            if (!disposed)
            {
                Close();
                this.disposed = true;
            }
        }

        /// <summary>
        /// Each call rebuilds the driver's device list, so the count reflects the devices present
        /// at that moment. A non-OK status throws FT_EXCEPTION.
        /// </summary>
        public static uint GetNumberOfDevices()
        {
            uint numberOfDevices;
            ThrowFTFail(FT_CreateDeviceInfoList(out numberOfDevices));
            return (numberOfDevices);
        }


        public static FT_DEVICE_INFO_NODE[] GetDeviceList()
        {
            uint numberOfDevices=0;
            ThrowFTFail(FT_CreateDeviceInfoList(out numberOfDevices));
            // The array length equals the count just built; with zero devices the result is an
            // empty array, not null.
            FT_DEVICE_INFO_NODE[] devList = new FT_DEVICE_INFO_NODE[numberOfDevices];

            if (numberOfDevices > 0)
            {
                // The two buffers are reused for every device. The cut at the first NUL below
                // drops any bytes left over from a longer earlier entry.
                byte[] serialNumber = new byte[16];
                byte[] description = new byte[64];

                for (uint devOrder = 0; devOrder < numberOfDevices; devOrder++)
                {
                    devList[devOrder] = new FT_DEVICE_INFO_NODE();
                    // The index runs from 0 to count-1 over the list FT_CreateDeviceInfoList just
                    // built. A non-OK status for any entry aborts the whole listing with
                    // FT_EXCEPTION.
                    ThrowFTFail(FT_GetDeviceInfoDetail(devOrder,
                        ref devList[devOrder].Flags,
                        ref devList[devOrder].Type,
                        ref devList[devOrder].ID,
                        ref devList[devOrder].LocId,
                        serialNumber,
                        description,
                        ref devList[devOrder].ftHandle));

                    devList[devOrder].SerialNumber = System.Text.Encoding.ASCII.GetString(serialNumber);
                    devList[devOrder].Description = System.Text.Encoding.ASCII.GetString(description);
                    // Keeps the text before the first NUL; bytes 'A','B','C',0,... become "ABC".
                    // This relies on the driver writing a NUL inside the 16- and 64-byte buffers.
                    devList[devOrder].SerialNumber = devList[devOrder].SerialNumber.Substring(0, devList[devOrder].SerialNumber.IndexOf('\0'));
                    devList[devOrder].Description = devList[devOrder].Description.Substring(0, devList[devOrder].Description.IndexOf('\0'));
                }
            }

            return (devList);
        }
        #endregion
        #region Properties

        public bool IsOpen
        {
            get
            {
                // Reports only whether this object still holds a handle; it does not query the
                // device.
                return (hFile != INVALID_FT_HANDLE);
            }
        }

        public DCB CommState
        {
            get
            {
                DCB swt;
                // Each get returns a fresh value from the driver. Changes to it take effect only
                // when the value is assigned back through the setter.
                ThrowWin32Fail(FT_W32_GetCommState(hOpenFile, out swt));

                return (swt);
            }
            set
            {
                ThrowWin32Fail(FT_W32_SetCommState(hOpenFile, ref value));
            }
        }

        public COMMTIMEOUTS CommTimeouts
        {
            get
            {
                COMMTIMEOUTS timeouts;
                // Read-modify-write works as for CommState: read the timeouts, change them, then
                // assign them back.
                ThrowWin32Fail(FT_W32_GetCommTimeouts(hOpenFile, out timeouts));
                return (timeouts);
            }
            set
            {
                ThrowWin32Fail(FT_W32_SetCommTimeouts(hOpenFile, ref value));
            }
        }

        /// <summary>
        /// The event mask decides which events WaitCommEvent reports.
        /// </summary>
        public CommEvents CommMask
        {
            get
            {
                CommEvents eventMask;
                ThrowWin32Fail(FT_W32_GetCommMask(hOpenFile, out eventMask));
                return (eventMask);
            }
            set
            {
                ThrowWin32Fail(FT_W32_SetCommMask(hOpenFile, value));
            }
        }

        public ModemStatus ModemStatus
        {
            get
            {
                ModemStatus stat;
                // A snapshot of the modem input lines at the moment of the call.
                ThrowWin32Fail(FT_W32_GetCommModemStatus(hOpenFile, out stat));
                return stat;
            }
        }

        #endregion
        #region Methods

        /// <summary>
        /// serialnumber and description must be arrays the caller allocates, large enough for the
        /// driver's text; GetDeviceSerial uses 16 and 64 bytes.
        /// </summary>
        public void GetDeviceInfo(out FT_DEVICE ftType, out uint deviceID, byte[] serialnumber, byte[] description)
        {
            ThrowFTFail(FT_GetDeviceInfo(hOpenFile, out ftType, out deviceID,
                serialnumber, description, IntPtr.Zero));
        }

        public byte[] GetDeviceSerial()
        {
            FT_DEVICE ftDevice;
            uint deviceID;
            // The caller gets the raw 16-byte buffer, NUL padded and not trimmed to a string as in
            // GetDeviceList.
            byte[] serialnumber = new byte[16];
            byte[] description = new byte[64];

            GetDeviceInfo(out ftDevice, out deviceID, serialnumber, description);
            return (serialnumber);

        }

        public uint GetDriverVersion()
        {
            uint driverVersion;
            ThrowFTFail(FT_GetDriverVersion(hOpenFile, out driverVersion));
            return (driverVersion);
        }

        public long GetComPortNumber()
        {
            // For example, an out value of 0x0000000000000005 returns 5. An out value of
            // 0x00000000FFFFFFFF returns -1, because the low 32 bits are cast to int and then
            // sign-extended back to long.
            long portNumber = 0;
            ThrowFTFail(FT_GetComPortNumber(hOpenFile, out portNumber));
            // The driver writes a 32-bit value, so only the low 32 bits are meaningful.
            return (unchecked((int)portNumber));
        }

        public void ResetPort()
        {
            ThrowFTFail(FT_ResetPort(hOpenFile));
        }

        public void ResetDevice()
        {
            ThrowFTFail(FT_ResetDevice(hOpenFile));
        }

        /// <summary>
        /// Timeouts are in milliseconds and apply to the FT-level read and write paths.
        /// </summary>
        public void SetTimeouts(uint rxMS, uint txMS)
        {
            ThrowFTFail(FT_SetTimeouts(hOpenFile, rxMS, txMS));
        }

        public void SetResetPipeRetryCount(uint count)
        {
            ThrowFTFail(FT_SetResetPipeRetryCount(hOpenFile, count));
        }

        public void SetLatencyTimer(uint ms)
        {
            ThrowFTFail(FT_SetLatencyTimer(hOpenFile, ms));
        }

        public void SetEventChars(byte eventChar, bool setEvent, byte errorChar, bool setError)
        {
            // The bools become 1/0 bytes, the form FT_SetChars takes.
            ThrowFTFail(
                FT_SetChars(hOpenFile, eventChar, (byte)(setEvent ? 1 : 0), errorChar, (byte)(setError ? 1 : 0)));
        }

        public void SetUSBParameters(uint rxBufferSize, uint txBufferSize)
        {
            ThrowFTFail(FT_SetUSBParameters(hOpenFile, rxBufferSize, txBufferSize));
        }

        public void SetBaudRate(uint baudRate)
        {
            ThrowFTFail(FT_SetBaudRate(hOpenFile, baudRate));
        }

        /// <summary>
        /// Takes FT_BITS_*, FT_STOP_BITS_* and FT_PARITY_* values; 8 data bits, no parity and one
        /// stop bit is (8, 0, 0).
        /// </summary>
        public void SetDataCharacteristics(byte dataBits, byte stopBits, byte parity)
        {
            ThrowFTFail(FT_SetDataCharacteristics(hOpenFile, dataBits, stopBits, parity));
        }

        /// <summary>
        /// Hardware handshake, for example, is SetFlowControl(FT_FLOW_RTS_CTS, 0, 0).
        /// </summary>
        public void SetFlowControl(ushort flow, byte xOnChar, byte xOffChar)
        {
            ThrowFTFail(
                FT_SetFlowControl(hOpenFile, flow, xOnChar, xOffChar));
        }

        /// <summary>
        /// Flags can be combined: PURGE_RX | PURGE_TX clears both buffers.
        /// </summary>
        public void Purge(FT_PURGE flags)
        {
            ThrowFTFail(FT_Purge(hOpenFile, flags));
        }

        public void GetStatus(out uint rxQcount, out uint txQcount, out FT_EVENT eventStatus)
        {
            // Reports the receive and transmit queue counts together with the pending FT_EVENT
            // bits.
            ThrowFTFail(FT_GetStatus(hOpenFile, out rxQcount, out txQcount, out eventStatus));
        }

        public void GetQueueStatus(out uint rxQcount)
        {
            ThrowFTFail(FT_GetQueueStatus(hOpenFile, out rxQcount));
        }

        public int GetLastOverlapError()
        {
            // Reads hFile directly rather than hOpenFile, so it does not throw even after Close.
            return (FT_W32_GetLastError(hFile));
        }
        public void Close()
        {
            // Once the handle is -1, later calls do nothing; the result of the close call is not
            // checked.
            if (IsOpen)
            {
                FT_W32_CloseHandle(hOpenFile);
                // From here on, every member that reads hOpenFile throws
                // InvalidOperationException.
                hFile = INVALID_FT_HANDLE;
            }
        }

        public int GetLastWin32Error()
        {
            // ThrowWin32Fail depends on this method. Because it reads hFile directly, reporting an
            // error never raises an exception of its own.
            return (FT_W32_GetLastError(hFile));
        }

        public bool Read(
            byte[] lpBuffer,							// Data buffer
            uint nNumberOfBytesToRead,				// Number of bytes to read
            out uint lpNumberOfBytesRead			// Number of bytes read
            )
        {
            // No OVERLAPPED pointer is passed. The driver's bool is returned rather than thrown,
            // so the caller checks it and then GetLastWin32Error.
            return (FT_W32_ReadFile(hOpenFile, lpBuffer, nNumberOfBytesToRead,
            out lpNumberOfBytesRead, IntPtr.Zero));
        }

        public bool Read(
            IntPtr lpBuffer,						// Data buffer
            uint numberOfBytesToRead,				// Number of bytes to read
            out uint lpNumberOfBytesRead,			// Number of bytes read
            IntPtr lpOverlapped						// Overlapped	
            )
        {
            // In overlapped use a false result can mean the read is still in progress; the byte
            // count is then collected with GetOverlappedResult on the same lpOverlapped.
            return (FT_W32_ReadFile(hOpenFile, lpBuffer,
            numberOfBytesToRead, out lpNumberOfBytesRead, lpOverlapped));
        }

        public bool Write(
            IntPtr lpBuffer,						// Data buffer
            uint numberOfBytesToWrite,				// Number of bytes to write
            out uint numberOfBytesWritten,			// Number of bytes written
            IntPtr lpOverlapped						// Overlapped
            )
        {
            // Overlapped write, with the same completion pattern as the IntPtr Read.
            return (FT_W32_WriteFile(hOpenFile,
            lpBuffer, numberOfBytesToWrite, out numberOfBytesWritten, lpOverlapped));
        }

        public bool Write(
            byte[] buffer,							// Data buffer
            uint numberOfBytesToWrite,				// Number of bytes to write
            out uint numberOfBytesWritten			// Number of bytes written
            )
        {
            // Byte-array write with no OVERLAPPED pointer; failures come back as false, not as an
            // exception.
            return (FT_W32_WriteFile(hOpenFile,
            buffer, numberOfBytesToWrite, out numberOfBytesWritten, IntPtr.Zero));
        }

        public bool GetOverlappedResult(
            IntPtr lpOverlapped,					// Handle to the Overlapped
            out uint numberOfBytesTransferred,		// Read/Written bytes
            bool bWait								// wait
            )
        {
            // With bWait false it returns at once, false if the transfer has not finished; with
            // bWait true it blocks until the transfer completes.
            return (FT_W32_GetOverlappedResult(hOpenFile, lpOverlapped, out numberOfBytesTransferred, bWait));
        }

        public void CancelIo()
        {
            // Unlike Read and Write, a failure here throws Win32Exception.
            ThrowWin32Fail(FT_W32_CancelIo(hOpenFile));
        }

        public void SetBreak(bool bOn)
        {
            // true asserts the break condition and false releases it. Both are Win32-style calls,
            // so failures surface as Win32Exception.
            ThrowWin32Fail(bOn ? FT_W32_SetCommBreak(hOpenFile) : FT_W32_ClearCommBreak(hOpenFile));
        }
        public void SetRTS(bool bOn)
        {
            // RTS goes through the FT_* calls, so failures surface as FT_EXCEPTION, unlike
            // SetBreak.
            ThrowFTFail(bOn ? FT_SetRts(hOpenFile) : FT_ClrRts(hOpenFile));
        }
        public void ClearCommError(out CommErrors errors, out COMSTAT comstat)
        {
            // Reads and clears the pending line error flags and returns the queue state in
            // comstat.
            ThrowWin32Fail(FT_W32_ClearCommError(hOpenFile, out errors, out comstat));
        }

        public void ClearCommError(out CommErrors errors)
        {
            // Same call as above, with the COMSTAT output discarded.
            COMSTAT comstat;
            ThrowWin32Fail(FT_W32_ClearCommError(hOpenFile, out errors, out comstat));
        }

        /// <summary>
        /// Only clears the error state; both outputs are discarded.
        /// </summary>
        public void ClearCommError()
        {
            CommErrors errors;
            COMSTAT comstat;
            ThrowWin32Fail(FT_W32_ClearCommError(hOpenFile, out errors, out comstat));
        }

        public void PurgeComm(PurgeFlags purgeFlags)
        {
            // Win32-style purge taking PurgeFlags; Purge is the FT-level counterpart taking
            // FT_PURGE.
            ThrowWin32Fail(FT_W32_PurgeComm(hOpenFile, purgeFlags));
        }

        public void EscapeCommFunction(EscapeFunction dwFunc)
        {
            ThrowWin32Fail(FT_W32_EscapeCommFunction(hOpenFile, dwFunc));
        }

        public void SetupComm(uint rxBufferSize, uint txBufferSize)
        {
            // Requests the driver's queue sizes, in bytes.
            ThrowWin32Fail(FT_W32_SetupComm(hOpenFile, rxBufferSize, txBufferSize));
        }

        public void WaitCommEvent(out CommEvents dwEvent, IntPtr lpOverlapped)
        {
            // Waits for an event enabled through CommMask; any false result from the driver throws
            // Win32Exception.
            ThrowWin32Fail(FT_W32_WaitCommEvent(hOpenFile, out dwEvent, lpOverlapped));
        }

        public void WaitCommEvent(out CommEvents dwEvent)
        {
            // Variant with no OVERLAPPED pointer; dwEvent receives the event bits that occurred.
            ThrowWin32Fail(FT_W32_WaitCommEvent(hOpenFile,
                out dwEvent, IntPtr.Zero));
        }

        #endregion
        #region Helpers

        protected int hOpenFile
        {
            get
            {
                // A closed port throws here, so the driver is never called with -1.
                if (!IsOpen)
                    throw new InvalidOperationException("File/Port must be open");

                return (hFile);
            }
        }

        protected void ThrowWin32Fail(bool bOk)
        {
            // The code comes from the driver for this handle rather than from
            // Marshal.GetLastWin32Error, because the imports do not set SetLastError.
            if (!bOk)
                throw new Win32Exception(GetLastWin32Error());
        }

        /// <summary>
        /// Static, so the static enumeration helpers can use it as well as the instance members.
        /// </summary>
        protected static void ThrowFTFail(FT_STATUS status)
        {
            if (status != FT_STATUS.OK)
                throw (new FT_EXCEPTION(status));
        }

        [Serializable]
        public class FT_EXCEPTION : System.Exception
        {
            /// <summary>
            /// Keeps the raw status so callers can branch on it instead of parsing Message.
            /// </summary>
            public readonly FT_STATUS Status;
            /// <summary>
            /// Passing NO_ERROR makes the message always come from the status text, since
            /// ThrowFTFail never builds this exception for OK.
            /// </summary>
            public FT_EXCEPTION(FT_STATUS status) : base(StatusMessage(status, FT_ERROR.NO_ERROR))
            {
                this.Status = status;
            }
        }

        /// <summary>
        /// Text for the FT_ERROR values; a value outside the enum gets the "Unknown error." text.
        /// </summary>
        static string ErrorMessage(FT_ERROR ftError)
        {
            switch (ftError)
            {
                case FT_ERROR.NO_ERROR: return ("No Error");
                case FT_ERROR.INCORRECT_DEVICE: return ("The current device type does not match the EEPROM structure.");
                case FT_ERROR.INVALID_BITMODE: return ("The requested bit mode is not valid for the current device.");
                case FT_ERROR.BUFFER_SIZE: return ("The supplied buffer is not big enough.");
                default:
                    return ("Unknown error.");

            }

        }

        /// <summary>
        /// One text per FT_STATUS. NOT_SUPPORTED has no case of its own and gets the generic
        /// unknown-error text, as does any value outside the enum.
        /// </summary>
        static string StatusMessage(FT_STATUS ftStatus)
        {
            switch (ftStatus)
            {
                case FT_STATUS.OK: return ("No Error");
                case FT_STATUS.DEVICE_NOT_FOUND: return ("FTDI device not found.");
                case FT_STATUS.DEVICE_NOT_OPENED: return ("FTDI device not opened.");
                case FT_STATUS.DEVICE_NOT_OPENED_FOR_ERASE: return ("FTDI device not opened for erase.");
                case FT_STATUS.DEVICE_NOT_OPENED_FOR_WRITE: return ("FTDI device not opened for write.");
                case FT_STATUS.EEPROM_ERASE_FAILED: return ("Failed to erase FTDI device EEPROM.");
                case FT_STATUS.EEPROM_NOT_PRESENT: return ("No EEPROM fitted to FTDI device.");
                case FT_STATUS.EEPROM_NOT_PROGRAMMED: return ("FTDI device EEPROM not programmed.");
                case FT_STATUS.EEPROM_READ_FAILED: return ("Failed to read FTDI device EEPROM.");
                case FT_STATUS.EEPROM_WRITE_FAILED: return ("Failed to write FTDI device EEPROM.");
                case FT_STATUS.FAILED_TO_WRITE_DEVICE: return ("Failed to write to FTDI device.");
                case FT_STATUS.INSUFFICIENT_RESOURCES: return ("Insufficient resources.");
                case FT_STATUS.INVALID_ARGS: return ("Invalid arguments for FTD2XX function call.");
                case FT_STATUS.INVALID_BAUD_RATE: return ("Invalid Baud rate for FTDI device.");
                case FT_STATUS.INVALID_HANDLE: return ("Invalid handle for FTDI device.");
                case FT_STATUS.INVALID_PARAMETER: return ("Invalid parameter for FTD2XX function call.");
                case FT_STATUS.IO_ERROR: return ("FTDI device IO error.");
                case FT_STATUS.OTHER_ERROR: return ("An unexpected error has occurred when trying to communicate with the FTDI device.");
                default:
                    return ("An unknown error has occurred when trying to communicate with the FTDI device.");
            }
        }

        /// <summary>
        /// The status takes precedence over ftError. (IO_ERROR, BUFFER_SIZE) gives the IO error
        /// text, (NOT_SUPPORTED, BUFFER_SIZE) gives the buffer-size text, and (OK, NO_ERROR) gives
        /// "No Error".
        /// </summary>
        static string StatusMessage(FT_STATUS ftStatus, FT_ERROR ftError)
        {
            if (ftStatus != FT_STATUS.OK)
            {
                switch (ftStatus)
                {
                    case FT_STATUS.INVALID_HANDLE:
                    case FT_STATUS.DEVICE_NOT_FOUND:
                    case FT_STATUS.DEVICE_NOT_OPENED:
                    case FT_STATUS.IO_ERROR:
                    case FT_STATUS.INSUFFICIENT_RESOURCES:
                    case FT_STATUS.INVALID_PARAMETER:
                    case FT_STATUS.INVALID_BAUD_RATE:
                    case FT_STATUS.DEVICE_NOT_OPENED_FOR_ERASE:
                    case FT_STATUS.DEVICE_NOT_OPENED_FOR_WRITE:
                    case FT_STATUS.FAILED_TO_WRITE_DEVICE:
                    case FT_STATUS.EEPROM_READ_FAILED:
                    case FT_STATUS.EEPROM_WRITE_FAILED:
                    case FT_STATUS.EEPROM_ERASE_FAILED:
                    case FT_STATUS.EEPROM_NOT_PRESENT:
                    case FT_STATUS.EEPROM_NOT_PROGRAMMED:
                    case FT_STATUS.INVALID_ARGS:
                    case FT_STATUS.OTHER_ERROR:
                        return (StatusMessage(ftStatus));
                    default:
                        // Only unlisted statuses such as NOT_SUPPORTED reach this branch. With no
                        // secondary error they still get StatusMessage's text; otherwise the
                        // ftError text below wins.
                        if (ftError == FT_ERROR.NO_ERROR)
                            return (StatusMessage(ftStatus));
                        break;
                }
            }
            if (ftError != FT_ERROR.NO_ERROR)
            {
                return (ErrorMessage(ftError));
            }

            return ("No Error");

        }
        #endregion
    }
}
