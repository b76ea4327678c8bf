/*
 * Writes a service's log files: dated status lines from the TYPE_ methods, a one-message report
 * file, and per-connection CSV dumps of received bytes. All paths are worked out in the
 * constructor from the data program folder plus "\Logs", and the folder is created (or wiped, if
 * the verbose flags ask for it) before any write. Each TYPE_ method checks its bit in verboseMode
 * and then formats a line and appends it under a lock kept for that file, so any thread can log.
 * Every failure is swallowed, so a write error never reaches the caller.
 */
using System;
using System.IO;

namespace DynoServer
{
	internal class	Logger
	{

		/// <summary>
		/// Bit flags for VerboseMode. Each TYPE_ method tests its own bit with AND, so flags are
		/// combined with OR; for example Error|Status = 0x0C writes error and status lines but
		/// skips thread and debug lines.
		/// </summary>
		public const uint VerboseModeStates_Off             = 0x00000001;
		public const uint VerboseModeStates_Error           = 0x00000004;
		public const uint VerboseModeStates_Status          = 0x00000008;
		public const uint VerboseModeStates_Thread          = 0x00000010;
		public const uint VerboseModeStates_Debug           = 0x00000020;
		/// <summary>
		/// Sets bits 1 to 15, which cover Error, Status, Thread and Debug but not the two option
		/// bits above them, so DeleteLogOnStartUp and LogData must be ORed in separately.
		/// </summary>
		public const uint VerboseModeStates_All             = 0x0000fffe;
		/// <summary>
		/// Read only once, in setLogDirectory during construction.
		/// </summary>
		public const uint VerboseModeStates_DeleteLogOnStartUp = 0x00010000;
		public const uint VerboseModeStates_LogData         = 0x00020000;

		//	Globals		-	Private
        const				string				DIR_LOGGER = @"\Logs";

		private				uint				verboseMode;
		private				string				logFilePathAndName;
		private				string				reportFilePathAndName;
        private             string              dataLogFilePath;
        private				string				logsPath;

        /// <summary>
        /// Each output file has its own lock, so status, report and data writes never wait on each
        /// other; lockHandle_DataLogTime guards only lastDataLogTime.
        /// </summary>
        private             object              lockHandle_Log;
        private             object              lockHandle_Report;
        private             object              lockHandle_DataLog;
        private             object              lockHandle_DataLogTime;

		private				string				FILE_LOGGER;
		private				string				strLogPath;
		private				string				strLogFullName;
		/// <summary>
		/// Time of day of the previous data log row, from any connection; TYPE_DataLog uses it for
		/// the gap column.
		/// </summary>
		private				TimeSpan			lastDataLogTime;
        

        public uint VerboseMode 
        { 
            get
            {
               return verboseMode; 
            } 
            set
            {
                this.verboseMode = value;
            }
        }
        
        public Logger(uint verboseMode)
		{
			this.FILE_LOGGER			= @"\" + CommandLine.SERVICENAME + ".log";
			this.strLogPath				= "";
			this.strLogFullName			= "";
			this.lastDataLogTime		= DateTime.Now.TimeOfDay;
			this.VerboseMode			= verboseMode;
            // The trailing backslash lets file names be appended straight onto logsPath.
            this.logsPath               = GetLogPath()+ @"\";

            // Daily status file name is year, two-digit month, two-digit day, then StatusLog.csv;
            // PadLeft turns month 3 into "03". The name is fixed here, so a logger still running
            // past midnight keeps writing to the earlier day's file.
            logFilePathAndName          = this.logsPath  +
                                         DateTime.Now.Year
                    + DateTime.Now.Month.ToString().PadLeft(2,'0')
                    + DateTime.Now.Day.ToString().PadLeft(2,'0')
                    + "StatusLog.csv";
            reportFilePathAndName       = this.logsPath  + "ReportLog.txt";

            // Data logs go in a subfolder named with the same date digits, with one CSV per
            // connection name inside it.
            dataLogFilePath = this.logsPath
                    + DateTime.Now.Year
                    + DateTime.Now.Month.ToString().PadLeft(2,'0')
                    + DateTime.Now.Day.ToString().PadLeft(2,'0')
                    +  @"\\";

			// Both directory steps need logsPath, so they run after it is set.
			setLogDirectory();
			LoggerInit();

            lockHandle_Log = new object();
            lockHandle_Report = new object();
            lockHandle_DataLog= new object();
            lockHandle_DataLogTime = new object();

		}

        public void setLogDirectory()
        {
            try
            {
				// A missing folder is created. An existing one is, with DeleteLogOnStartUp,
				// deleted recursively along with earlier daily logs and data subfolders, then
				// recreated empty. Exceptions are swallowed, so a failure here only shows up as
				// silent failed writes later.
				if( ! Directory.Exists(this.logsPath) )
                {
                    Directory.CreateDirectory(this.logsPath);
                }
    				else
					if (( this.verboseMode  & VerboseModeStates_DeleteLogOnStartUp) == VerboseModeStates_DeleteLogOnStartUp
							&& Directory.Exists(this.logsPath))
					{
						Directory.Delete(this.logsPath,true);
						Directory.CreateDirectory(this.logsPath);
					}
            }
            catch
            {
            }
        }
		//	Start Methods
		public void TYPE_Error(string Message)
		{
			try
			{
				// The message is written only when the Error bit is set in verboseMode; the other
				// TYPE_ methods use the same test with their own bit.
				if ((this.verboseMode & VerboseModeStates_Error) == VerboseModeStates_Error)
				{
					this.writeMessage("ERROR",Message);
				}
			}
			catch
			{
			}
		}

		public void TYPE_Status(string Message)
		{
			try
			{
				if ((this.verboseMode & VerboseModeStates_Status) == VerboseModeStates_Status)
				{
					this.writeMessage("STATUS",Message);
				}
			}
			catch
			{
			}
		}
		public void TYPE_Action(string Message)
		{
			try
			{
					// No verbose bit is tested, so action lines are written in every mode.
					this.writeMessage("ACTION",Message);
			}
			catch
			{
			}
		}

		public void TYPE_Thread(string Message)
		{
			try
			{
				if ((this.verboseMode & VerboseModeStates_Thread) == VerboseModeStates_Thread)
				{
					this.writeMessage("THREAD",Message);
				}
			}
			catch
			{
			}
		}

		public void TYPE_Debug(string Message)
		{
			try
			{
				if ((this.verboseMode & VerboseModeStates_Debug) == VerboseModeStates_Debug)
				{
					this.writeMessage("DEBUG",Message);
				}
			}
			catch
			{
			}
		}

		public void TYPE_Report(string Message)
		{
			try
			{
				// FileMode.Create empties the file on each call, so the report holds only the
				// latest message, and the seek to the end lands at position 0.
				lock(this.lockHandle_Report)
				{
					//	Setup a truncating file stream:
					FileStream file = new FileStream(this.reportFilePathAndName,FileMode.Create,
						FileAccess.Write, FileShare.ReadWrite);
					StreamWriter sw = new StreamWriter(file);
					//	Seek to the end of the stream to begin appending
					sw.BaseStream.Seek(0,SeekOrigin.End);
					
					//	Write the data to the stream and close the file stream.
					sw.Write(Message);
					sw.Flush();
					file.Close();

				}
			}
			catch
			{
			}
		}

		private void writeMessage(string type,string message)
		{
			try
			{
				// Line format is ">time,TYPE,message\n", for example
				// ">13:05:22.1234567,STATUS,Started\n"; the TimeSpan text shows fractional seconds
				// whenever they are nonzero.
				message = ">"
					+ DateTime.Now.TimeOfDay.ToString()
					+","
					+ type
					+ ","
					+ message
					+ "\n";
				//	this allows us to write from any thread we want, the usual case is to write 
				//	from a diffeere thread.

				lock(this.lockHandle_Log)
				{
					// The lock keeps appends from different threads from interleaving; the file is
					// opened and closed per message so nothing is held between calls, and
					// FileShare.ReadWrite lets other readers open it meanwhile.
					FileStream file = new FileStream(this.logFilePathAndName,FileMode.Append,
						FileAccess.Write, FileShare.ReadWrite);
					StreamWriter sw = new StreamWriter(file);
					//	Seek to the end of the stream to begin appending
					sw.BaseStream.Seek(0,SeekOrigin.End);
					
					//	Write the data to the stream and close the file stream.
					sw.Write(message);
					sw.Flush();
					file.Close();

				}
			}
			catch
			{
			}
		}

        public void TYPE_DataLog(string filename,byte[] dataStream, int bytesRxed)
        {
            try
            {
                //	Only do this for traffic analysis.
                if ((this.verboseMode & VerboseModeStates_LogData) != VerboseModeStates_LogData)
                {
                    return;
                }

                // The date subfolder is made on the first data row, since only LogData mode needs
                // it.
                if(! Directory.Exists(dataLogFilePath) )
                {
                    Directory.CreateDirectory(dataLogFilePath);

                }
                
                String dataStreamLog;
                lock (this.lockHandle_DataLogTime)
                {
                    // The TimeSpan text equals "00:00:00" only for a gap of exactly zero ticks,
                    // because any fraction adds digits; then the gap column is padded blank.
                    // Subtracting times of day gives a negative gap across midnight.
                    TimeSpan ThisTime = DateTime.Now.TimeOfDay;
                    TimeSpan TimeDiff = ThisTime - this.lastDataLogTime;
                if(TimeDiff.ToString() == "00:00:00")
                {
                        dataStreamLog = ">"
                            + ThisTime.ToString()
                            + ",>                ,>$";
                    }
                    else
                    {
                        dataStreamLog = ">"
                            + ThisTime.ToString()
                            + ",>"
                            + TimeDiff.ToString()
                            + ",>$";

                    }
                    this.lastDataLogTime = ThisTime;
                }
                // Each received byte is added as two hex digits followed by ",>$"; bytes 0x0A and
                // 0xFF give "0A,>$FF,>$".
                for (int index = 0; index < bytesRxed; index ++)
                {
                    dataStreamLog += dataStream[index].ToString("X2") + ",>$";
                }


                // The last column reads buffer bytes 6 and 7 as a little-endian 16-bit number:
                // byte 6 = 0x34 and byte 7 = 0x12 give 0x1234 = 4660.
                dataStreamLog = dataStreamLog + ","+(((UInt16)dataStream[7]<<8)+dataStream[6])
                    + "\n";
                //	this allows us to write from any thread we want, the usual case is to write 
                //	from a diffeere thread.


                lock (this.lockHandle_DataLog)
                {
                    // The caller's filename (a connection's ToString) picks the CSV, so each name
                    // gets its own appended file.
                    FileStream file = new FileStream(this.dataLogFilePath + filename +".csv",FileMode.Append,
                        FileAccess.Write, FileShare.ReadWrite);
                    StreamWriter sw = new StreamWriter(file);
                    //	Write the data to the stream and close the file stream.
                    sw.Write(dataStreamLog);
                    sw.Flush();
                    file.Close();

                }
            }
            catch
            {
            }
        }


		private void LoggerInit()
		{
			string LogPath = GetLogPath();

			// Need to create the directory
			if (!Directory.Exists(LogPath))
			{
				Directory.CreateDirectory(LogPath);
			}
		}

		//	Start Utility Functions
		
		
		private string GetLogPath()
		{
			// The path is built on the first call and cached, but every call still prints it to
			// the console.
			if (this.strLogPath == "")
			{
				this.strLogPath = CommandLine.GetDataProgramPath() + DIR_LOGGER;
			}
            Console.WriteLine("LogPath = {0}", this.strLogPath);

			return this.strLogPath;
		}


		private string GetFullLogName()
		{
			if (this.strLogFullName == "")
			{
				this.strLogFullName = this.GetLogPath() + FILE_LOGGER;
			}
			return this.strLogFullName;
		}



		//	Logging Output formating routines
		public bool LogToFile (string strMsg)
		{
			return true;
		}




		/// <summary>
		/// Maps the status to a label and appends it to strMsg, then passes the result to
		/// LogToFile, which returns true and writes nothing.
		/// </summary>
		public bool LogToFileThreadStatus ( string strMsg, ThreadControl.THREAD_STATUS thrd)
		{

			string strThread = "";
			string strInfo   = "";

			switch(thrd)
			{
				case ThreadControl.THREAD_STATUS.Start:
					strInfo = "Thread Status [Start]";
					break;
				case ThreadControl.THREAD_STATUS.Stopped:
					strInfo = "Thread Status [Stopped]";
					break;
				case ThreadControl.THREAD_STATUS.Terminated:
					strInfo = "Thread Status : [Terminated]";
					break;
				case ThreadControl.THREAD_STATUS.RequestToTerminated:
					strInfo = "Thread Status : [RequestToTerminated]";
					break;
				case ThreadControl.THREAD_STATUS.Running:
					strInfo = "Thread Status : [Running]";
					break;
			}


			strThread = strMsg + strInfo;

			this.LogToFile(strThread);	

			return true;
		}


	}

}
