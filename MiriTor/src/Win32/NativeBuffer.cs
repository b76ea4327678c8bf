using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace MiriTor.Win32
{
    /*************************************************
    * 
    * NativeBuffer Class
    * 
    * The NativeBuffer class represents a specified block of memory
    * used for input/output. 
    * 
    * This class wraps the OVERLAPPED structure used in asynchronous
    * calls and facilitates exchange of data to/from managed memory 
    * regions (I/O blocks). 
    * 
    *************************************************/


    public class NativeBuffer : IDisposable
    {

        #region Private Fields

        private IntPtr dataPtr;
        private IntPtr ovlPtr;
        private byte[] temp;
        private EventWaitHandle hEvent;
        private NativeOverlapped overlap;
        private bool disposed = false;
        private int size;
        private object disposeLock = new object();

        #endregion

        #region constructor/destructor

        /// <summary>
        /// Constructor for NativeBuffer class
        /// </summary>
        /// <param name="size">Length in bytes</param>
        public NativeBuffer(int size)
        {
            // Rejecting the size before any allocation means a bad argument leaves nothing to
            // free.
            if (size <= 0)
            {
                throw new ArgumentOutOfRangeException("size");
            }
            //Alloc unmanaged memory 
            this.dataPtr = Marshal.AllocHGlobal(size);
            this.overlap = new NativeOverlapped();
            // Manual-reset, so once signalled the event stays set until reset, and every waiter
            // sees completion.
            this.hEvent = new ManualResetEvent(false);

            //The constructor for the NativeOverlapped struct does not
            //allow user-specified EventHandles, so we need to assign
            //it here before pinning to native memory
            this.overlap.EventHandle = hEvent.SafeWaitHandle.DangerousGetHandle();

            // Compute byte count that would be required to Marshal
            // a managed NativeOverlapped structure to unmanaged memory
            int bufferLength = Marshal.SizeOf(overlap);

            // Perform actual allocation of unmanaged memory
            this.ovlPtr = Marshal.AllocHGlobal(bufferLength);
            // Passing false is required because the block at ovlPtr was just allocated and holds
            // no earlier structure to release. The native copy carries the raw event handle, so it
            // depends on hEvent staying open.
            Marshal.StructureToPtr(overlap, ovlPtr, false);
            // Temp matches the block size, so staging up to size bytes in GetData always fits.
            this.temp = new byte[size];
            this.size = size;
        }

        /// <summary>
        /// Destructor/finalizer for NativeBuffer class
        /// </summary>
        ~NativeBuffer()
        {
            this.Dispose(false);
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Releases allocated resources;
        /// </summary>
        public void Dispose()
        {
            // The lock keeps concurrent Dispose calls from freeing the native memory twice.
            lock (this.disposeLock)
            {
                if (this.disposed == false)
                {
                    this.Dispose(true);
                    //Ensure GC doesn't call our destructor
                    GC.SuppressFinalize(this);
                }
                this.disposed = true;
            }
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Returns the EventWaitHandle signalled for the buffer
        /// </summary>
        public EventWaitHandle Event
        {
            get
            {
                return this.hEvent;
            }
        }

        /// <summary>
        /// Returns pointer to the input/output buffer's unmanaged memory
        /// Use with care!
        /// </summary>
        public IntPtr DataPtr
        {
            get
            {
                // Returns IntPtr.Zero after disposal.
                return this.dataPtr;
            }
        }

        /// <summary>
        /// Pointer to NativeOverlapped structure
        /// </summary>
        public IntPtr OvlPtr
        {
            get
            {
                return this.ovlPtr;
            }
        }

        /// <summary>
        /// Returns the size of the data buffer (in bytes)
        /// </summary>
        public int Size
        {
            get
            {
                return this.size;
            }
            set
            {
                // Setting Size reallocates the data block. The overlapped block and OvlPtr stay
                // the same.
                this.Resize(value);
            }
        }
        #endregion

        #region public methods

        /// <summary>
        /// Copies contents of buffer into caller's buffer
        /// </summary>
        /// <param name="buffer">Buffer to receive our contents</param>
        /// <param name="offset">Byte offset in caller's buffer to start copying</param>
        /// <param name="nBytes">Number of bytes to copy</param>
        /// <returns>Number of bytes copied</returns>
        public int GetData(byte[] buffer, int offset, int nBytes)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            // The offset is checked against this block's size, not against the caller's array.
            if (offset < 0 || offset >= this.size)
            {
                throw new ArgumentException("Invalid offset", "offset");
            }
            if (nBytes == 0)
            {
                return 0;
            }
            // Clamp to the bytes left. For example, with size 512, offset 100 and nBytes 500, 412
            // bytes are copied and returned.
            if ((offset + nBytes) > this.size)
            {
                nBytes = this.size - offset;
            }
            // If no offset, copy directly from unmanaged
            // memory into caller's buffer
            if (offset == 0)
            {
                Marshal.Copy(this.dataPtr, buffer, 0, nBytes);
            }
            else
            {
                // If an offset was specified, copy from unmanaged 
                // memory into temp, then into caller's buffer
                Marshal.Copy(this.dataPtr, this.temp, 0, nBytes);
                // Data is always read from the start of the native block. The offset only moves
                // where it lands in the caller's array.
                Array.Copy(this.temp, 0, buffer, offset, nBytes);
            }
            return nBytes;
        }

        /// <summary>
        /// Copies contents of caller's buffer into our memory
        /// </summary>
        /// <param name="buffer">Buffer to all data from (i.e. our source)</param>
        /// <param name="offset">Byte offset in caller's buffer to start copying from</param>
        /// <param name="nBytes">Number of bytes to copy</param>
        /// <returns>Number of bytes copied</returns>
        public int SetData(byte[] buffer, int offset, int nBytes)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            if (offset < 0 || offset >= buffer.Length)
            {
                throw new ArgumentException("Invalid offset", "offset");
            }
            // The requested range must lie wholly inside the caller's array. A zero count is
            // rejected here, unlike GetData.
            if (nBytes <= 0 || (offset + nBytes) > buffer.Length)
            {
                throw new ArgumentException("Invalid byte count", "nBytes");
            }
            // Writes larger than the block are truncated. For example, with size 256 and nBytes
            // 1000, only 256 bytes are written, and the return value reports that.
            if (nBytes > this.size)
            {
                nBytes = this.size;
            }

            // Copy contents from caller's buffer to unmanaged memory
            Marshal.Copy(buffer, offset, this.dataPtr, nBytes);

            return nBytes;
        }
        #endregion


        #region private methods

        private void Dispose(bool freeManaged)
        {
            if (this.disposed == false)
            {
                // Free unmanaged resources
                if (this.dataPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(this.dataPtr);
                    // The pointer is zeroed so a later Dispose or finalizer pass skips the free.
                    this.dataPtr = IntPtr.Zero;
                }
                if (this.ovlPtr != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(this.ovlPtr, typeof(System.Threading.NativeOverlapped));
                    Marshal.FreeHGlobal(this.ovlPtr);
                    this.ovlPtr = IntPtr.Zero;
                }

                this.disposed = true;
            }
        }

        /// <summary>
        /// Resizes the data buffer
        /// </summary>
        /// <param name="size">New size (bytes) of IO Buffer</param>
        private void Resize(int size)
        {
            //size hasn't changed; so return
            if (size == this.size)
            {
                // An unchanged size keeps the existing block and its contents.
                return;
            }
            if (size <= 0)
            {
                throw new ArgumentOutOfRangeException("size");
            }
            // Resizing discards the old contents, and the new block is not zeroed. DataPtr
            // changes, so any pointer read earlier must not be used again.
            Marshal.FreeHGlobal(dataPtr);
            this.dataPtr = Marshal.AllocHGlobal(size);
            this.temp = new byte[size];
            this.size = size;
        }
        #endregion
    }
}
