/*
 * Reads from an IOverlapped source one request at a time. The data goes through a private native
 * buffer, which holds both the data area and the OVERLAPPED block with its completion event, and
 * is then copied into the caller's array. Read claims the buffer through a busy flag set under a
 * lock on that buffer, and DoRead does the actual I/O. When a read is pending, DoRead waits on the
 * completion event, a stop handle and a timeout, and cancels the read on stop or timeout.
 * BufferSize can only be changed while no read is in progress, and Dispose frees the native
 * buffer.
 */
using System;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics;

using MiriTor.IO;

namespace MiriTor.Win32
{
	public class OverlappedReader : IDisposable
	{
		private const int DEFAULT_BUFFERSIZE = 4096;
		private readonly NativeBuffer nativeBuffer;
		private volatile bool isBusy = false;

		private bool disposed = false;
		private object disposeLock = new object();

		/// <summary>
		/// bufferSize caps how many bytes a single Read can return.
		/// </summary>
		public OverlappedReader(int bufferSize)
		{
			nativeBuffer = new NativeBuffer(bufferSize);
		}

		public OverlappedReader()
			: this(DEFAULT_BUFFERSIZE)
		{
		}

		#region IDisposable Members

		/// <summary>
		/// disposeLock serialises concurrent Dispose calls, so the native buffer is released at
		/// most once.
		/// </summary>
		public void Dispose()
		{
			lock (disposeLock)
			{
				if (!disposed)
				{
					Dispose(true);
					GC.SuppressFinalize(this);
				}
				disposed = true;
			}
		}

		#endregion

		public int BufferSize
		{
			get
			{
				return nativeBuffer.Size;
			}
			// Taking the same lock Read uses means the size cannot change between a caller
			// claiming the buffer and starting I/O on it.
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

		private IOStatus DoRead(IOverlapped iOverlapped, byte[] buffer, int offset, int nBytes, out int nRead, WaitHandle stopEvent, int timeoutMS)
		{
			// Clamps the request to the native buffer. For example, nBytes 10000 with a 4096-byte
			// buffer reads at most 4096 bytes, and the caller must loop for the rest.
			uint numberOfBytesToRead = (uint)((nBytes > nativeBuffer.Size) ? nativeBuffer.Size : nBytes);

			nRead = 0;
			uint numberOfBytesRead = 0;
			if (iOverlapped.Read(
				nativeBuffer.DataPtr,
				numberOfBytesToRead,
				out numberOfBytesRead,
				nativeBuffer.OvlPtr) == true)
			{	// called competed normally
				nRead = (int)numberOfBytesRead;
				nativeBuffer.GetData(buffer, offset, nRead);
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
					// Index 0 is the I/O completion event and index 1 is stopEvent, which must not
					// be null because WaitAny rejects null entries. A timeoutMS of -1 waits
					// without limit.
					WaitHandle[] handles = { nativeBuffer.Event, stopEvent };
					int resultStatus = WaitHandle.WaitAny(handles, timeoutMS);
					switch (resultStatus)
					{
						case 0: retStatus = IOStatus.Succeeded; break;
						case 1: retStatus = IOStatus.Stopped; break;
						case WaitHandle.WaitTimeout: retStatus = IOStatus.Timeout; break;
						default: Debug.Assert(false, "handle it plz!", "WaitAny gave us anther valid value"); break;
					}

					if (retStatus != IOStatus.Succeeded)
					{
						iOverlapped.CancelIo();
						// Wait for the cancelled read to finish so the buffer is no longer in use;
						// bytes that arrived before the cancel are still handed back.
						if (iOverlapped.GetOverlappedResult(
							nativeBuffer.OvlPtr,
							out numberOfBytesRead,
							true) == true && numberOfBytesRead > 0)
						{
							nRead = (int)numberOfBytesRead;
							nativeBuffer.GetData(buffer, offset, nRead);
							return IOStatus.Succeeded;
						}
						// No bytes were recovered, so Stopped or Timeout is returned with nRead
						// still 0.
						return retStatus;
					}

					// if read was completed wait for the result
					if (iOverlapped.GetOverlappedResult(
						nativeBuffer.OvlPtr,
						out numberOfBytesRead,
						false) == true)
					{
						nRead = (int)numberOfBytesRead;
						nativeBuffer.GetData(buffer, offset, nRead);
						return retStatus;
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
		/// Returns Busy at once, rather than blocking, if another thread is already reading through
		/// this buffer. The flag is cleared in finally, so an exception from DoRead does not leave
		/// the reader stuck busy.
		/// </summary>
		public IOStatus Read(IOverlapped iOverlapped, byte[] buffer, int offset, int nBytes, out int nRead, WaitHandle stopEvent, int timeoutMS)
		{
			lock (nativeBuffer)
			{
				if (isBusy)
				{
					nRead = 0;
					return IOStatus.Busy;
				}
				isBusy = true;
			}

			IOStatus retStatus;
			try
			{
				retStatus = DoRead(iOverlapped, buffer, offset, nBytes, out nRead, stopEvent, timeoutMS);
			}
			finally
			{
				isBusy = false;
			}

			return retStatus;
		}

		/// <summary>
		/// Only the managed wrapper is released, and only when called from Dispose. No other
		/// cleanup path is shown.
		/// </summary>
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
