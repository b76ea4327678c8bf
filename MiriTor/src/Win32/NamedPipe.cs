// NamedPipe.cs
// Description:
//   Wrapper object for a Win32 named pipe object
//

using System;
using System.Text;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace MiriTor.Win32
{
    /// <summary>
    /// Wraps one Win32 named pipe handle, either a server instance or a client connection.
    /// Instances come only from the static factories, because the constructor is protected. The
    /// instance methods do blocking I/O on the handle held by the NativeFile base.
    /// </summary>
    public class NamedPipe : NativeFile, IDisposable
    {
        #region Constant

        /// <summary>
        /// Buffer sizes are in bytes. The TX and RX values go to CreateNamedPipe as the output and
        /// input buffer sizes of each server instance.
        /// </summary>
        private const int DEFAULT_BUFFER_SIZE = 4096;
        private const int DEFAULT_RX_BUFFERSIZE = 4096;
        private const int DEFAULT_TX_BUFFERSIZE = 4096;

        /// <summary>
        /// 255 is the Win32 value that places no fixed limit on how many server instances may share
        /// one pipe name.
        /// </summary>
        private const uint PIPE_UNLIMITED_INSTANCES = 255;

        #endregion

        #region Enum

        /// <summary>
        /// These are the pipe access bits of the open mode. DUPLEX is 0x3, so the server end can
        /// both read and write.
        /// </summary>
        [Flags]
        public enum PipeAccess : uint
        {
            INBOUND = 0x00000001,
            OUTBOUND = 0x00000002,
            DUPLEX = INBOUND | OUTBOUND,
        }

        /// <summary>
        /// Several members are zero, so they only name the defaults. For example, PIPE_TYPE_BYTE |
        /// PIPE_WAIT is 0: a byte pipe with blocking calls. OR-ing in the two message bits gives
        /// 0x6.
        /// </summary>
        [Flags]
        public enum PipeCreateMode : uint
        {
            PIPE_TYPE_BYTE = 0x00000000,
            PIPE_TYPE_MESSAGE = 0x00000004,
            READMODE_BYTE = 0x00000000,
            READMODE_MESSAGE = 0x00000002,
            PIPE_WAIT = 0x00000000,
            PIPE_NOWAIT = 0x00000001,
        }

        /// <summary>
        /// Only the read-mode and wait-mode bits are kept here. SetNamedPipeHandleState can change
        /// those after creation, but it cannot change the pipe type.
        /// </summary>
        [Flags]
        public enum PipeReadMode : uint
        {
            READMODE_BYTE = 0x00000000,
            READMODE_MESSAGE = 0x00000002,
            PIPE_WAIT = 0x00000000,
            PIPE_NOWAIT = 0x00000001,
        }

        /// <summary>
        /// Timeout values for WaitNamedPipe. USE_DEFAULT_WAIT (0) falls back to the default timeout
        /// the server gave at creation. WAIT_FOREVER (all bits set) waits with no limit.
        /// </summary>
        [Flags]
        public enum PipeWait : uint
        {
            USE_DEFAULT_WAIT = 0x00000000,
            WAIT_FOREVER = 0xFFFFFFFF
        }

        #endregion

        #region Ctor

        /// <summary>
        /// Only hands the name and handle to NativeFile, which owns the handle from then on.
        /// </summary>
        protected NamedPipe(string name, SafeFileHandle hFile) : base(name, hFile)
        {
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Each call creates one more server instance of the named pipe. Repeated calls with the
        /// same name add instances for further clients, up to PIPE_UNLIMITED_INSTANCES. The handle
        /// is not yet connected, so call Connect before reading or writing.
        /// </summary>
        public static NamedPipe Create(
            string pipeName,
            bool messageMode,
            bool overlapped)
        {
            string fullPipeName = MakePipeName(pipeName);
            uint openMode = (uint)PipeAccess.DUPLEX;
            if (overlapped)
            {
                // With FILE_FLAG_OVERLAPPED set, reads and writes on this handle may complete
                // asynchronously. That mode is for use with the overlapped reader and writer, not
                // the blocking Read/Write below.
                openMode |= (uint)FileFlags.OVERLAPPED;
            }

            PipeCreateMode pipeMode = PipeCreateMode.PIPE_TYPE_BYTE | PipeCreateMode.PIPE_WAIT;
            if (messageMode)
            {
                // Message mode sets both the type and the read mode. Each Write is then delivered
                // as one message, and each Read returns at most one message.
                pipeMode |= PipeCreateMode.PIPE_TYPE_MESSAGE | PipeCreateMode.READMODE_MESSAGE;
            }

            // A default timeout of 0 lets the system choose its own default for WaitNamedPipe. The
            // null security attributes give the pipe a default security descriptor.
            SafeFileHandle hFile = Win32.CreateNamedPipe(
                        fullPipeName,
                        openMode,
                        pipeMode,
                        PIPE_UNLIMITED_INSTANCES,
                        DEFAULT_TX_BUFFERSIZE, DEFAULT_RX_BUFFERSIZE,
                        0,
                        IntPtr.Zero);
            if (hFile == null || hFile.IsInvalid)
                ThrowLastWin32Error();
            // The stored name is the bare pipeName, without the \\.\pipe\ prefix.
            return new NamedPipe(pipeName, hFile);
        }

        /// <summary>
        /// Creates a message-mode server instance with a synchronous handle.
        /// </summary>
        public static NamedPipe Create(string pipeName)
        {
            return Create(pipeName, true, false);
        }

        /// <summary>
        /// Opens the client end of an existing pipe. If the pipe does not exist, CreateFile fails
        /// with an error other than ERROR_PIPE_BUSY, and that error is thrown at once. timeout is
        /// in milliseconds, or one of the PipeWait values.
        /// </summary>
        public static NamedPipe CreateClient(string pipeName, uint timeout)
        {
            string fullPipeName = MakePipeName(pipeName);
            SafeFileHandle hFile = NativeFile.Win32.CreateFile(
                fullPipeName,
                FileAccess.GENERIC_READ | FileAccess.GENERIC_WRITE,
                FileShare.NONE,
                IntPtr.Zero,
                CreationDisposition.OPEN_EXISTING,
                0,
                IntPtr.Zero);
            if (hFile == null || hFile.IsInvalid)
            {
                int iError = Marshal.GetLastWin32Error();
                // A busy pipe means every server instance already has a client. Only that case is
                // worth waiting for.
                if (iError != Win32Error.ERROR_PIPE_BUSY)
                    throw new Win32Exception(iError);

                // WaitNamedPipe returns true once an instance is free to connect. A false result,
                // from timeout or any other error, becomes an ApplicationException without the
                // Win32 error code.
                if (!Win32.WaitNamedPipe(fullPipeName, timeout))
                    throw new ApplicationException("failed to open pipe");
                // Retries exactly once. If another client takes the freed instance first, this
                // open fails and its error is thrown.
                hFile = NativeFile.Win32.CreateFile(
                    fullPipeName,
                    FileAccess.GENERIC_READ | FileAccess.GENERIC_WRITE,
                    FileShare.NONE,
                    IntPtr.Zero,
                    CreationDisposition.OPEN_EXISTING,
                    0,
                    IntPtr.Zero);
                if (hFile == null || hFile.IsInvalid)
                    ThrowLastWin32Error();
            }

            return new NamedPipe(pipeName, hFile);
        }

        /// <summary>
        /// Makes one round trip in a single system call: connect to the pipe, send, receive one
        /// reply, close. Going by the arguments passed, rx is the data sent and tx receives the
        /// reply. nRead counts the bytes written into tx.
        /// </summary>
        public static void Call(
            string pipeName,
            byte[] rx,
            byte[] tx,
            out uint nRead,
            uint timeout)
        {
            string fullPipeName = MakePipeName(pipeName);

            // Both arrays must be non-null, since their Length is read here. The whole of rx is
            // sent, and at most tx.Length bytes are accepted back.
            bool bSuccess = Win32.CallNamedPipe(fullPipeName, rx, (uint)rx.Length,
                tx,
                (uint)tx.Length,
                out nRead,
                timeout);
            if (!bSuccess)
                ThrowLastWin32Error();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Blocks until a client opens this server instance, because no OVERLAPPED structure is
        /// passed.
        /// </summary>
        public void Connect()
        {
            bool bSuccess = Win32.ConnectNamedPipe(hFile, IntPtr.Zero);
            if (!bSuccess)
            {
                int iError = Marshal.GetLastWin32Error();
                // ERROR_PIPE_CONNECTED means a client connected between Create and this call. The
                // pipe is then already usable, so it counts as success.
                if (iError != Win32Error.ERROR_PIPE_CONNECTED)
                    throw new Win32Exception(iError);
            }
        }

        /// <summary>
        /// Closes the server side's connection to the current client. The same instance can then be
        /// given to a new client with Connect.
        /// </summary>
        public void Disconnect()
        {
            bool bSuccess = Win32.DisconnectNamedPipe(hFile);
            if (!bSuccess)
                ThrowLastWin32Error();
        }

        /// <summary>
        /// Blocking write of the first len bytes of data. len must not exceed data.Length. Returns
        /// the count the system reports as written, and throws on failure.
        /// </summary>
        public uint Write(byte[] data, uint len)
        {
            uint nWritten;
            bool bSuccess = NativeFile.Win32.WriteFile(hFile, data, len, out nWritten, IntPtr.Zero);
            if (!bSuccess)
                ThrowLastWin32Error();
            return nWritten;
        }

        public uint Write(byte[] data)
        {
            return Write(data, (uint)data.Length);
        }

        /// <summary>
        /// Sends the UTF-8 bytes with no length prefix or terminator. In message mode the string
        /// arrives as one message.
        /// </summary>
        public uint Write(string data)
        {
            return Write(UTF8Encoding.UTF8.GetBytes(data));
        }

        /// <summary>
        /// Blocks until data arrives and returns the byte count. In message mode, a message larger
        /// than nRequested makes ReadFile report failure with more data pending, which surfaces
        /// here as an exception.
        /// </summary>
        public uint Read(byte[] buffer, uint nRequested)
        {
            uint nRead;
            bool bSuccess = NativeFile.Win32.ReadFile(hFile, buffer, nRequested, out nRead, IntPtr.Zero);
            if (!bSuccess)
                ThrowLastWin32Error();
            return nRead;
        }

        public uint Read(byte[] buffer)
        {
            return Read(buffer, (uint)buffer.Length);
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Builds a local-machine pipe path, so "ctl" becomes \\.\pipe\ctl.
        /// </summary>
        private static string MakePipeName(string name)
        {
            return @"\\.\pipe\" + name;
        }

        #endregion
    
        #region Win32 Functions

        /// <summary>
        /// Derives from NativeFile.Win32 so that CreateFile, ReadFile and WriteFile sit beside the
        /// pipe-specific imports below. The IntPtr overloads let callers pass null for optional
        /// buffers or parameters.
        /// </summary>
        class Win32 : NativeFile.Win32
        {
            /// <summary>
            /// CharSet.Auto resolves to the wide-character entry point on NT-based Windows.
            /// SetLastError lets callers read the failure code through Marshal.GetLastWin32Error.
            /// </summary>
            [DllImport("kernel32.dll", EntryPoint = "CreateNamedPipe", SetLastError = true, CharSet = CharSet.Auto)]
            public static extern SafeFileHandle CreateNamedPipe(
                string pipeName,                      // pipe name
                uint dwOpenMode,                      // pipe open mode
                PipeCreateMode dwPipeMode,            // pipe-specific modes
                uint nMaxInstances,                   // maximum number of instances
                uint nOutBufferSize,                  // output buffer size
                uint nInBufferSize,                   // input buffer size
                uint nDefaultTimeOut,                 // time-out interval
                IntPtr lpSecurityAttributes           // SD
            );

            [DllImport("kernel32.dll", EntryPoint = "ConnectNamedPipe", SetLastError = true, CharSet = CharSet.Auto)]
            public static extern bool ConnectNamedPipe(
                SafeFileHandle hNamedPipe,            // handle to named pipe
                IntPtr lpOverlapped                   // overlapped structure
            );

            [DllImport("kernel32.dll", EntryPoint = "DisconnectNamedPipe", SetLastError = true, CharSet = CharSet.Auto)]
            public static extern bool DisconnectNamedPipe(
                SafeFileHandle hNamedPipe             // handle to named pipe
            );

            [DllImport("kernel32.dll", EntryPoint = "WaitNamedPipe", SetLastError = true, CharSet = CharSet.Auto)]
            public static extern bool WaitNamedPipe(
                string pipeName,                      // pipe name
                uint timeOut                          // time-out interval
            );

            /// <summary>
            /// The byte[] overload marshals managed arrays. The IntPtr overload at 274 takes native
            /// memory or null instead.
            /// </summary>
            [DllImport("kernel32.dll", EntryPoint = "CallNamedPipe", SetLastError = true, CharSet = CharSet.Auto)]
            public static extern bool CallNamedPipe(
            string pipeName,                          // pipe name
                byte [] inBuffer,                     // write buffer
                uint inBufferSize,                    // size of write buffer
                [Out] byte[] outBuffer,               // read buffer
                uint outBufferSize,                   // size of read buffer
                out uint numberOfBytesRead,           // number of bytes read
                uint nTimeOut                         // time-out interval                
            );

            [DllImport("kernel32.dll", EntryPoint = "CallNamedPipe", SetLastError = true, CharSet = CharSet.Auto)]
            public static extern bool CallNamedPipe(
                string pipeName,                      // pipe name
                IntPtr inBuffer,                      // write buffer
                uint inBufferSize,                    // size of write buffer
                IntPtr outBuffer,                     // read buffer
                uint outBufferSize,                   // size of read buffer
                out uint numberOfBytesRead,           // number of bytes read
                uint nTimeOut                         // time-out interval                
            );

            /// <summary>
            /// Writes one message and reads one reply on an already connected handle. This requires
            /// the pipe to be in message read mode.
            /// </summary>
            [DllImport("kernel32.dll", EntryPoint = "TransactNamedPipe", SetLastError = true, CharSet = CharSet.Auto)]
            public static extern bool TransactNamedPipe(
                SafeFileHandle hNamedPipe,            // handle to named pipe
                byte [] inBuffer,                     // data to write to pipe
                uint inBufferSize,                    // size of write buffer
                byte[] outBuffer,                     // data read from pipe
                uint outBufferSize,                   // size of read buffer
                out uint numberOfBytesRead,           // number of bytes read
                IntPtr lpOverlapped                   // overlapped structure
            );

            [DllImport("kernel32.dll", EntryPoint = "TransactNamedPipe", SetLastError = true, CharSet = CharSet.Auto)]
            public static extern bool TransactNamedPipe(
                SafeFileHandle hNamedPipe,            // handle to named pipe
                IntPtr inBuffer,                      // data to write to pipe
                uint inBufferSize,                    // size of write buffer
                IntPtr outBuffer,                     // data read from pipe
                uint outBufferSize,                   // size of read buffer
                out uint numberOfBytesRead,           // number of bytes read
                IntPtr lpOverlapped                   // overlapped structure
            );

            /// <summary>
            /// Changes the read or wait mode of an open handle. The overloads taking IntPtr for the
            /// collection count and timeout pass null, which leaves those settings unchanged.
            /// </summary>
            [DllImport("kernel32.dll", EntryPoint = "SetNamedPipeHandleState", SetLastError = true, CharSet = CharSet.Auto)]
            public static extern bool SetNamedPipeHandleState(
                SafeFileHandle hNamedPipe,            // pipe handle
                ref PipeReadMode lpMode,              // new pipe mode
                ref uint lpMaxCollectionCount,        // maximum bytes to collect on client
                ref uint lpCollectDataTimeout         // maximum time before transmission
            );

            [DllImport("kernel32.dll", EntryPoint = "SetNamedPipeHandleState", SetLastError = true, CharSet = CharSet.Auto)]
            public static extern bool SetNamedPipeHandleState(
                SafeFileHandle hNamedPipe,            // pipe handle
                ref PipeReadMode lpMode,              // new pipe mode
                IntPtr lpMaxCollectionCount,          // maximum bytes to collect on client
                IntPtr lpCollectDataTimeout           // maximum time before transmission
            );

            [DllImport("kernel32.dll", EntryPoint = "SetNamedPipeHandleState", SetLastError = true, CharSet = CharSet.Auto)]
            public static extern bool SetNamedPipeHandleState(
                SafeFileHandle hNamedPipe,            // pipe handle
                IntPtr lpMode,                        // new pipe mode
                IntPtr lpMaxCollectionCount,          // maximum bytes to collect on client
                IntPtr lpCollectDataTimeout           // maximum time before transmission
            );

            /// <summary>
            /// Only allows the class to be instantiated. Every member is static.
            /// </summary>
            public Win32() { }
        }

        #endregion

    }
}
