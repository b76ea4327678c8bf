using System;
using System.Runtime.InteropServices;
using Multimedia;

namespace MiriTor.Win32
{
    #region Win32 Structure DataTypes
    /// <summary>
    /// Sequential layout keeps the field order required when passed to the Win32 serial timeout
    /// calls.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct COMMTIMEOUTS
    {
        /// <summary>
        /// Used as ReadIntervalTimeout with zero totals, this makes a read return immediately with
        /// whatever has been received.
        /// </summary>
        public const uint MAXDWORD = 0xffffffff;
        public uint ReadIntervalTimeout;
        public uint ReadTotalTimeoutMultiplier;
        public uint ReadTotalTimeoutConstant;
        public uint WriteTotalTimeoutMultiplier;
        public uint WriteTotalTimeoutConstant;
    }
    /// <summary>
    /// Filled in by the operating system. cbInQue and cbOutQue are the bytes waiting in the driver
    /// queues.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct COMSTAT
    {
        public readonly uint Flags;
        public readonly uint cbInQue;
        public readonly uint cbOutQue;
    }

	/// <summary>
	/// Several error bits can be set at once, so test each bit with a mask instead of comparing for
	/// equality.
	/// </summary>
	[Flags]
	public enum CommErrors : uint
	{
		/// <summary>
		/// Last character was read with a pairity error.
		/// </summary>
		CE_RXPARITY = 0x0004,

		/// <summary>
		/// Overflow of the input buffer.
		/// </summary>
		CE_RXOVER	= 0x0001,

		// 	Output buffer overflow, more data was written than could be buffered.
		CE_OVERRUN	= 0x0002,

		/// <summary>
		/// Reserved for internal use
		/// </summary>
		CE_MODE	= 0x8000,
	
		/// <summary>
		/// A break was detected on input.
		/// </summary>
		CE_BREAK	= 0x0010,

		/// <summary>
		/// Received device is not assigned.
		/// </summary>
		CE_DNS	= 0x0800,

		/// <summary>
		/// Input/Output Failure
		/// </summary>
		CE_IOE	= 0x0400,

		///<summary>
		/// Internal Out-of-Memory Error
		/// </summary>
		CE_OOP	= 0x1000,

		/// <summary>
		/// Parallel device time-out error
		/// </summary>
		CE_PTO	= 0x0200,
		
		/// <summary>
		/// TX Buffer is full
		/// </summary>
		CE_TXFULL	= 0x0100,

		/// <summary>
		/// The framing error; byte/sync lost, no stop bits.
		/// </summary>
		CE_FRAME	= 0x0008
	}

	[Flags]
	public enum CommEvents : uint
	{
		/// <summary>
		/// This event is triggered on Rx;Read-Only;Auto-Reset
		/// </summary>
		EV_RXCHAR = 0x0001,
		/// <summary>
		/// This event is triggered if the correct character is Rx;Read-Only;Auto-Reset
		/// </summary>
		EV_RXFLAG = 0x0002,
		/// <summary>
		/// This event is triggered on Tx empty;Read-Only;Auto-Reset
		/// </summary>
		EV_TXEMPTY = 0x0004,
		/// <summary>
		/// This event is triggered on change of the Clear-To-Send status;Read-Only;Auto-Reset
		/// </summary>
		EV_CTS = 0x0008,
		/// <summary>
		/// This event is triggered on change of the Data-Set-Ready status;Read-Only;Auto-Reset
		/// </summary>
		EV_DSR = 0x0010,
		/// <summary>
		/// This event is triggered on change of the Received-Line-Signal-Detect;Read-Only;Auto-Reset
		/// </summary>
		EV_RLSD = 0x0020,
		/// <summary>
		/// This event is triggered on change of the Break detector;Read-Only;Auto-Reset
		/// </summary>
		EV_BREAK = 0x0040,
		/// <summary>
		/// This event is triggered on change of the line status; Read-Only; Auto-Reset
		/// </summary>
		EV_ERR = 0x0080,
		/// <summary>
		/// This event is triggered on detection of the Ring Indicator;Read-Only;Auto-Reset
		/// </summary>
		EV_RING = 0x0100
	}

	public enum CreationDisposition : uint
	{
		/// <summary>
		/// Creates a new file. The function fails if a specified file exists.
		/// </summary>
		CREATE_NEW = 1,
		/// <summary>
		/// Creates a new file, always.
		/// If a file exists, the function overwrites the file.
		/// </summary>
		CREATE_ALWAYS = 2,
		/// <summary>
		/// Opens a file. The function fails if the file does not exist.
		/// </summary>
		OPEN_EXISTING = 3,
		/// <summary>
		/// Opens a file, always.
		/// If a file does not exist, the function creates a file as if dwCreationDisposition were CREATE_NEW.
		/// </summary>
		OPEN_ALWAYS = 4,
		/// <summary>
		/// Opens a file and truncates it so that its size is 0 (zero) bytes. The function fails if the file does not exist.
		/// </summary>
		TRUNCATE_EXISTION = 5
	}
	/// <summary>
	/// Bit layout of the packed DCB flag word. The DTR and RTS entries are multi-bit fields: mask
	/// with fDtrControl or fRtsControl before comparing to their values.
	/// </summary>
	[Flags]
	public enum DCBFlags : uint
	{
		/// <summary>
		/// Binary Mode (skip EOF check) - Must be true for windows NT
		/// </summary>
		fBinary			= 0x00000001,
		/// <summary>
		/// Enable Parity Checking (not Parity Errors i.e. parity data information)
		/// </summary>
		fParity			= 0x00000002, 
		/// <summary>
		/// CTS Output Flow Control
		/// </summary>
		fOutxCtsFlow	= 0x00000004, 
		/// <summary>
		/// DSR Output Flow Control
		/// </summary>
		fOutxDsrFlow	= 0x00000008, 
		/// <summary>
		/// DTR flow control type (2-Bits) 
		/// </summary>
		fDtrControl		= 0x00000030, 
		/// <summary>
		/// DTR Control - Disable(Also Clear DTR)
		/// </summary>
		fDtrControl_DISABLE	= 0x00000000, 
		/// <summary>
		/// DTR Control - Enable(Also Set DTR)
		/// </summary>
		fDtrControl_ENABLE	= 0x00000010, 
		/// <summary>
		/// DTR Control - Handshake
		/// </summary>
		fDtrControl_HANDSHAKE	= 0x00000020,
		/// <summary>
		/// DSR Sensitivity
		/// </summary>
		fDsrSensitivity		= 0x00000040, 
		/// <summary>
		/// Continue Transmit when XOFF Character Received
		/// </summary>
		fTXContinueOnXoff	= 0x00000080, 
		/// <summary>
		/// Enable out going XON/XOFF Flow control
		/// </summary>
		fOutX				= 0x00000100, 
		/// <summary>
		/// Enable in coming XON/XOFF Flow control
		/// </summary>
		fInX				= 0x00000200, 
		/// <summary>
		/// Enable Replace rx byte with ErrorChar
		/// </summary>
		fErrorChar			= 0x00000400, 
		/// <summary>
		/// Enable Discard of Null Char'0'
		/// </summary>
		fNull				= 0x00000800, 
		/// <summary>
		/// RTS flow control type
		/// </summary>
		fRtsControl			= 0x00003000,
		/// <summary>
		/// Disable RTS (Also CLear RTS)
		/// </summary>
		fRtsControl_DISABLE	= 0x00000000,
		/// <summary>
		/// Enable RTS (Also Set RTS)
		/// </summary>
		fRtsControl_ENABLE	= 0x00001000,
		/// <summary>
		/// RTS Handshake on receive
		/// </summary>
		fRtsControl_HANDSHAKE	= 0x00002000,
		/// <summary>
		/// RTS toggle output when tx is enqueued
		/// </summary>
		fRtsControl_TOGGLE	= 0x00003000,
		/// <summary>
		/// Abort overlapped Reads/Writes on Error - Not Implemented in OSes up to and including Windows Me
		/// </summary>
		fAbortOnError		= 0x00004000,
		/// <summary>
		/// Reserved for internal use (17-bits)
		/// </summary>
		fDummy2				= 0xFFFF8000
	}
	public enum EscapeFunction : uint
	{
		/// <summary>
		/// Clears the DTR (data-terminal-ready) signal.
		/// </summary>
		CLRDTR	=	6,
		/// <summary>
		/// Clears the RTS (request-to-send) signal.
		/// </summary>
		CLRRTS	=	4,
		/// <summary>
		/// Sets the DTR (data-terminal-ready) signal.
		/// </summary>
		SETDTR	=	5,
		/// <summary>
		/// Sets the RTS (request-to-send) signal.
		/// </summary>
		SETRTS	=	3,
		/// <summary>
		/// Suspends character transmission and places the transmission line in a break state
		/// until the ClearCommBreak escape function is subsequently called.
		/// </summary>
		SETBREAK	=	8,
		/// <summary>
		/// Restores character transmission and places the transmission line in a nonbreak state.
		/// </summary>
		CLRBREAK	=	9
	}
	/// <summary>
	/// Access rights are in the top four bits of the access mask and can be combined.
	/// </summary>
	[Flags]
	public enum FileAccess : uint
	{
		GENERIC_ALL     = 0x10000000,
		GENERIC_EXECUTE = 0x20000000,
		GENERIC_WRITE   = 0x40000000,
		GENERIC_READ    = 0x80000000
	}
	[Flags]
	public enum FileAttributes : uint
	{
		/// <summary>
		/// A file that is read-only. Applications can read the file, but cannot write to it or delete it.
		/// </summary>
		READONLY			= 0x00000001,  
		/// <summary>
		/// The file or directory is hidden. It is not included in an ordinary directory listing.
		/// </summary>
		HIDDEN				= 0x00000002,  
		/// <summary>
		/// A file or directory that the operating system uses a part of, or uses exclusively.
		/// </summary>
		SYSTEM				= 0x00000004,  
		/// <summary>
		/// Only used if reading attributes
		/// </summary>
		DIRECTORY			= 0x00000010,
		/// <summary>
		/// A file or directory that an archive utility or backup program should backup
		/// </summary>
		ARCHIVE				= 0x00000020,
		/// <summary>
		/// Reserved for future use.
		/// </summary>
		DEVICE				= 0x00000040,
		/// <summary>
		/// The file has no other attributes set. This attribute is valid only if used alone.
		/// </summary>
		NORMAL				= 0x00000080,
		/// <summary>
		/// A file that is being used for temporary storage. FILE_ATTRIBUTE_TEMPORARY is
		/// most efficient when it is fully contained in cache with no writes to mass storage
		/// until the file is closed.
		/// </summary>
		TEMPORARY			= 0x00000100,
		SPARSE_FILE			= 0x00000200,
		REPARSE_POINT		= 0x00000400,
		/// <summary>
		/// A file or directory that is compressed. For a file, all of the data in the file is compressed. For a directory, compression is the default for newly created files and subdirectories.
		/// </summary>
		COMPRESSED			= 0x00000800,
		/// <summary>
		/// The data of a file is not immediately available. Indicates that the file data has been physically moved to offline storage.
		/// </summary>
		OFFLINE				= 0x00001000,
		/// <summary>
		/// The file or directory is not to be indexed by the content indexing service.
		/// </summary>
		NOT_CONTENT_INDEXED	= 0x00002000,
		/// <summary>
		/// A file or directory that is encrypted. For a file, all data streams in the file are encrypted. For a directory, encryption is the default for newly created files and subdirectories.
		/// </summary>
		ENCRYPTED			= 0x00004000,
		INTEGRITY_STREAM	= 0x00008000,
		NO_SCRUB_DATA		= 0x00020000,
		VIRTUAL				= 0x00010000
	}
	/// <summary>
	/// POSIX_SEMANTICS and OPEN_NO_RECALL share the same value, so they cannot be told apart when
	/// read back.
	/// </summary>
	[Flags]
	public enum FileFlags : uint
	{
		WRITE_THROUGH			= 0x80000000,
		OVERLAPPED				= 0x40000000,
		NO_BUFFERING			= 0x20000000,
		RANDOM_ACCESS			= 0x10000000,
		SEQUENTIAL_SCAN			= 0x08000000,
		DELETE_ON_CLOSE			= 0x04000000,
		BACKUP_SEMANTICS		= 0x02000000,
		POSIX_SEMANTICS			= 0x00100000,
		OPEN_REPARSE_POINT		= 0x00200000,
		OPEN_NO_RECALL			= 0x00100000,
		FIRST_PIPE_INSTANCE     = 0x00080000,
		SESSION_AWARE           = 0x00800000,
	}
	[Flags]
	public enum FileShare : uint
	{
		NONE         = 0x00000000,
		READ         = 0x00000001,
		WRITE        = 0x00000002,
		DELETE       = 0x00000004
	}
	/// <summary>
	/// Overlapped IO read/write function  interface.
	/// </summary>
	public interface IOverlapped
	{
		int		GetLastOverlapError();
		bool	Read(IntPtr lpBuffer, uint numberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped);
		bool	Write(IntPtr lpBuffer, uint numberOfBytesToWrite, out uint numberOfBytesWritten, IntPtr lpOverlapped);
		bool	GetOverlappedResult(IntPtr lpOverlapped, out uint numberOfBytesTransferred, bool bWait);
		void	CancelIo();
	}
	[Flags]
	public enum ModemStatus : uint
	{
		/// <summary>
		/// CTS signal is on.
		/// </summary>
		MS_CTS_ON	=	0x0010,
		/// <summary>
		/// DSR signal is on.
		/// </summary>
		MS_DSR_ON	=	0x0020,
		/// <summary>
		/// Ring indicator is on.
		/// </summary>
		MS_RING_ON	=	0x0040,
		/// <summary>
		/// Carrier detect is on.
		/// </summary>
		MS_RLSD_ON	=	0x0080
	}
    /// <summary>
    /// Field order and sizes follow the native DCB layout. DCBlength must be set to the structure
    /// size before passing it to the operating system.
    /// </summary>
    public struct DCB
	{
		public uint DCBlength;      /* sizeof(DCB)                     */ 
		public uint BaudRate;       /* Baudrate at which running       */ 
		/// <summary>
		/// The single packed flag word, with bits as defined by DCBFlags.
		/// </summary>
		public DCBFlags Flags;
		public ushort wReserved;       /* Not currently used              */ 
		public ushort XonLim;          /* Transmit X-ON threshold         */ 
		public ushort XoffLim;         /* Transmit X-OFF threshold        */ 
		public byte ByteSize;       /* Number of bits/byte, 4-8        */ 
		/// <summary>
		/// The Parity and StopBits enums are byte-sized so they occupy one byte each, as in the
		/// native layout.
		/// </summary>
		public Parity Parity;       /* 0-4=None,Odd,Even,Mark,Space    */ 
		public StopBits StopBits;     /* 0,1,2 = 1, 1.5, 2               */ 
		public byte XonChar;        /* Tx and Rx X-ON character        */ 
		public byte XoffChar;       /* Tx and Rx X-OFF character       */ 
		public byte ErrorChar;      /* Error replacement char          */ 
		public byte EofChar;        /* End of Input character          */ 
		public byte EvtChar;        /* Received Event character        */ 
		public ushort wReserved1;      /* Fill for now.                   */
	}
    
    public enum Parity : byte
    {
        NONE = 0,
        ODD = 1,
        EVEN = 2,
        MARK= 3,
        SPACE = 4
    }
	[Flags]
	public enum PurgeFlags : uint
	{
		TXABORT = 0x0001, // Kill the pending/current writes to the comm port.
		RXABORT = 0x0002, // Kill the pending/current reads to the comm port.
		TXCLEAR = 0x0004, // Kill the transmit queue if there.
		RXCLEAR = 0x0008, // Kill the typeahead buffer if there.
	}
    public enum StopBits : byte
    {
        ONE = 0,
        ONE5 = 1,
        TWO = 2
    }
    #endregion

}
