/*
 * Writes caller data to an IOverlapped target through a private native buffer, one request at a
 * time. Write claims the buffer with a busy flag set under a lock on the buffer, and DoWrite
 * copies the data into native memory and starts the write. If the write is pending, DoWrite waits
 * for completion, an optional stop handle, or the timeout. BufferSize is fixed while a write is in
 * progress, and Dispose frees the buffer.
 */
using System;
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Threading;
using System.Diagnostics;

using MiriTor.IO;

namespace MiriTor.Win32
{
	public class OverlappedWriter : IDisposable
	{
		private const int DEFAULT_BUFFERSIZE = 4096;
		/// <summary>
		/// The buffer is always created at 4096 bytes, and BufferSize is the only way to change it.
		/// </summary>
		private NativeBuffer nativeBuffer = new NativeBuffer(DEFAULT_BUFFERSIZE);
		private volatile bool isBusy = false;

		private bool disposed = false;
		private object disposeLock = new object();

		public int BufferSize
		{
			get
			{
				return nativeBuffer.Size;
			}
			set
			{
				lock (nativeBuffer)
				{
					if (isBusy)
						throw new InvalidOperationException("Port is busy");
					nativeBuffer.Size = value;
				}
			}
		}

		#region IDisposable Members
		public void Dispose()
		{
			lock (disposeLock)
			{
				if (!disposed)
				{
					Dispose(true);
					// take this object off the finalization queue
					// and prevent finalization code for this object
					// from executing a second time.
					GC.SuppressFinalize(this);
				}
				disposed = true;
			}
		}

		#endregion

		private IOStatus DoWrite(IOverlapped iOverlapped, byte[] buffer, int offset, int nBytes, out int nWritten, WaitHandle stopEvent, int timeoutMS)
		{
			// Clamps the write to the buffer size. For example, 6000 bytes against 4096 writes
			// 4096, and nWritten tells the caller how far it got.
			uint numberOfBytesToWrite = (uint)((nBytes > nativeBuffer.Size) ? nativeBuffer.Size : nBytes);

			nWritten = 0;
			// The data must be in native memory before the write starts, because the system reads
			// from DataPtr after this call returns.
			nativeBuffer.SetData(buffer, offset, (int)numberOfBytesToWrite);

			uint numberOfBytesWritten = 0;
			if (iOverlapped.Write(
				nativeBuffer.DataPtr,
				numberOfBytesToWrite,
				out numberOfBytesWritten,
				nativeBuffer.OvlPtr) == true)
			{
				nWritten = (int)numberOfBytesWritten;
				return IOStatus.Succeeded;
			}

			// some error has occured 
			int iError = iOverlapped.GetLastOverlapError();
			switch (iError)
			{
				case Win32Error.ERROR_GEN_FAILURE:
				case Win32Error.ERROR_OPERATION_ABORTED:
					throw new InvalidOperationException("Read Failed");

				case Win32Error.ERROR_IO_INCOMPLETE:
					throw new Win32Exception(iError); ;

				case Win32Error.ERROR_IO_PENDING:
					IOStatus retStatus = IOStatus.None;
					// Unlike the reader, stopEvent may be null here. The wait then covers only the
					// completion event and the timeout.
					if (stopEvent != null)
					{
						WaitHandle[] handles = { nativeBuffer.Event, stopEvent };
						int resultStatus = WaitHandle.WaitAny(handles, timeoutMS);
						switch (resultStatus)
						{
							case 0: retStatus = IOStatus.Succeeded; break;
							case 1: retStatus = IOStatus.Stopped; break;
							case WaitHandle.WaitTimeout: retStatus = IOStatus.Timeout; break;
							default: Debug.Assert(false, "handle it plz!", "WaitAny gave us anther valid value"); break;
						}
					} else {
						if (!nativeBuffer.Event.WaitOne(timeoutMS))
							retStatus = IOStatus.Timeout;
						else retStatus = IOStatus.Succeeded;
					}

					// On stop or timeout the I/O is cancelled and the status returned directly.
					// nWritten stays 0 in this case.
					if (retStatus != IOStatus.Succeeded)
					{
						iOverlapped.CancelIo();
						return retStatus;
					}
					// if read was completed wait for the result
					if (iOverlapped.GetOverlappedResult(
						nativeBuffer.OvlPtr,
						out numberOfBytesWritten,
						false) == true)
					{
						nWritten = (int)numberOfBytesWritten;
						return IOStatus.Succeeded;
					}

					// error occured while getting result
					iError = iOverlapped.GetLastOverlapError();
					switch (iError)
					{
						case Win32Error.ERROR_GEN_FAILURE:
						case Win32Error.ERROR_OPERATION_ABORTED:
							throw new InvalidOperationException("Read Failed");

						default:
							throw new Win32Exception(iError);
					}
				default:
					throw new Win32Exception(iError); ;
			}
		}

		/// <summary>
		/// A second concurrent caller gets Busy and nWritten 0 instead of overwriting the shared
		/// native buffer. finally always releases the busy flag.
		/// </summary>
		public IOStatus Write(IOverlapped iOverlapped, byte[] buffer, int offset, int nBytes, out int nWritten, WaitHandle stopEvent, int timeoutMS)
		{
			lock (nativeBuffer)
			{
				if (isBusy)
				{
					nWritten = 0;
					return IOStatus.Busy;
				}
				isBusy = true;
			}

			IOStatus retStatus;
			try
			{
				retStatus = DoWrite(iOverlapped, buffer, offset, nBytes, out nWritten, stopEvent, timeoutMS);
			}
			finally
			{
				isBusy = false;
			}

			return retStatus;
		}

		private void Dispose(bool freeManaged)
		{
			if (!disposed)
			{
				if (freeManaged)
				{
					nativeBuffer.Dispose();
				}
				disposed = true;
			}
		}
	}
}
