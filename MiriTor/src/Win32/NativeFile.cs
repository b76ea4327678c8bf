using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.IO;
using System.Security;
using System.Security.Principal;
using System.Configuration.Install;
using System.Runtime.InteropServices;
using System.Net.Sockets;


	//***************************************
	//
	// NAMESPACE: MiriTor
	//
	//***************************************
namespace MiriTor.Win32 {
#region NativeFile.cs--------------------------------------------------------------

	/// <summary>
	/// Base for a native file or port handle. Every I/O call goes through hOpenFile, so it fails
	/// with an exception when the handle is closed or invalid, instead of passing a dead handle to
	/// Windows. The handle can be null when the parameterless constructor is used.
	/// </summary>
	public abstract class NativeFile : IOverlapped, IDisposable {
		protected Microsoft.Win32.SafeHandles.SafeFileHandle hFile;
		// For support of Dispose(bool)
		private bool disposed;
		// For consistent locking
		// Use this lock to guard access to the handle.
		private object disposeLock = new object();

		protected string name;
		
		protected NativeFile() { }

		protected NativeFile(string name, Microsoft.Win32.SafeHandles.SafeFileHandle hFile) {
			this.name = name;
			this.hFile = hFile;

		}

		/// <summary>
		/// The finalizer does not take disposeLock. It runs only if Dispose() was never called,
		/// because Dispose() suppresses finalization.
		/// </summary>
		~NativeFile() {
			Dispose(false);
		}

		// Read-Only Properties
		public bool IsOpen {
			get {

				if(disposed) throw new ObjectDisposedException(null);

				// This throws once disposed, so after Dispose() every member that needs an open
				// handle reports ObjectDisposedException rather than InvalidOperationException.
				return hFile != null && !hFile.IsInvalid && !hFile.IsClosed;
			}
		}

		public string Name {
		
			get {
                            if(disposed) throw new ObjectDisposedException(null);

                            return name;
			}
		}

		public Microsoft.Win32.SafeHandles.SafeFileHandle Handle {
			get 
            {
                            if(disposed) throw new ObjectDisposedException(null);

                            return hFile;
			}
		}

		/// <summary>
		/// This is valid only right after a Read, Write or GetOverlappedResult call on the same
		/// thread. Any later call that sets the error code overwrites it. With overlapped I/O, a
		/// false return from Read or Write is expected when the request is still pending, and this
		/// value tells that case apart from a real failure.
		/// </summary>
		public int GetLastOverlapError() {

			// Return the same as Marshal.GetLastWin32Error().
			return Marshal.GetLastWin32Error();
		}
		
		public virtual void Flush() 
        {
            // This does nothing when the handle is not open. FlushFileBuffers instead throws
            // InvalidOperationException in that case.
            if(this.IsOpen) ThrowFail(NativeFile.Win32.FlushFileBuffers(hOpenFile));
		}


		public virtual void Close() {

			if(IsOpen)
            {
				// Passing IntPtr.Zero cancels every pending request on the handle. Before Vista
				// the fallback cancels only requests issued by the calling thread. Failures are
				// swallowed so the handle is always closed.
				try {
                    // Cancel I/O in case the handle is bound
                    // to an IO Completion port.
                    CancelIoEx(IntPtr.Zero);
				} 
                catch {}
                // We close the handle if valid
                hFile.Close();
			}
		}

		public virtual void Dispose() {

			lock(disposeLock) {
				if(!disposed) {

					// disposed must still be false here. Close() reads IsOpen, which would throw
					// if the flag were already set.
					Dispose(true);

					GC.SuppressFinalize(this);

				}

				disposed = true;
			}

		}

		/// <summary>
		/// The byte[] overloads are synchronous only. The array is pinned just for the duration of
		/// the call, so overlapped I/O must use the IntPtr overloads with memory that stays fixed
		/// until the request completes.
		/// </summary>
		public bool Read(byte[] lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead) {
			return Win32.ReadFile(hOpenFile, lpBuffer, nNumberOfBytesToRead, out lpNumberOfBytesRead, IntPtr.Zero);
		}

		public bool Read(IntPtr lpBuffer, uint numberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped) {
			return Win32.ReadFile(hOpenFile, lpBuffer, numberOfBytesToRead, out lpNumberOfBytesRead, lpOverlapped);
		}
		
		public bool Write(byte[] buffer, uint numberOfBytesToWrite, out uint numberOfBytesWritten) {
			return Win32.WriteFile(hOpenFile, buffer, numberOfBytesToWrite, out numberOfBytesWritten, IntPtr.Zero);
		}

		public bool Write(IntPtr lpBuffer,uint numberOfBytesToWrite, out uint numberOfBytesWritten, IntPtr lpOverlapped) {
			return Win32.WriteFile(hOpenFile, lpBuffer, numberOfBytesToWrite, out numberOfBytesWritten, lpOverlapped);
		}

		public bool GetOverlappedResult(IntPtr lpOverlapped, out uint numberOfBytesTransferred, bool bWait) {
			return Win32.GetOverlappedResult(hOpenFile, lpOverlapped, out numberOfBytesTransferred, bWait);
		}

		public bool GetOverlappedResultEx(IntPtr lpOverlapped, out uint numberOfBytesTransferred, uint dwWaitMilliseconds, bool bAlertable) {

			// Per MSDN: GetOverlappedResultEx is supported on:
			// Client Windows Vista and later
			// Server Windows Server 2008] and later
			if(IsWindowsVistaPlus()) {
				return Win32.GetOverlappedResultEx(hOpenFile, lpOverlapped, out numberOfBytesTransferred, dwWaitMilliseconds, bAlertable);
			}
            else
            {
				// Before Vista the wait time and the alertable flag are ignored. This call never
				// waits: it returns false at once while the request is still incomplete.
				return Win32.GetOverlappedResult(hOpenFile, lpOverlapped, out numberOfBytesTransferred, false);
			}
		}
		
		public void CancelIo() {
			ThrowFail(Win32.CancelIo(hOpenFile));
		}

		public void CancelIoEx(IntPtr lpOverlapped) {

			// Per MSDN: CancelIoEx is supported on:
			// Client Windows Vista and later
			// Server Windows Server 2008 and later
			if(IsWindowsVistaPlus()) {
				ThrowFail(Win32.CancelIoEx(hOpenFile,lpOverlapped));
			}	else {
				// Fallback to CancelIo, and hope they know what they are doing
				// Vista will protect against a user error of accidently
				// canceling I/O requests from external I/O libraries.
                // For Windows XP the user is assuming some responsibility
				ThrowFail(Win32.CancelIo(hOpenFile));
			}

		}

    /// <summary>
    /// FlushFileBuffers
    /// </summary>
    public void FlushFileBuffers()
    {
        ThrowFail(Win32.FlushFileBuffers(hOpenFile));
    }

/// <summary>
		/// This is a method to determine whether
		/// or not GetOverlappedResultEx and CancelIoEx
		/// are available to the system.  Will return
		/// false for all Windows versions prior to Vista
		/// and Windows versions prior to Windows Server 2008
		/// </summary>
		public bool IsWindowsVistaPlus() {
			
			// CancelIoEx and GetOverlappedResultEx are supported
			// on Vista and Windows Server 2008 and beyond
			// When running in compatability mode
			// this code will return false.
			
			OperatingSystem os = Environment.OSVersion;
			
			// Major version 6 is Vista and Server 2008. For example, XP reports 5.1 and gets
			// false, while 6.0 and later get true.
			if(os.Platform == PlatformID.Win32NT &&
				os.Version.Major >= 6) {
				return true;
			} else {
				return false;
			}
		}
		
		protected Microsoft.Win32.SafeHandles.SafeFileHandle hOpenFile {
			get {
				if(!IsOpen) 
					throw new InvalidOperationException("File/Port must be open");
				
				return hFile;
			}
		}


		protected static void ThrowLastWin32Error() {
			// This must run directly after the failing native call, before any other call that
			// could replace the thread's last error.
			int errorCode = Marshal.GetLastWin32Error();
			throw new System.ComponentModel.Win32Exception(errorCode);
		}

		protected void ThrowFail(bool bOk) 
        {
			if(!bOk)
            {
				ThrowLastWin32Error();
			}
		}

		protected virtual void Dispose(bool freeManaged) {
			
			Close();

			// When called from the finalizer, hFile is left to its own SafeHandle finalization.
			if(freeManaged && hFile != null) {
				hFile.Dispose();
				hFile = null;
			}
		}

		// Implement CreateFile() ReadFile() WriteFile()
		// as thin wrapper functions for the Win32 API.
		// Only the functions that are needed were implemented here

		// The behavior is that these are designed to work
		// both synchronously and asynchrnously, determined by the 
		// lpOverlapped argument.

		// Asynchronous File Access using Win32 API / P/Invoke
		// http://blogs.msdn.com/adam_nathan/archive/2004/02/05/AsyncWin32FilesInDotNet.aspx
		// http://www.xtremedotnettalk.com/showthread.php?t=65248
		public class Win32 {

			//specify that .NET Framework uses DllImport attribute to call an external DLL function.
		    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Auto)]
		    public static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(
				string lpFileName, 
				FileAccess dwDesiredAccess, 
				FileShare dwShareMode, 
				IntPtr lpSecurityAttributes, 
				CreationDisposition dwCreationDisposition, 
				uint dwFlagsAndAttributes, 
				IntPtr hTemplateFile);

		    /// <summary>
		    /// The [Out] attribute copies the read bytes back into the managed array when the call
		    /// returns.
		    /// </summary>
		    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Auto)]
		    public static extern bool ReadFile(
				Microsoft.Win32.SafeHandles.SafeFileHandle hFile, 
				[Out] byte[] lpBuffer,
				uint nNumberOfBytesToRead,
				out uint lpNumberOfBytesRead,
				IntPtr lpOverlapped);

			[DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Auto)]
			public static extern bool ReadFile(
				Microsoft.Win32.SafeHandles.SafeFileHandle hFile, 
				IntPtr lpBuffer,
				uint numberOfBytesToRead,
				out uint lpNumberOfBytesRead,
				IntPtr lpOverlapped);

		    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Auto)]
		    public static extern bool WriteFile(
				 Microsoft.Win32.SafeHandles.SafeFileHandle hFile, 
				 byte[] buffer,
				 uint numberOfBytesToWrite,
				 out uint numberOfBytesWritten,
				 IntPtr lpOverlapped);


			[DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Auto)]
			public static extern bool WriteFile(
				Microsoft.Win32.SafeHandles.SafeFileHandle hFile,
				IntPtr lpBuffer,
				uint numberOfBytesToWrite, 
				out uint numberOfBytesWritten,
				IntPtr lpOverlapped);


                [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
                public static extern bool GetOverlappedResult(
                    Microsoft.Win32.SafeHandles.SafeFileHandle hFile,
                    IntPtr lpOverlapped,
                    out uint numberOfBytesTransferred,
                    bool bWait);

                [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
                public static extern bool GetOverlappedResultEx(
                    Microsoft.Win32.SafeHandles.SafeFileHandle hFile,
                    IntPtr lpOverlapped,
                    out uint numberOfBytesTransferred,
                    uint dwWaitMilliseconds,
                    bool bAlertable);

			[DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Auto)]
		    public static extern bool CancelIo(Microsoft.Win32.SafeHandles.SafeFileHandle hFile);

		    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Auto)]
		    public static extern bool CancelIoEx(Microsoft.Win32.SafeHandles.SafeFileHandle hFile, IntPtr lpOverlapped);

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
            public static extern bool FlushFileBuffers(Microsoft.Win32.SafeHandles.SafeFileHandle hFile);

			[DllImport("kernel32.dll", SetLastError=true,CharSet=CharSet.Auto)]
            public static extern int GetFileType( Microsoft.Win32.SafeHandles.SafeFileHandle hFile );
		}
	}
		
#endregion		
		
}//namespace MiriTor.Win32
