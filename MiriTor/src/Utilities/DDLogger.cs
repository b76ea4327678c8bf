/*
 * Writes timestamped log lines to a file from one background thread, so callers never wait on file
 * I/O. Each call is filtered against a bit mask of levels, turned into an item that carries the
 * caller's time, a counter value from timer.GetUS() and the thread id, then queued under a lock on
 * the queue while an AutoResetEvent wakes the writer. Nothing is queued until Open starts the
 * writer thread and sets bKeepRunning, even when Enabled is true. Between bursts the writer keeps
 * its StreamWriter open, and a one-shot timer closes it 250 ms after the queue empties. When the
 * file grows past MaxFileSize it is moved to a single .bak copy, and openCloseLock guards the file
 * name and every open, close or rotation step.
 */
using System;
using System.Text;
using System.IO;
using System.Threading;
using System.Collections.Generic;
	using DDLOGGER_THREADLOCKTYPE = System.Object;

#pragma warning disable 0420
#pragma warning disable CS0420
namespace MiriTor.Utilities
{
    public class DDLogger 
	{
		
		#region Types ======================================================================================================
		/// <summary>
		/// Holder shared by the writer thread and OnTimer, with both sides locking on the box
		/// itself; flag 1 means the writer is using item, so the timer must not close it.
		/// </summary>
		public class Box<T> {
			public int flag;
			public T item = default(T);
			public Box() {}
			public Box(T item) { this.item = item; }
			}
		/// <summary>
		/// Each level is a separate bit so a mask can hold any mix of them; ALL sets every bit
		/// shown except OFF's, and NONE can never pass the AND test in IsEnabled.
		/// </summary>
		[Flags]
		public enum eLogLevel
		{
			NONE	= 0,
			OFF		= 1,	// Special log level meaning DO NOT LOG
			DATA	= 2,	// Raw char/int serial data
			DEBUG	= 4,	// raw text debug messages
			INFO	= 8,	// Useful informational text
			STATUS	= 16,	// Significant event text
			WARNING	= 32,	// Warning event text
			ERROR	= 64,	// General Error event text
			FATAL	= 128,	// Severe application errors
			ALL		= 0xFFFE,	// All except LOG_OFF
			ALL_ERRORS	= (ERROR|FATAL|WARNING),
		}
		#endregion

		#region Private Members =============================================================================
		private volatile bool bWriteThreadId = false;
		private string fileName;
		private volatile bool bThreadStarted = false;
		/// <summary>
		/// 16 + 64 + 128 = 208 by default, so INFO, WARNING, DEBUG and DATA are dropped until added
		/// with AddWriteLevel or LogLevel.
		/// </summary>
		private volatile DDLogger.eLogLevel writeLevel = eLogLevel.STATUS | eLogLevel.ERROR | eLogLevel.FATAL;
		private volatile bool bLogEnabled = false;
		/// <summary>
		/// Also gates logging: IsEnabled and AddToLog refuse every message while this is false,
		/// which holds from construction until StartWriterThread.
		/// </summary>
		private volatile bool bKeepRunning = false;		// flag to terminate the background thread
		private Thread writerThread = null;
		private AutoResetEvent triggerEvent = new AutoResetEvent(false);
		/// <summary>
		/// The queue is also the lock object that producers and the writer share.
		/// </summary>
		private Queue<sLogItem> logItems = new Queue<sLogItem>();
		private DDLOGGER_THREADLOCKTYPE openCloseLock = new DDLOGGER_THREADLOCKTYPE();
		private DDLOGGER_THREADLOCKTYPE levelLock = new DDLOGGER_THREADLOCKTYPE();
		/// <summary>
		/// A value of 0 turns rotation off, because the writer only checks the size when
		/// maxFileSize &gt; 0.
		/// </summary>
		private long maxFileSize = 100*1000*1000;       // 100 MB default limit

		/// <summary>
		/// The SkipDuplicate* checks compare against these; they are reset on close, on rotation
		/// and whenever a skip setting changes.
		/// </summary>
		private string lastStatusMessage = null;
		private string lastInfoMessage = null;
		private string lastWarningMessage = null;
		private string lastErrorMessage = null;
		private bool skipDuplicateStatus = false;
		private bool skipDuplicateInfo = false;
		private bool skipDuplicateError = false;
		private bool skipDuplicateWarning = false;
		private MicroTimer timer = new MicroTimer();
		#endregion

		#region Constructors and Destructors ==================================================================
		/// <summary>
		/// Sets only the flag; no file is created, and messages are dropped until Open is called.
		/// </summary>
		public DDLogger(bool enabled)
		{
			Enabled = enabled;
		}

		/// <summary>
		/// Creates the file and its folder at once but starts no writer, so messages are dropped
		/// until Open is called.
		/// </summary>
		public DDLogger(string logFileName)
		{
			CreateLogFile(logFileName);
			Enabled =  true;
		}

		public DDLogger(string logFileName, bool enabled)
		{
			CreateLogFile(logFileName);
			Enabled = enabled;
		}

		~DDLogger()
		{
			DoClose();
		}
		#endregion

		#region Public Members ================================================================================
		public bool Enabled
		{
			get { return bLogEnabled; }
			set { bLogEnabled = value; }
		}

		public DDLogger.eLogLevel LogLevel
		{
			get { return writeLevel;}
			// The lock only serializes setters; readers use the volatile field directly.
			set { lock (levelLock) { writeLevel = value; } }
		}

		public bool SkipDuplicateInfo
		{
			// Clearing the remembered message means the first message after a change is always
			// logged.
			set { skipDuplicateInfo = value; lastInfoMessage = null; }
			get { return skipDuplicateInfo; }
		}

		public bool SkipDuplicateStatus
		{
			set { skipDuplicateStatus = value; lastStatusMessage = null; }
			get { return skipDuplicateStatus; }
		}

		public bool SkipDuplicateError
		{
			set { skipDuplicateError = value; lastErrorMessage = null; }
			get { return skipDuplicateError; }
		}

		public bool SkipDuplicateWarning
		{
			set { skipDuplicateWarning = value; lastWarningMessage = null; }
			get { return skipDuplicateWarning; }
		}

		public bool WriteThreadId
		{
			get { return bWriteThreadId; }
			set { bWriteThreadId = value; }
		}

		public long MaxFileSize
		{
			get { return maxFileSize; }
			set {
				// Zero is allowed and turns rotation off.
				if (value < 0)
					throw new ArgumentException("MaxFileSize can not be negative");
				maxFileSize = value;
			}
		}

		public string FileName {
			get {
				string result;
				lock (openCloseLock) {
					result = fileName; }
				return result;
			}
		}

		/// <summary>
		/// On an empty name nothing is deleted; when DoOpen truncates, the writer's append-mode
		/// StreamWriter creates the file again.
		/// </summary>
		public void ClearLogFile()
		{
			lock (openCloseLock)
			{
				if (fileName.Length>0 && File.Exists(fileName))
					File.Delete(fileName);
			}
		}

		/// <summary>
		/// Reuses the stored name; DoOpen stops any running writer first.
		/// </summary>
		public void Open()
		{
			DoOpen(fileName, false);
		}

		public void Open(string logFileName)
		{
			DoOpen(logFileName, false);
		}

		public void Open(string logFileName, bool truncate)
		{
			DoOpen(logFileName, truncate);
		}

		public void Close()
		{
			DoClose();
		}

		/// <summary>
		/// Example: with writeLevel 208, clearing ERROR (64) leaves 144, which is STATUS and FATAL.
		/// </summary>
		public void ClearWriteLevel(DDLogger.eLogLevel level)
		{
			lock (levelLock) {
				writeLevel = (DDLogger.eLogLevel)((int)writeLevel & (~(int)level)); }
		}

		public void AddWriteLevel(DDLogger.eLogLevel level)
		{
			lock (levelLock) {
				writeLevel = (DDLogger.eLogLevel)((int)writeLevel | (int)level); }
		}

		/// <summary>
		/// Testing here first spares the hex overloads their formatting cost when the level is off;
		/// AddToLog repeats the test.
		/// </summary>
		public void Log(DDLogger.eLogLevel level, string message)
		{
			if (IsEnabled(level))
			{
				AddToLog(level, message);
			}
		}

		public void LogHex(DDLogger.eLogLevel level, string message, byte[] data)
		{
			LogHex(level, message, data, 0, data.Length);
		}

		public void LogHex(DDLogger.eLogLevel level, string message, byte[] data, int offset, int length)
		{
			if (IsEnabled(level))
			{
				AddHexToLog(level, message, data, offset, length);
			}
		}

		public void LogHex(DDLogger.eLogLevel level, string message, char[] data)
		{
			LogHex(level, message, data, 0, data.Length);
		}

		public void LogHex(DDLogger.eLogLevel level, string message, char[] data, int offset, int length)
		{
			if (IsEnabled(level))
			{
				AddHexToLog(level, message, data, offset, length);
			}
		}

		/// <summary>
		/// The string is copied to chars, and each char is later cut to its low byte.
		/// </summary>
		public void LogHex(DDLogger.eLogLevel level, string message, string data) {
			if (IsEnabled(level))
			{
				AddHexToLog(level, message, data.ToCharArray(), 0, data.Length);
			}
		}

		public void LogHex(DDLogger.eLogLevel level, string message, string data, int offset, int length) {
			if (IsEnabled(level))
			{
				// ToCharArray throws if offset and length fall outside the string; after the copy
				// the range starts at 0.
				AddHexToLog(level, message, data.ToCharArray(offset, length), 0, length);
			}
		}
		#endregion

		#region Convenience Methods ============================================================================
		public void LogInfo(string message)
		{
			// A message is skipped only when skipping is on and it equals the last one; the last
			// message is stored even when INFO is filtered out.
			if (!skipDuplicateInfo || message != lastInfoMessage)
			{
				lastInfoMessage = message;
				Log(DDLogger.eLogLevel.INFO, message);
			}
		}

		public void LogStatus(string message)
		{
			if (!skipDuplicateStatus || message != lastStatusMessage)
			{
				lastStatusMessage = message;
				Log(DDLogger.eLogLevel.STATUS, message);
			}
		}

		public void LogWarning(string message)
		{
			if (!skipDuplicateWarning || message != lastWarningMessage)
			{
				lastWarningMessage = message;
				Log(DDLogger.eLogLevel.WARNING, message);
			}
		}

		public void LogError(string message)
		{
			if (!skipDuplicateError || message != lastErrorMessage)
			{
				lastErrorMessage = message;
				Log(DDLogger.eLogLevel.ERROR, message);
			}
		}

		/// <summary>
		/// DEBUG and DATA messages have no duplicate skipping.
		/// </summary>
		public void LogDebug(string message)
		{
			Log(DDLogger.eLogLevel.DEBUG, message);
		}

		public void LogData(string message)
		{
			Log(DDLogger.eLogLevel.DATA, message);
		}

		public void LogHexData(string message, byte[] data)
		{
			LogHex(DDLogger.eLogLevel.DATA, message, data);
		}

		public void LogHexData(string message, byte[] data, int offset, int length)
		{
			LogHex(DDLogger.eLogLevel.DATA, message, data, offset, length);
		}

		public void LogHexData(string message, char[] data)
		{
			LogHex(DDLogger.eLogLevel.DATA, message, data);
		}

		public void LogHexData(string message, char[] data, int offset, int length)
		{
			LogHex(DDLogger.eLogLevel.DATA, message, data, offset, length);
		}

		public void LogHexData(string message, string data)
		{
			LogHex(DDLogger.eLogLevel.DATA, message, data);
		}

		public void LogHexData(string message, string data, int offset, int length)
		{
			LogHex(DDLogger.eLogLevel.DATA, message, data, offset, length);
		}
		#endregion

		#region Private Members ==============================================================================
		/// <summary>
		/// A message passes if any of its bits is set in writeLevel, so ALL_ERRORS passes when only
		/// ERROR is set.
		/// </summary>
		private bool IsEnabled(DDLogger.eLogLevel level)
		{
			return (bKeepRunning && bLogEnabled && (level & writeLevel) != 0);
		}

		private void AddToLog(DDLogger.eLogLevel level, string message)
		{
			if (!bKeepRunning || !bLogEnabled || (level & writeLevel) == 0)
			{
				return;
			}

			// The time, counter and thread id are all taken on the caller's thread, so they show
			// when a message was logged, not when it was written.
			sLogItem item = new sLogItem(DateTime.Now, timer.GetUS(), level, message);
			lock (logItems)
			{
				logItems.Enqueue(item);
				// An AutoResetEvent merges repeated Sets into one wake-up, which is why the writer
				// empties the whole queue on each wake.
				triggerEvent.Set();
			}
		}

		private void AddHexToLog(DDLogger.eLogLevel level, string message, char[] data, int offset, int length)
		{
			// Clamps length to what remains past offset. Example: with 10 chars, offset 4 and
			// length 20, 10 - 4 < 20, so length becomes 6.
			if (data.Length - offset < length)
				length = data.Length - offset;

			// The byte cast keeps only the low 8 bits, so a char of 0x141 becomes 0x41.
			byte[] bytes = new byte[length];
			for (int i = 0; i < length; ++i)
				bytes[i] = (byte)data[i + offset];

			AddHexToLog(level, message, bytes, 0, length);

		}

		private void AddHexToLog(DDLogger.eLogLevel level, string message, byte[] data, int offset, int length)
		{
			// The length is clamped to what remains past offset, as in the char overload.
			int len = (length < data.Length - offset) ? length : data.Length - offset;
			// extraLines counts the bytes on a partial last row. Example: 20 bytes give extraLines
			// 4 and numberOfLines 2.
			int extraLines = len % 16;
			int numberOfLines = (len / 16) + ((extraLines > 0) ? 1 : 0);
			StringBuilder builder = new StringBuilder((numberOfLines+1)*(16*7 + 4));
			StringBuilder sb = new StringBuilder(16);
			int lines = 0;
			builder.Append(message);
			builder.AppendLine();
			// Every hex row starts on a new line indented by 34 spaces.
			builder.Append(' ', 34);

			for (int i = 0; i < len; ++i)
			{
				// Each byte adds three characters (two hex digits and a space) to builder and one
				// character to sb, with control characters shown as '.'.
				char c = (char)data[i + offset];
				builder.AppendFormat("{0:X2} ", (int)c);
				sb.Append(Char.IsControl(c) ? '.' : c);

				// After every 16th byte the text column is appended, and a line break follows only
				// if another row remains, so the result never ends in a newline.
				if ((i + 1) % 16 == 0)
				{
					++lines;
					builder.Append(sb);
					sb.Length = 0;
					if (lines < numberOfLines)
					{
						builder.AppendLine();
						builder.Append(' ', 34);
					}
				}
			}
			// A partial row is padded by three spaces per missing byte to line up its text column.
			// With 20 bytes the second row holds 4, so (16 - 4) * 3 = 36 spaces. With a multiple
			// of 16, or zero bytes, this is skipped.
			if (lines < numberOfLines)
			{
				builder.Append(' ', (16 - extraLines) * 3);
				builder.Append(sb);
			}
			AddToLog(level, builder.ToString());
		}

		/// <summary>
		/// An immutable snapshot of one message, made on the caller's thread.
		/// </summary>
		private struct sLogItem
		{
			public readonly DateTime TimeStamp;
			public readonly DDLogger.eLogLevel Level;
			public readonly string Message;
			public readonly int ThreadId;
			public readonly ulong TickCount;

			public sLogItem(DateTime dt, ulong ticks , DDLogger.eLogLevel level, string msg)
			{
				ThreadId = Thread.CurrentThread.ManagedThreadId;

				TimeStamp = dt;
				TickCount = ticks;
				Level = level;
				Message = msg;
			}
		}

		/// <summary>
		/// A name without a colon is resolved to a full path against the current directory, and a
		/// name with one is used as given; the folder and an empty file are created when missing.
		/// </summary>
		private void CreateLogFile(string logFileName)
		{
			if (!logFileName.Contains(":"))
			{
				fileName = Path.GetFullPath(logFileName);
			} 
			else
			{
				fileName = logFileName;
			}

			string dir = Path.GetDirectoryName(fileName);
			if (dir.Length > 0 && !Directory.Exists(dir))
				Directory.CreateDirectory(dir);

			if (!File.Exists(fileName))
				File.Create(fileName).Close();

		}

		/// <summary>
		/// bKeepRunning is set before Start so the writer's loop and IsEnabled already see true; as
		/// a background thread it does not keep the process alive.
		/// </summary>
		private void StartWriterThread()
		{
			writerThread = new Thread(WriterThreadMain);
			writerThread.IsBackground = true;
			bKeepRunning = true;
			writerThread.Start();
			bThreadStarted = true;

		}

		/// <summary>
		/// openCloseLock stays held through close, create and start, and it is re-entrant, so the
		/// nested lock in DoClose does not block. The new writer thread waits on the same lock
		/// before its first open, so it always sees the new fileName.
		/// </summary>
		private void DoOpen(string logFileName, bool truncate)
		{
			lock (openCloseLock)
			{

				DoClose();

				try
				{
					CreateLogFile(logFileName);
					if (truncate)
						ClearLogFile();

				}
				catch (Exception ex)
				{
					Console.WriteLine("DDLogger : Error opening file {0}", ex);
					throw ex;
				}
				try
				{
					StartWriterThread();
				}
				catch (Exception ex)
				{
					writerThread = null;
					Console.WriteLine("DDLogger : Error starting thread {0}", ex);
					throw ex;
				}
			}
		}

		/// <summary>
		/// Clearing bKeepRunning and setting the event wakes the writer for a last drain, after
		/// which its loop ends. Join waits at most 500 ms, and the references are dropped either
		/// way.
		/// </summary>
		private void DoClose()
		{
			lock (openCloseLock)
			{
				if (bThreadStarted)
				{
					try
					{
						bKeepRunning = false;
						triggerEvent.Set();

						if (writerThread.IsAlive)
							writerThread.Join(500);
					}
					finally
					{
						writerThread = null;
						bThreadStarted = false;
					}
				}
				lastStatusMessage = null;
				lastWarningMessage = null;
				lastErrorMessage = null;
				lastInfoMessage = null;
			}
		}

		/// <summary>
		/// Runs on a thread-pool thread and closes the stream only when the writer has marked it
		/// idle; any exception, including a state that is not a Box, is swallowed.
		/// </summary>
		private static void OnTimer(object state) {
			try {
				Box<StreamWriter> sw = state as Box<StreamWriter>;
				lock (sw) {
					// only close it if it is not being used.
					if (sw.flag == 0 && sw.item != null) {
						sw.item.Close();
						sw.item = null;
					}
				}
			} catch {
			}
		}

		private void WriterThreadMain()
		{
			// Use an io.timer to close the file so that it doesn't get opened and closed too much when a lot of writes are occurring
			Box<StreamWriter> sw = new Box<StreamWriter>();
			// Created disarmed, then armed for a single 250 ms shot after each drain and disarmed
			// again on each wake.
			System.Threading.Timer timer = new System.Threading.Timer(OnTimer, sw, -1, -1);

			// Taking openCloseLock makes this first open wait until DoOpen has finished.
			lock (openCloseLock) {
				lock (sw) {
					try { sw.item = new StreamWriter(fileName, true); }
					catch (Exception ex) { Console.WriteLine("DDLogger - Error creating writer ({0})", ex.Message); }
				}
			}
			
			sLogItem item;
			do
			{
				// wait for one to be generated
				triggerEvent.WaitOne(-1);
				timer.Change(Timeout.Infinite, Timeout.Infinite);

				// Open in the outer loop so that errors will not stop the thread
				try
				{
					// Open the stream if it isn't already open
					lock (sw)
					{
						if (sw.item == null)
						{
							sw.item = new StreamWriter(fileName, true);
						}
						// The flag is set inside the same lock as the null check, so OnTimer
						// cannot close the stream between that check and the writes.
						sw.flag = 1;
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine("DDLogger - Error creating writer ({0})", ex.Message);
					// If the file cannot be opened, every queued item is dropped and continue
					// jumps to the bKeepRunning test.
					lock (logItems)
					{
						logItems.Clear();
					}
					continue;
				}
				bool aborted = false;
				while (true)	// keep going until log work buffer is emptied
				{
					try
					{
						// Only the dequeue happens under the lock; formatting and file I/O run
						// outside it so producers are not held up.
						lock (logItems)
						{
							if (logItems.Count == 0)
								break;

							try
							{
								item = logItems.Dequeue();
							}
							catch (System.InvalidOperationException)
							{
								Console.WriteLine("DDLogger : Empty Queue!");
								break;
							}
						}

						string txt;
						if (bWriteThreadId)
						{
							// The counter is shown modulo 100,000,000 and divided by 1,000,000.
							// Example: 1234567890 becomes 34567890, printed as 34.567890. The
							// level name is left-aligned in 8 characters.
							txt = string.Format("{0:X8} {1:yyyy-MM-dd HH:mm:ss.fff} {2:f6} {3,-8:G} {4}"
								, item.ThreadId, item.TimeStamp, item.TickCount % 100000000 / 1000000d, item.Level, item.Message);
						}
						else 
						{
							txt = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1:f6} {2,-8:G} {3}"
								, item.TimeStamp, item.TickCount % 100000000 / 1000000d, item.Level, item.Message);
						}

						try
						{
							// The size is checked before each write. The locks are taken in the
							// same order as at startup, openCloseLock and then sw, and OnTimer
							// takes only sw.
							if (maxFileSize > 0 && sw.item.BaseStream.Length > maxFileSize)
							{
								// Just do a single backup each time it fills - so we may clobber older backups, but that is preferable to having too many large files
								lock (openCloseLock) // prevent DoClose from being called while doing this
								{
									lock (sw) // lock this to prevent timer function from closing it
									{
										sw.item.Close();
										string bakFile = fileName + ".bak";
										File.Delete(bakFile);
										File.Move(fileName, bakFile);
										// After rotation a repeated message is logged again in the
										// new file.
										lastStatusMessage = null;
										lastInfoMessage = null;
										lastWarningMessage = null;
										lastErrorMessage = null;
										sw.item = new StreamWriter(fileName, true);
									}
								}	// lock(openCloseLock)
							}

							sw.item.WriteLine(txt);
							// Flushing each line keeps the file current even though the stream
							// stays open.
							sw.item.Flush();
							
						}
						catch (Exception ex)
						{
							// Only this item is lost; the loop goes on with the next one.
							Console.WriteLine("DDLogger : Error writing file {0}",  ex);
							// just skip it
						}
					}
					catch (Exception ex)
					{
						// Any other error clears the queue. flag stays 1 and the timer is not
						// armed, so the stream stays open until the next wake or shutdown.
						Console.WriteLine("DDLogger : Error {0}", ex);
						// clear all and leave the loop
						lock (logItems)
						{
							logItems.Clear();
						}
						aborted = true;
						break;
					}
				}  // end while(true)
				if (!aborted)
				{
					// The writer is now idle, so the timer may close the stream if no item arrives
					// within 250 ms.
					sw.flag = 0;
					timer.Change(250, Timeout.Infinite);
				}
			} while (bKeepRunning);


			// clean up
			lock (sw)
			{
				// Runs once the loop ends after DoClose, and releases the file.
				if (sw.item != null)
				{
					sw.item.Close();
					sw.item = null;
				}
			}
		}
		#endregion
	}
}
#pragma warning restore CS0420
