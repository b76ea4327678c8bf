// STAND-IN (not part of the product): this machine has no Win32 serial API (kernel32, FTD2XX).
// PathSerialPort is an INativeSerialPort for port names that are paths ("/dev/ttyS0", a socat
// pty) and hands every call on to Mono's System.IO.Ports.SerialPort. Compiled into MiriTor.Serial;
// SerialPort.OpenPort opens it for such names. Its "overlapped" Read and Write complete at once
// (return true), so OverlappedReader and OverlappedWriter work unchanged. A pty has no modem
// lines: run with stubs/ptyshim.so in LD_PRELOAD (see README).
using System;
using System.Runtime.InteropServices;
using MiriTor.Win32;

namespace MiriTor.Serial
{
    public class PathSerialPort : INativeSerialPort
    {
        private readonly System.IO.Ports.SerialPort port;
        private COMMTIMEOUTS timeouts;
        private CommEvents commMask;

        public static bool ParseName(string name)
        {
            return name != null && name.StartsWith("/");
        }

        public static PathSerialPort Open(string name)
        {
            var p = new PathSerialPort(name);
            try
            {
                p.port.Open();
            }
            catch (Exception ex)
            {
                throw new ArgumentException(string.Format("Serial port '{0}' could not be opened: {1}", name, ex.Message), ex);
            }
            return p;
        }

        private PathSerialPort(string name)
        {
            port = new System.IO.Ports.SerialPort(name);
            port.ReadTimeout = 100;
        }

        public bool IsOpen { get { return port.IsOpen; } }

        public DCB CommState
        {
            get
            {
                DCB dcb = new DCB();
                dcb.BaudRate = (uint)port.BaudRate;
                dcb.ByteSize = (byte)port.DataBits;
                dcb.Parity = (MiriTor.Win32.Parity)(byte)port.Parity;
                dcb.StopBits = port.StopBits == System.IO.Ports.StopBits.Two ? MiriTor.Win32.StopBits.TWO
                    : port.StopBits == System.IO.Ports.StopBits.OnePointFive ? MiriTor.Win32.StopBits.ONE5 : MiriTor.Win32.StopBits.ONE;
                return dcb;
            }
            set
            {
                port.BaudRate = (int)value.BaudRate;
                port.DataBits = value.ByteSize;
                port.Parity = (System.IO.Ports.Parity)(byte)value.Parity;
                port.StopBits = value.StopBits == MiriTor.Win32.StopBits.TWO ? System.IO.Ports.StopBits.Two
                    : value.StopBits == MiriTor.Win32.StopBits.ONE5 ? System.IO.Ports.StopBits.OnePointFive : System.IO.Ports.StopBits.One;
                port.Handshake = (value.Flags & DCBFlags.fOutX) != 0 ? System.IO.Ports.Handshake.XOnXOff : System.IO.Ports.Handshake.None;
            }
        }

        /// <summary>
        /// A read waits at most ReadTotalTimeoutConstant ms (100 ms when it is 0) for its first byte.
        /// </summary>
        public COMMTIMEOUTS CommTimeouts
        {
            get { return timeouts; }
            set
            {
                timeouts = value;
                port.ReadTimeout = value.ReadTotalTimeoutConstant > 0 && value.ReadTotalTimeoutConstant < int.MaxValue ? (int)value.ReadTotalTimeoutConstant : 100;
                port.WriteTimeout = value.WriteTotalTimeoutConstant > 0 && value.WriteTotalTimeoutConstant < int.MaxValue ? (int)value.WriteTotalTimeoutConstant : System.IO.Ports.SerialPort.InfiniteTimeout;
            }
        }

        public CommEvents CommMask { get { return commMask; } set { commMask = value; } }

        public ModemStatus ModemStatus
        {
            get
            {
                ModemStatus s = 0;
                if (port.CtsHolding) s |= ModemStatus.MS_CTS_ON;
                if (port.DsrHolding) s |= ModemStatus.MS_DSR_ON;
                if (port.CDHolding) s |= ModemStatus.MS_RLSD_ON;
                return s;
            }
        }

        public int GetLastWin32Error() { return 0; }
        public int GetLastOverlapError() { return 0; }

        public void Close() { port.Close(); }
        public void Dispose() { port.Dispose(); }

        public bool Read(byte[] buffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead)
        {
            int n;
            try
            {
                n = port.Read(buffer, 0, (int)nNumberOfBytesToRead);
            }
            catch (TimeoutException)
            {
                lpNumberOfBytesRead = 0;
                return true;
            }
            // Mono answers a hung-up line (the other end of a pty closed) with 0 bytes at once.
            if (n == 0)
                throw new System.IO.IOException("Serial line closed");
            lpNumberOfBytesRead = (uint)n;
            return true;
        }

        public bool Read(IntPtr lpBuffer, uint numberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped)
        {
            byte[] buffer = new byte[numberOfBytesToRead];
            Read(buffer, numberOfBytesToRead, out lpNumberOfBytesRead);
            Marshal.Copy(buffer, 0, lpBuffer, (int)lpNumberOfBytesRead);
            return true;
        }

        public bool Write(byte[] buffer, uint numberOfBytesToWrite, out uint numberOfBytesWritten)
        {
            port.Write(buffer, 0, (int)numberOfBytesToWrite);
            numberOfBytesWritten = numberOfBytesToWrite;
            return true;
        }

        public bool Write(IntPtr lpBuffer, uint numberOfBytesToWrite, out uint numberOfBytesWritten, IntPtr lpOverlapped)
        {
            byte[] buffer = new byte[numberOfBytesToWrite];
            Marshal.Copy(lpBuffer, buffer, 0, (int)numberOfBytesToWrite);
            return Write(buffer, numberOfBytesToWrite, out numberOfBytesWritten);
        }

        public bool GetOverlappedResult(IntPtr lpOverlapped, out uint numberOfBytesTransferred, bool bWait)
        {
            // Every read and write completes inside its own call, so nothing is ever pending.
            numberOfBytesTransferred = 0;
            return true;
        }

        public void CancelIo() { }

        public void ClearCommError(out CommErrors errors, out COMSTAT comstat)
        {
            errors = 0;
            comstat = new COMSTAT();
        }
        public void ClearCommError(out CommErrors errors) { errors = 0; }
        public void ClearCommError() { }

        public void PurgeComm(PurgeFlags purgeFlags)
        {
            if ((purgeFlags & PurgeFlags.RXCLEAR) != 0) port.DiscardInBuffer();
            if ((purgeFlags & PurgeFlags.TXCLEAR) != 0) port.DiscardOutBuffer();
        }

        public void EscapeCommFunction(EscapeFunction dwFunc)
        {
            switch (dwFunc)
            {
                case EscapeFunction.SETRTS: port.RtsEnable = true; break;
                case EscapeFunction.CLRRTS: port.RtsEnable = false; break;
                case EscapeFunction.SETDTR: port.DtrEnable = true; break;
                case EscapeFunction.CLRDTR: port.DtrEnable = false; break;
                case EscapeFunction.SETBREAK: port.BreakState = true; break;
                case EscapeFunction.CLRBREAK: port.BreakState = false; break;
            }
        }

        public void SetupComm(uint rxBufferSize, uint txBufferSize) { }
        public void SetBreak(bool bOn) { port.BreakState = bOn; }
        public void SetRTS(bool bOn) { port.RtsEnable = bOn; }

        public void WaitCommEvent(out CommEvents dwEvent, IntPtr lpOverlapped) { throw new NotSupportedException("WaitCommEvent"); }
        public void WaitCommEvent(out CommEvents dwEvent) { throw new NotSupportedException("WaitCommEvent"); }
    }
}
