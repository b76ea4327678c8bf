/*
 * Wraps a Windows COM port handle. Open prefixes the name with "\\.\", opens it exclusively for
 * overlapped I/O, and hands the handle to the inherited NativeFile. Each property and method then
 * maps onto a kernel32 comm function called on the inherited hOpenFile, and that function's BOOL
 * result goes to ThrowFail. ParseName is a separate shape check that callers can make before Open.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using MiriTor.Win32;

namespace MiriTor.Serial
{
    /// <summary>
    /// A Windows COM port ("COM1".."COMn", any case), opened for overlapped I/O through kernel32.
    /// </summary>
    public class NativeSerialPort : NativeFile, INativeSerialPort
    {
        /// <summary>
        /// Anchored at both ends, so "COM" alone or "COM3x" fail, while "com0" and "COM007" match.
        /// </summary>
        private static readonly Regex comName = new Regex(@"^COM\d+$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Protected, so outside code gets instances only from Open, after the handle has been
        /// checked.
        /// </summary>
        protected NativeSerialPort(string name, SafeFileHandle hFile)
            : base(name, hFile)
        {
        }

        /// <summary>
        /// Checks only the form of the name, not whether such a port exists. Null gives false
        /// rather than throwing.
        /// </summary>
        public static bool ParseName(string name)
        {
            return name != null && comName.IsMatch(name);
        }

        /// <summary>
        /// The "\\.\" prefix lets ports above COM9 open too.
        /// </summary>
        public static NativeSerialPort Open(string name)
        {
            // Share mode 0 asks for exclusive access, so a second Open of the same port fails
            // while this handle is open. OPEN_EXISTING makes a missing port fail instead of
            // creating anything. The OVERLAPPED flag makes I/O on the handle asynchronous.
            SafeFileHandle hFile = Win32.CreateFile(
                @"\\.\" + name,
                MiriTor.Win32.FileAccess.GENERIC_READ | MiriTor.Win32.FileAccess.GENERIC_WRITE,
                0,
                IntPtr.Zero,
                CreationDisposition.OPEN_EXISTING,
                (uint)FileFlags.OVERLAPPED,
                IntPtr.Zero);

            // The error code is read right after CreateFile, before any other call can replace it.
            // It travels as the inner exception of the ArgumentException.
            if (hFile.IsInvalid)
                throw new ArgumentException(
                    String.Format("Serial port '{0}' could not be opened", name),
                    new Win32Exception(Marshal.GetLastWin32Error()));

            return (new NativeSerialPort(name, hFile));
        }

        public DCB CommState
        {
            get
            {
                DCB dcb = new DCB();
                // GetCommState expects DCBlength to hold the structure's size before the call.
                dcb.DCBlength = (uint)Marshal.SizeOf(typeof(DCB));
                ThrowFail(Win32.GetCommState(hOpenFile, ref dcb));
                return dcb;
            }
            set
            {
                // The length is filled in here, so callers need not set it. A set replaces every
                // field, so change a value read from the getter rather than a fresh DCB.
                value.DCBlength = (uint)Marshal.SizeOf(typeof(DCB));
                ThrowFail(Win32.SetCommState(hOpenFile, ref value));
            }
        }

        public COMMTIMEOUTS CommTimeouts
        {
            get
            {
                COMMTIMEOUTS timeouts;
                ThrowFail(Win32.GetCommTimeouts(hOpenFile, out timeouts));
                return timeouts;
            }
            set
            {
                ThrowFail(Win32.SetCommTimeouts(hOpenFile, ref value));
            }
        }

        /// <summary>
        /// These are the events that WaitCommEvent reports.
        /// </summary>
        public CommEvents CommMask
        {
            get
            {
                CommEvents eventMask;
                ThrowFail(Win32.GetCommMask(hOpenFile, out eventMask));
                return eventMask;
            }
            set
            {
                ThrowFail(Win32.SetCommMask(hOpenFile, value));
            }
        }

        /// <summary>
        /// Reads the current state of the modem input lines.
        /// </summary>
        public ModemStatus ModemStatus
        {
            get
            {
                ModemStatus stat;
                ThrowFail(Win32.GetCommModemStatus(hOpenFile, out stat));
                return stat;
            }
        }

        /// <summary>
        /// Only meaningful straight after a failing call on the same thread, because later calls
        /// may overwrite the error code.
        /// </summary>
        public int GetLastWin32Error()
        {
            return Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// After a communications error, Windows suspends I/O on the port until ClearCommError is
        /// called. The out values give the error flags and the queue status.
        /// </summary>
        public void ClearCommError(out CommErrors errors, out COMSTAT comstat)
        {
            ThrowFail(Win32.ClearCommError(hOpenFile, out errors, out comstat));
        }

        public void ClearCommError(out CommErrors errors)
        {
            COMSTAT comstat;
            ClearCommError(out errors, out comstat);
        }

        /// <summary>
        /// Clears the error state and discards what it reports.
        /// </summary>
        public void ClearCommError()
        {
            CommErrors errors;
            ClearCommError(out errors);
        }

        /// <summary>
        /// The flags choose which buffers to clear and which pending reads or writes to abort.
        /// </summary>
        public void PurgeComm(PurgeFlags purgeFlags)
        {
            ThrowFail(Win32.PurgeComm(hOpenFile, purgeFlags));
        }

        public void EscapeCommFunction(EscapeFunction dwFunc)
        {
            ThrowFail(Win32.EscapeCommFunction(hOpenFile, dwFunc));
        }

        /// <summary>
        /// The sizes are recommendations to the driver for its input and output queues.
        /// </summary>
        public void SetupComm(uint rxBufferSize, uint txBufferSize)
        {
            ThrowFail(Win32.SetupComm(hOpenFile, rxBufferSize, txBufferSize));
        }

        /// <summary>
        /// While on, the break state holds the line in spacing and transmission stops until it is
        /// cleared.
        /// </summary>
        public void SetBreak(bool bOn)
        {
            ThrowFail(bOn ? Win32.SetCommBreak(hOpenFile) : Win32.ClearCommBreak(hOpenFile));
        }

        public void SetRTS(bool bOn)
        {
            EscapeCommFunction(bOn ? EscapeFunction.SETRTS : EscapeFunction.CLRRTS);
        }

        public void WaitCommEvent(out CommEvents dwEvent, IntPtr lpOverlapped)
        {
            ThrowFail(Win32.WaitCommEvent(hOpenFile, out dwEvent, lpOverlapped));
        }

        public void WaitCommEvent(out CommEvents dwEvent)
        {
            WaitCommEvent(out dwEvent, IntPtr.Zero);
        }

        /// <summary>
        /// "new" hides NativeFile.Win32, so Win32.CreateFile in Open still resolves through the
        /// base class. SetLastError = true on each import is what lets GetLastWin32Error and
        /// Marshal.GetLastWin32Error see these functions' errors.
        /// </summary>
        new class Win32 : NativeFile.Win32
        {
            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool GetCommState(SafeFileHandle hFile, ref DCB lpDCB);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool SetCommState(SafeFileHandle hFile, ref DCB lpDCB);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool GetCommTimeouts(SafeFileHandle hFile, out COMMTIMEOUTS lpCommTimeouts);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool SetCommTimeouts(SafeFileHandle hFile, ref COMMTIMEOUTS lpCommTimeouts);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool GetCommMask(SafeFileHandle hFile, out CommEvents lpEvtMask);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool SetCommMask(SafeFileHandle hFile, CommEvents dwEvtMask);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool GetCommModemStatus(SafeFileHandle hFile, out ModemStatus lpModemStat);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool ClearCommError(SafeFileHandle hFile, out CommErrors lpErrors, out COMSTAT lpStat);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool PurgeComm(SafeFileHandle hFile, PurgeFlags dwFlags);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool EscapeCommFunction(SafeFileHandle hFile, EscapeFunction dwFunc);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool SetupComm(SafeFileHandle hFile, uint dwInQueue, uint dwOutQueue);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool SetCommBreak(SafeFileHandle hFile);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool ClearCommBreak(SafeFileHandle hFile);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool WaitCommEvent(SafeFileHandle hFile, out CommEvents lpEvtMask, IntPtr lpOverlapped);
        }
    }
}
