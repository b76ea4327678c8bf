using System;
using System.ComponentModel;
using System.IO.Ports;
using System.IO;
using System.Reflection; // For the Dispose workaround
using System.Runtime.InteropServices;
using System.Threading; // Thread, for WaitCommEvent
using System.Windows.Forms;
using DynoConfigurator;


namespace DynoConfigurator
{
    /// <summary>
    /// Open and Close hide the base methods with new, so a call through a SerialPort-typed
    /// reference reaches the base versions, not these.
    /// </summary>
    public class DynoSerialPort : SerialPort
    {
        public struct sPortConfig
        {
            public string portName;
            public StopBits stopBits;
            public int baudRate;
            public Parity parity;
            public int dataBits;
            public Handshake handshake;
        };

        public SerialHandler.SerialPortClosure ObjSerialClosure = new SerialHandler.SerialPortClosure();
        
        public DynoSerialPort() : base()
        {
        }
        public DynoSerialPort(IContainer container) : base(container)
        {
        }
        public DynoSerialPort(String portName) : base(portName)
        {
        }
        public DynoSerialPort(String portName, int baudRate) : base(portName, baudRate)
        {
        }
        public DynoSerialPort(String portName, int baudRate, Parity parity) : base(portName, baudRate, parity)
        {
        }
        public DynoSerialPort(String portName, int baudRate, Parity parity, int dataBits) : base(portName, baudRate, parity, dataBits)
        {
        }
        public DynoSerialPort(String portName, int baudRate, Parity parity, int dataBits, StopBits stopBits) : base(portName, baudRate, parity, dataBits, stopBits)
        {
        }

        /// <summary>
        /// Each setter is applied in this order and validates on its own. A null portName throws
        /// ArgumentNullException before anything else is set, a later invalid value leaves earlier
        /// ones applied, and PortName cannot change while the port is open.
        /// </summary>
        public void SetConfig(sPortConfig cfg)
        {
            this.PortName = cfg.portName;
            this.StopBits = cfg.stopBits;
            this.BaudRate = cfg.baudRate;
            this.Parity = cfg.parity;
            this.DataBits = cfg.dataBits;
            this.Handshake = cfg.handshake;
            
        }

        /// <summary>
        /// Any exception from SerialPortFixer is swallowed, so opening is never blocked by it.
        /// </summary>
        new public void Open()
        {
            try
            {
                SerialPortFixer.SetAbortOnError(this.PortName);   // Fix the serial class to treat errors internally and not force a crash the entire application.
            }
            catch
            {
                // No strict requirement to fail - maybe someone is using this class to create serial ports on a different computer?
            }

            base.Open();

            try
            {
                // This must follow base.Open, because BaseStream throws InvalidOperationException
                // on a closed port. Dispose re-registers the finalizer.
                GC.SuppressFinalize(this.BaseStream);
            }
            catch
            {
            }            
        }

        private bool bDisposing;

        /// <summary>
        /// Any exception from base.Close is swallowed, so closing an already-lost port reports
        /// nothing.
        /// </summary>
        new public void Close()
        {
            try
            {
                base.Close();
            }
            catch
            {
            }
            
        }

        /// <summary>
        /// SafeDisconnect runs before base.Dispose, so the event loop is stopped before the base
        /// class tears the port down. If the port is not open, reading BaseStream throws and the
        /// block is skipped straight to base.Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // SafeDisconnect closes the port, and a port whose stream is still marked open
            // disposes again: only the outer call does the work.
            if (bDisposing) return;
            bDisposing = true;
            try
            {
                SafeDisconnect(this, this.BaseStream);

                if (this.BaseStream != null)
                {
                    GC.ReRegisterForFinalize(this.BaseStream);
                }
            }
            catch
            {
            }

            base.Dispose(disposing);
        }

        /// Signals to the internal event loop that the given SerialStream is to no longer be used,
        /// and the given SerialPort is to be closed. This is called in a very particular order
        /// to make sure the disposal gets removed properly -- the .NET 1.1 SerialPort class
        /// has a bug in it where it would not properly signal it to shut down and would crash the
        /// application when a serial port was open and the application was exited in one of several
        /// manners (close window or terminate application from task manager, for example). There is
        /// specific code designed to work around the design flaws in .NET 1.1. In .NET 2.0, this workaround
        /// might not be necessary because the newer version checks a "closed" flag before shutting down
        /// the worker thread.
        public static void SafeDisconnect(DynoSerialPort port, Stream internalSerialStream)
        {
            // Both finalizers are suppressed first, so the GC cannot finalize either object
            // halfway through this shutdown.
            GC.SuppressFinalize(port);
            GC.SuppressFinalize(internalSerialStream);

            // The order is fixed: stop the event loop, then close the stream, then close the port.
            // Each close has its own try, so a failing stream close still lets the port close.
            ShutdownEventLoopHandler(internalSerialStream);

            try
            {
                Console.WriteLine("Disposing internal serial stream");
                internalSerialStream.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception in serial stream shutdown of port {0}: {1}", port.PortName, e);
            }

            try
            {
                Console.WriteLine("Disposing serial port");
                port.Close();
            }
            catch (Exception f)
            {
                Console.WriteLine("Exception in port {0} shutdown: {1}", port.PortName, f);
            }

           
        }

        // This routine sets the fields within the SerialPort class and internally-held Stream
        // class that control whether or not it is expected for the class to shut down. If you
        // fail to signal the class before exiting, the event handling thread will throw an
        // IndexOutOfRange exception pertaining to the SerialPort's internal event array being
        // empty. This workaround is designed to remove those.
        private static void ShutdownEventLoopHandler(Stream internalSerialStream)
        {
            // Any exception is logged and swallowed, so disposal always goes on to close the
            // stream and port.
            try
            {
                Console.WriteLine("Working around .NET SerialPort class Dispose bug");

                // First, fetch a reference to the "eventRunner" instance field of the internalSerialStream.
                FieldInfo eventRunnerField = internalSerialStream.GetType().GetField("eventRunner", BindingFlags.Instance | BindingFlags.NonPublic);

                if (eventRunnerField == null)
                {
                    Console.WriteLine("Unable to find EventLoopRunner field. SerialPort workaround failure. Application may crash after disposing SerialPort unless .NET 1.1 unhandled exception policy is enabled from the application's config file.");
                    return;
                }

                // Use the reflection interfaces to fetch the value
                object eventRunner = eventRunnerField.GetValue(internalSerialStream);

                // Fetch the field information from the private variables and save a reference to the actual object instance.
                Type type = eventRunner.GetType();
                // These names must match the runtime's private field names exactly. Any mismatch
                // makes GetField return null and the method returns having changed nothing.
                FieldInfo endEventLoopFieldInfo = type.GetField("endEventLoop", BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo eventLoopEndedSignalFieldInfo = type.GetField("eventLoopEndedSignal", BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo waitCommEventWaitHandleFieldInfo = type.GetField("waitCommEventWaitHandle", BindingFlags.Instance | BindingFlags.NonPublic);

                if (endEventLoopFieldInfo == null || eventLoopEndedSignalFieldInfo == null || waitCommEventWaitHandleFieldInfo == null)
                {
                    Console.WriteLine("Unable to find the EventLoopRunner internal wait handle or loop signal fields. SerialPort workaround failure. Application may crash after disposing SerialPort unless .NET 1.1 unhandled exception policy is enabled from the application's config file.");
                    return;
                }

                // First, we have to signal the endEventLoop to sleep.
                Console.WriteLine("Waiting for the SerialPort internal EventLoopRunner thread to finish...");
                EventWaitHandle eventLoopEndedEvent = (EventWaitHandle) eventLoopEndedSignalFieldInfo.GetValue(eventRunner);
                // A handle of another type throws InvalidCastException here, which the outer catch
                // logs.
                EventWaitHandle waitCommEventWaitHandle = (ManualResetEvent) waitCommEventWaitHandleFieldInfo.GetValue(eventRunner);

                // The stop flag is set before the wait handle is pulsed, so the loop sees it as
                // soon as WaitCommEvent wakes.
                endEventLoopFieldInfo.SetValue(eventRunner, true);

                // Then, signal WaitCommEvent to allow the thread to continue and end.
                do
                {
                    // The loop has no retry limit. It pulses the handle again every 2000 ms and
                    // returns only once eventLoopEndedSignal is signaled.
                    waitCommEventWaitHandle.Set();

                } while (!eventLoopEndedEvent.WaitOne(2000)); // Wait for approximately 2 seconds

                Console.WriteLine("Wait completed. Now it is safe to continue disposal.");
            }
            catch (Exception e)
            {
                Console.WriteLine("SerialPort workaround failure. Application may crash after disposing SerialPort unless .NET 1.1 unhandled exception policy is enabled from the application's config file: {0}", e);
            }
        }
    }
}



namespace SerialHandler
{
        public class SerialPortClosure
        {
            public enum ECreationDisposition : uint
            {
                New = 1,
                CreateAlways = 2,
                OpenExisting = 3,
                OpenAlways = 4,
                TruncateExisting = 5
            }

            [Flags]
            public enum EFileAccess : uint
            {
                Delete = 0x00010000,
                ReadControl = 0x00020000,
                WriteDAC = 0x00040000,
                WriteOwner = 0x00080000,
                Synchronize = 0x00100000,
                StandardRightsRequired = 0x000F0000,
                StandardRightsRead = 0x00020000,
                /// <summary>
                /// StandardRightsRead, Write and Execute share one value, so combining them adds
                /// nothing.
                /// </summary>
                StandardRightsWrite = 0x00020000,
                StandardRightsExecute = 0x00020000,
                StandardRightsAll = 0x001F0000,
                SpecificRightsAll = 0x0000FFFF,
                AccessSystemSecurity = 0x01000000,
                MaximumAllowed = 0x02000000,
                GenericRead = 0x80000000,
                GenericWrite = 0x40000000,
                GenericExecute = 0x20000000,
                GenericAll = 0x10000000
            }

            [Flags]
            private enum EFileAttributes : uint
            {
                Readonly = 0x00000001,
                Hidden = 0x00000002,
                System = 0x00000004,
                Directory = 0x00000010,
                Archive = 0x00000020,
                Device = 0x00000040,
                Normal = 0x00000080,
                Temporary = 0x00000100,
                SparseFile = 0x00000200,
                ReparsePoint = 0x00000400,
                Compressed = 0x00000800,
                Offline = 0x00001000,
                NotContentIndexed = 0x00002000,
                Encrypted = 0x00004000,
                Write_Through = 0x80000000,
                Overlapped = 0x40000000,
                NoBuffering = 0x20000000,
                RandomAccess = 0x10000000,
                SequentialScan = 0x08000000,
                DeleteOnClose = 0x04000000,
                BackupSemantics = 0x02000000,
                PosixSemantics = 0x01000000,
                OpenReparsePoint = 0x00200000,
                OpenNoRecall = 0x00100000,
                FirstPipeInstance = 0x00080000
            }

            [Flags]
            public enum EFileShare : uint
            {
                None = 0x00000000,
                Read = 0x00000001,
                Write = 0x00000002,
                Delete = 0x00000004
            }

            /// <summary>
            /// Field order matches the native OVERLAPPED, and the default sequential layout keeps
            /// it.
            /// </summary>
            private struct OVERLAPPED
            {
                public UIntPtr Internal;
                public UIntPtr InternalHigh;
                public uint Offset;
                public uint OffsetHigh;
                public IntPtr EventHandle;
            }


            /// <summary>
            /// startSerialMonitorThread resets this to true, so a stopped monitor can be started
            /// again.
            /// </summary>
            private bool bContinueSerialMonitorThread = true;

            private const uint SERIAL_EV_EVENT2 = 0x1000;

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool WaitCommEvent(Microsoft.Win32.SafeHandles.SafeFileHandle hFile, out uint lpEvtMask, IntPtr lpOverlapped);

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool SetCommMask(Microsoft.Win32.SafeHandles.SafeFileHandle hFile, UInt32 dwEvtMask);    // Set Event Mask

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool GetCommMask(Microsoft.Win32.SafeHandles.SafeFileHandle hFile, out UInt32 lpEvtMask);

            [DllImport("kernel32.dll")]
            private static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
            private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(
                                                            string lpFileName,
                                                            [MarshalAs(UnmanagedType.U4)] EFileAccess fileAccess,
                                                            [MarshalAs(UnmanagedType.U4)] EFileShare fileShare,
                                                            IntPtr lpSecurityAttributes,
                                                            [MarshalAs(UnmanagedType.U4)] ECreationDisposition creationDisposition,
                                                            [MarshalAs(UnmanagedType.U4)] EFileAttributes flagsAndAttributes,
                                                            IntPtr hTemplateFile);

            // Import to call FormatMessage, to retrieve of the actual message for 'GetLastError' code.
            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
            private static extern int FormatMessage(int dwFlags, HandleRef lpSource, int dwMessageId, int dwLanguageId, System.Text.StringBuilder lpBuffer, int nSize, IntPtr arguments);

            // Retrieves the actual system message for a GetLastError() returned code.
            private static void WinIoError()
            {
                // This must be read right after the failing call, before any other SetLastError
                // P/Invoke overwrites it.
                int errorCode = Marshal.GetLastWin32Error();
                GetMessage(errorCode);
            }

            // Gets the Win32 message for the specified error code.
            private static string GetMessage(int errorCode)
            {
                // Capacity 512 is passed as nSize. A longer message makes FormatMessage fail and
                // "Unknown Error" is returned.
                System.Text.StringBuilder msgBuffer = new System.Text.StringBuilder(512);

                if (FormatMessage(
                    12800, // FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS | FORMAT_MESSAGE_ARGUMENT_ARRAY
                    new HandleRef(null, IntPtr.Zero),
                    errorCode,
                    0, // Default language ID.
                    msgBuffer,
                    msgBuffer.Capacity,
                    IntPtr.Zero) != 0)
                    return msgBuffer.ToString();
                else
                    return "Unknown Error";
            }

            // Converts to HRESULT from an error code.
            private static int MakeHrFromErrorCode(int errorCode)
            {
                // From winerror.h
                // #define __HRESULT_FROM_WIN32(x) ((HRESULT)(x) <= 0 ? ((HRESULT)(x)) : ((HRESULT) (((x) & 0x0000FFFF) | (FACILITY_WIN32 << 16) | 0x80000000)))
                // #define _HRESULT_TYPEDEF_(_sc) ((HRESULT)_sc)
                // #define FACILITY_WIN32 7
                return ((int)-2147024896 | (errorCode));
            }




            public void WaitForUnexpectedComClosure(object objData)
            {
                const int ERROR_IO_PENDING = 997;
                const int ERROR_INVALID_PARAMETER = 87;

                // objData must be a DynoSerialPort. The cast throws otherwise, outside any try.
                DynoSerialPort objPort = (DynoSerialPort)objData;

                if ( string.IsNullOrEmpty(objPort.PortName))
                {
                    throw new ArgumentException("Invalid Serial Port", "portName");
                }

                string sPort = "" ;
                // Example: "COM3" becomes "\\.\COM3". The value is used only in log messages.
                sPort = "\\\\.\\" + objPort.PortName ;

                Console.WriteLine("*** Setting Up Event For Port" + sPort);

                // Get SafeFileHandle thru reflection...
                object internalSerialStream = typeof(SerialPort).GetField("internalSerialStream", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(objPort);
                
                // The stream is null until the port is opened, so this monitor must be started
                // after Open.
                if (null == internalSerialStream)
                {
                    // Port must not be open, so we are good..
                    return;
                }

                // The handle belongs to the port's stream. It is used here but never closed, and
                // the port keeps ownership.
                Microsoft.Win32.SafeHandles.SafeFileHandle hFile = (Microsoft.Win32.SafeHandles.SafeFileHandle)internalSerialStream.GetType().GetField("_handle", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(internalSerialStream);

                if ( hFile.IsInvalid )
                {
                    Console.WriteLine("*** Failure To Get Handle For " + sPort);
                    WinIoError();
                    return;
                }

                
                try 
                {
                    // The flag is added to the port's own mask, so its data, pin and error
                    // events go on.
                    uint dwEvtMask;
                    bool bStatus = GetCommMask(hFile, out dwEvtMask) && SetCommMask(hFile, dwEvtMask | SERIAL_EV_EVENT2);
                    if (!bStatus)
                    {
                        Console.WriteLine("SetCommMask failed with error {0}.\n", Marshal.GetLastWin32Error());
                        Console.WriteLine(" Error : {0}", GetMessage(Marshal.GetLastWin32Error()));
                        return ;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(" Error : {0}", GetMessage(Marshal.GetLastWin32Error()));
                    string err = e.Message;
                    return;
                }

                
                // The event resets itself after one successful WaitOne, so each completion is seen
                // once.
                AutoResetEvent myAutoResetEvent = new AutoResetEvent(false);
                uint dwOvCom;
                bool bResult;
                bool resetEvent = false;

                OVERLAPPED ovc = new OVERLAPPED();
                ovc.Internal = System.UIntPtr.Zero;
                ovc.InternalHigh = System.UIntPtr.Zero;
                ovc.Offset = 0;
                ovc.OffsetHigh = 0;
                ovc.EventHandle = myAutoResetEvent.SafeWaitHandle.DangerousGetHandle();
                // The system writes to the OVERLAPPED until the wait completes, so it is kept in
                // native memory that does not move.
                IntPtr pOvc = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(OVERLAPPED)));
                Marshal.StructureToPtr(ovc, pOvc, false);

                try 
                {
                    while(bContinueSerialMonitorThread)
                    {
                        // resetEvent true means an overlapped wait is outstanding, so no new
                        // WaitCommEvent is issued until its event fires.
                        if ( false == resetEvent )
                        {
                            bResult = WaitCommEvent(hFile, out dwOvCom, pOvc);
                            if (false == bResult)
                            {
                                // Read before GetMessage, whose FormatMessage call sets the last
                                // error again.
                                int errRes = Marshal.GetLastWin32Error() ;
                                Console.WriteLine(" Error : {0}", GetMessage(errRes));

                                // Only 997 is a pending wait. Any other error, such as 87 when a
                                // wait is already posted on the port, ends the monitor.
                                if ( ERROR_IO_PENDING == errRes )
                                {
                                    Console.Write("Got Error {0}\n", errRes);
                                    resetEvent = true ;
                                }
                                else
                                {
                                    Console.Write("Got Error {0}\n", errRes);
                                    break;
                                }
                            }
                            else
                            {
                                // A synchronous success means the event already happened. The
                                // handler runs on this monitor thread, not the UI thread, so a
                                // handler touching forms must marshal with Invoke. With no handler
                                // assigned, the call throws and the catch below ends the monitor.
                                OnSerialPortClosure();
                            }
                        }

                        if ( resetEvent )
                        {
                            Console.WriteLine("Waiting For Event ...");

                            // The 500 ms timeout plus the 100 ms sleep means
                            // bContinueSerialMonitorThread is rechecked about every 600 ms while
                            // waiting.
                            bool gotAnEvent = myAutoResetEvent.WaitOne(500);
                            if (gotAnEvent)
                            {
                                Console.WriteLine("Got The Event");
                                resetEvent = false;
                            }
                        }

                        // This caps the loop at about 10 passes per second even when WaitCommEvent
                        // completes at once.
                        Thread.Sleep(100 );
                    }

                    Console.WriteLine("Terminating Com {0}", objPort.PortName);

                }
                catch (Exception ex)
                {
                    string errMsg = ex.Message;
                    Console.WriteLine("Terminating Com {0} Ex {1}", objPort.PortName, errMsg);
                }
                finally
                {
                    // A wait still posted may yet write to it, so it is then left allocated.
                    if (!resetEvent)
                    {
                        Marshal.FreeHGlobal(pOvc);
                    }
                }
            }

            public SerialPortClosure()
            {

            }

            /// <summary>
            /// Each call creates a new thread and overwrites tSerialMonitorThread, so a second
            /// start leaves the first thread running untracked. Background threads do not keep the
            /// process alive.
            /// </summary>
            public bool startSerialMonitorThread(DynoSerialPort objData)
            {
                string errMsg = "";

                try
                {
                    this.bContinueSerialMonitorThread = true;

                    tSerialMonitorThread = new Thread(new ParameterizedThreadStart(WaitForUnexpectedComClosure));
                    if (tSerialMonitorThread == null)
                    {
                        errMsg = "startSerialMonitorThread : Unable to Start Serial Monitor Thread";
                        Console.WriteLine(errMsg);
                        return false;
                    }

                    tSerialMonitorThread.IsBackground = true ;
                    tSerialMonitorThread.Start(objData);
                    
                    return true;
                }
                catch (Exception ex)
                {
                    errMsg = "Exception Thrown : startSerialMonitorThread : " + ex.Message;
                    Console.WriteLine(errMsg);
                    return false;
                }
            }

            /// <summary>
            /// Abort raises ThreadAbortException in the monitor. Its catch logs it and the runtime
            /// rethrows it at the end of the catch. This returns without waiting for the thread to
            /// end.
            /// </summary>
            public bool stopSerialManagerThread()
            {
                this.bContinueSerialMonitorThread = false;

                if ( tSerialMonitorThread != null)
                {
                    tSerialMonitorThread.Abort();
                }

                return true;
            }
            public EventCallback OnSerialPortClosure;
            public Thread tSerialMonitorThread;

        } // End Of SerialPortClosure class
}
