/*
 * Keeps a serial port open in a loop and passes received bytes to a subclass, while other threads
 * write to the same port. Run gets a config from getConfig, opens the port, clears the per-run
 * error counts and raises onConnect, then calls DoRun. By default DoRun calls RunMainLoop, which
 * reads blocks and hands them to ProcessRxData. Whether DoRun returns or throws, Run closes the
 * port under txLock, raises onClose if the port had been connected, then pauses before the next
 * pass or returns Stopped. Send writes under the same lock and refuses while the status is Closed.
 * Byte, message and error totals are kept with Interlocked and can be read or cleared through the
 * Get...Count methods.
 */
using System;
using System.Text;
using System.Threading;
using MiriTor.Connection;
using MiriTor.IO;
using MiriTor.Utilities;
using MiriTor.Win32;

namespace MiriTor.Serial
{
    /// <summary>
    /// Base of every serial device connection. Run opens the port from getConfig, reads blocks and
    /// hands them to ProcessRxData until Stop, the port fails or the device falls silent, then
    /// closes it and opens it again after a pause. Send may be called from any thread.
    /// </summary>
    public abstract class SerialConnection
    {
        public delegate SerialPort.Config ConfigCallback(object callbackData);
        public delegate void EventCallback(IOStatus ioStatus, object callbackData);
        public delegate void ErrorCallback(Exception ex, object callbackData);

        #region Public Fields
        /// <summary>
        /// Called at the start of every open attempt with the object given to Run, so each reopen
        /// can use a new config.
        /// </summary>
        public ConfigCallback getConfig;
        /// <summary>
        /// Gets Succeeded after a successful open, or Failed when an attempt throws before the
        /// status reaches Connected; onClose gets the status the run ended with.
        /// </summary>
        public EventCallback onConnect;
        public EventCallback onClose;
        public ErrorCallback onError;
        public DDLogger log;
        /// <summary>
        /// Pause in ms before the port is opened again after a run ended.
        /// </summary>
        public int resetTimeout = 1000;
        /// <summary>
        /// Pause in ms before the next try after the port failed to open or failed while running.
        /// </summary>
        public int retryTimeout = 5000;
        #endregion

        #region Settings for subclasses
        protected int readIntervalTimeout = 10;     // ms between bytes that ends a read
        protected int readTotalTimeout = 100;       // ms a read may wait for data
        /// <summary>
        /// Ms without any received byte that ends the run with Timeout; 0 waits for ever.
        /// </summary>
        protected int RX_TIMEOUT = 0;
        /// <summary>
        /// Largest number of bytes asked for in one read; the rx buffer holds four of these blocks.
        /// </summary>
        protected int RX_BLOCKSIZE = 256;
        /// <summary>
        /// Error limits (-1 = no limit): past one the run ends and the port is reopened.
        /// </summary>
        protected int MAX_RX_ERRORS = -1;
        protected int MAX_TX_ERRORS = -1;
        protected int MAX_RX_CONSECUTIVE_ERRORS = -1;
        protected int MAX_TX_CONSECUTIVE_ERRORS = -1;
        /// <summary>
        /// Volatile so that threads calling Send or GetStatus see the value Run last wrote.
        /// </summary>
        protected volatile eConnectionStatus connectionStatus = eConnectionStatus.Closed;
        /// <summary>
        /// Only subclasses can change this; this class only reads or clears it through
        /// GetRxMessageCount.
        /// </summary>
        protected int rxMessageCount;
        #endregion

        private const int TX_TIMEOUT = 1000;
        private readonly SerialPort serialPort = new SerialPort();
        /// <summary>
        /// Manual reset, so once Stop sets it, both the read loop and Run's pause see it; Run
        /// resets it on entry, so a Stop made before Run is lost.
        /// </summary>
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
        /// <summary>
        /// Serializes writes and keeps Close from running in the middle of a write.
        /// </summary>
        private readonly object txLock = new object();
        private object runCallbackData;
        private int txMessageCount;
        private int rxByteCount;
        private int txByteCount;
        private int rxErrorCount;
        private int txErrorCount;
        /// <summary>
        /// Per-run counts are zeroed on each open, consecutive counts on each success, and totals
        /// only through the getters.
        /// </summary>
        private int rxRunErrors;
        private int txRunErrors;
        private int rxConsecutiveErrors;
        private int txConsecutiveErrors;

        protected SerialConnection()
        {
        }

        #region Public Methods
        public INativeSerialPort NativePort { get { return serialPort.NativePort; } }

        public byte[] GetDeviceSerial()
        {
            return serialPort.GetDeviceSerial();
        }

        /// <summary>
        /// Blocks until Stop: open, run, close, pause, and again.
        /// </summary>
        public IOStatus Run(object callbackData)
        {
            // Stored so Send, which has no callbackData of its own, can pass it to ProcessTxData.
            runCallbackData = callbackData;
            stopEvent.Reset();
            while (true)
            {
                IOStatus status = IOStatus.None;
                // Stays retryTimeout unless DoRun returns normally.
                int pause = retryTimeout;
                try
                {
                    serialPort.SetConfig(getConfig(callbackData));
                    serialPort.Open();
                    serialPort.SetReadTimeouts(readIntervalTimeout, 0, readTotalTimeout);
                    rxRunErrors = txRunErrors = rxConsecutiveErrors = txConsecutiveErrors = 0;
                    connectionStatus = eConnectionStatus.Connected;
                    LogInfo("Serial port " + serialPort.PortName + " open");
                    // If onConnect throws here, the status is already Connected, so the catch
                    // reports the error without raising onConnect Failed, and onClose later gets
                    // Error.
                    if (onConnect != null) onConnect(IOStatus.Succeeded, callbackData);
                    status = DoRun(callbackData);
                    pause = resetTimeout;
                }
                catch (Exception ex)
                {
                    status = IOStatus.Error;
                    // Still Closed means the config, Open or SetReadTimeouts threw.
                    if (connectionStatus == eConnectionStatus.Closed && onConnect != null)
                    {
                        try { onConnect(IOStatus.Failed, callbackData); } catch { }
                    }
                    ReportError(ex, callbackData);
                }
                // Taking the lock makes Close wait for any Send in progress.
                lock (txLock)
                {
                    try { serialPort.Close(); } catch { }
                }
                // A pass that never got connected raises no onClose, only onConnect Failed.
                if (connectionStatus != eConnectionStatus.Closed)
                {
                    connectionStatus = eConnectionStatus.Closed;
                    LogInfo("Serial port closed (" + status + ")");
                    if (onClose != null)
                    {
                        try { onClose(status, callbackData); } catch (Exception ex) { ReportError(ex, callbackData); }
                    }
                }
                // Returns true as soon as Stop signals, so Stop ends Run within the pause. For
                // example, after a failed open, Run waits 5000 ms by default before retrying.
                if (stopEvent.WaitOne(pause, false))
                {
                    return IOStatus.Stopped;
                }
            }
        }

        /// <summary>
        /// Only signals: Run or RunMainLoop sees the event, closes the port and returns.
        /// </summary>
        public virtual void Stop()
        {
            stopEvent.Set();
        }

        public bool Send(string text)
        {
            // Characters outside ASCII are encoded as '?'.
            return Send(Encoding.ASCII.GetBytes(text));
        }

        public bool Send(byte[] data)
        {
            return Send(data, 0, data.Length);
        }

        /// <summary>
        /// Writes all of the bytes or counts a tx error and returns false.
        /// </summary>
        public bool Send(byte[] data, int offset, int length)
        {
            lock (txLock)
            {
                try
                {
                    // Checked inside the lock, because Run sets Closed only after Close, which
                    // also needs this lock.
                    if (connectionStatus == eConnectionStatus.Closed)
                        return false;
                    int sent = 0;
                    // A write may take fewer bytes than asked, so the loop goes on from
                    // offset+sent. For example, 300 bytes written as 256 then 44.
                    while (sent < length)
                    {
                        int nWritten;
                        IOStatus status = serialPort.Write(data, offset + sent, length - sent, out nWritten, stopEvent, TX_TIMEOUT);
                        if (status != IOStatus.Succeeded)
                            throw new ApplicationException("serial write " + status);
                        sent += nWritten;
                    }
                    // Counted only when the whole range was written; a failure after a partial
                    // write adds no bytes.
                    Interlocked.Add(ref txByteCount, length);
                    Interlocked.Increment(ref txMessageCount);
                    txConsecutiveErrors = 0;
                }
                catch (Exception ex)
                {
                    // RunMainLoop checks the tx counts after its next read and may end the run
                    // with Failed.
                    Interlocked.Increment(ref txErrorCount);
                    txRunErrors++;
                    txConsecutiveErrors++;
                    LogError("Serial send failed: " + ex.Message);
                    return false;
                }
            }
            // Runs after the lock is released; an exception from it reaches the caller of Send.
            ProcessTxData(data, offset, length, runCallbackData);
            return true;
        }

        public eConnectionStatus GetStatus() { return connectionStatus; }
        public eConnectionType GetConnectionType() { return eConnectionType.Serial; }

        public int GetRxByteCount(bool clear) { return Count(ref rxByteCount, clear); }
        public int GetTxByteCount(bool clear) { return Count(ref txByteCount, clear); }
        public int GetRxMessageCount(bool clear) { return Count(ref rxMessageCount, clear); }
        public int GetTxMessageCount(bool clear) { return Count(ref txMessageCount, clear); }
        public int GetRxErrorCount(bool clear) { return Count(ref rxErrorCount, clear); }
        public int GetTxErrorCount(bool clear) { return Count(ref txErrorCount, clear); }
        #endregion

        #region Subclass Interface
        /// <summary>
        /// Returns the number of bytes used from data[start..start+length); the rest is offered
        /// again, with the next bytes read after it. A throw counts as an rx error and drops what
        /// is buffered.
        /// </summary>
        protected abstract int ProcessRxData(byte[] data, int start, int length, object callbackData);

        /// <summary>
        /// Called after each successful write.
        /// </summary>
        protected abstract void ProcessTxData(byte[] data, int start, int length, object callbackData);

        /// <summary>
        /// Subclasses can override this to work around RunMainLoop; a throw reaches Run's catch,
        /// giving Error and a retryTimeout pause.
        /// </summary>
        protected virtual IOStatus DoRun(object callbackData)
        {
            return RunMainLoop(callbackData);
        }

        /// <summary>
        /// Reads, with the status Running, until Stop (Stopped), RX_TIMEOUT of silence (Timeout)
        /// or too many errors (Failed); a port failure throws.
        /// </summary>
        protected IOStatus RunMainLoop(object callbackData)
        {
            // Bytes that ProcessRxData did not use stay at the front, and new reads are appended
            // after them.
            byte[] buffer = new byte[RX_BLOCKSIZE * 4];
            int count = 0;
            int lastRx = Environment.TickCount;
            connectionStatus = eConnectionStatus.Running;
            while (true)
            {
                // A full block must fit before each read. For example, with block 256 the buffer
                // holds 1024, so once more than 768 bytes are kept, everything is dropped as an rx
                // error.
                if (buffer.Length - count < RX_BLOCKSIZE)
                {
                    RxError(new ApplicationException("rx buffer full, " + count + " bytes dropped"), callbackData);
                    count = 0;
                }
                int nRead;
                // Waits up to readTotalTimeout plus 1000 ms, which is 1100 ms by default.
                IOStatus status = serialPort.Read(buffer, count, RX_BLOCKSIZE, out nRead, stopEvent, readTotalTimeout + 1000);
                // Also checks the event directly, so Stop ends the loop whatever status Read
                // returned.
                if (status == IOStatus.Stopped || stopEvent.WaitOne(0, false))
                    return IOStatus.Stopped;
                if (nRead > 0)
                {
                    lastRx = Environment.TickCount;
                    Interlocked.Add(ref rxByteCount, nRead);
                    count += nRead;
                    int used;
                    try
                    {
                        // Always offers every kept byte from index 0, old ones first.
                        used = ProcessRxData(buffer, 0, count, callbackData);
                        rxConsecutiveErrors = 0;
                    }
                    catch (Exception ex)
                    {
                        RxError(ex, callbackData);
                        // After a throw the whole buffer is treated as used and discarded.
                        used = count;
                    }
                    // For example, count 10 and used 6 moves the last 4 bytes to the front; used 0
                    // keeps everything.
                    if (used > 0)
                    {
                        count -= used;
                        Array.Copy(buffer, used, buffer, 0, count);
                    }
                }
                else if (RX_TIMEOUT > 0 && Environment.TickCount - lastRx > RX_TIMEOUT)
                {
                    LogError("No data for " + RX_TIMEOUT + " ms");
                    return IOStatus.Timeout;
                }
                // Checked after every read, so tx errors counted by Send on other threads end the
                // run here too.
                if (OverLimit(rxRunErrors, MAX_RX_ERRORS) || OverLimit(rxConsecutiveErrors, MAX_RX_CONSECUTIVE_ERRORS)
                    || OverLimit(txRunErrors, MAX_TX_ERRORS) || OverLimit(txConsecutiveErrors, MAX_TX_CONSECUTIVE_ERRORS))
                {
                    LogError("Too many serial errors");
                    return IOStatus.Failed;
                }
            }
        }

        protected void LogInfo(string message)
        {
            if (log != null) log.LogInfo(message);
        }

        protected void LogError(string message)
        {
            if (log != null) log.LogError(message);
        }

        protected void LogDebug(string message)
        {
            if (log != null) log.LogDebug(message);
        }
        #endregion

        #region Private Methods
        private static int Count(ref int counter, bool clear)
        {
            // Exchange returns the old value and zeroes it in one step, so no count is lost
            // between read and clear.
            return clear ? Interlocked.Exchange(ref counter, 0) : counter;
        }

        private static bool OverLimit(int errors, int limit)
        {
            // For example, with limit 3, 4 errors are over it and 3 are not; -1 never limits.
            return limit >= 0 && errors > limit;
        }

        /// <summary>
        /// Counts one rx error in the total, the per-run count and the consecutive count.
        /// </summary>
        private void RxError(Exception ex, object callbackData)
        {
            Interlocked.Increment(ref rxErrorCount);
            rxRunErrors++;
            rxConsecutiveErrors++;
            ReportError(ex, callbackData);
        }

        /// <summary>
        /// The onError callback's own exceptions are swallowed so they cannot break the read loop
        /// or Run.
        /// </summary>
        private void ReportError(Exception ex, object callbackData)
        {
            LogError(ex.Message);
            if (onError != null)
            {
                try { onError(ex, callbackData); } catch { }
            }
        }
        #endregion
    }
}
