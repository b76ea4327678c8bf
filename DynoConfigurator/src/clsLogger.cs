/*
 * Collects log text into one shared append-mode file under a log directory, either writing each
 * line at once or, after startLogger has run, queueing timestamped entries for a background
 * thread. The StreamWriter and file name are static, so all instances share one open file, while
 * the queue, lock object and flags belong to each instance. Callers construct the logger, may call
 * startLogger, then send text through LogToFile, LogToFileNew or the hex dump helpers.
 * stopLogging, which the finalizer also runs, lets the thread write the queue and close the shared
 * writer. gUserLogSetting filters only the overload that takes a category.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;


namespace DynoConfigurator
{
    public class clsLogger
    {
       /// <summary>
       /// Name of the log file, joined to the directory with a backslash separator.
       /// </summary>
       const string FILENAME_LOGDEFAULT = "LogFile_SerialTestApp.log";
        /// <summary>
        /// Read only by IsLogRequired; it stays at its default enum value unless a caller sets it.
        /// </summary>
        public eLogUserCriteria gUserLogSetting;
        /// <summary>
        /// Static: the first instance built opens it, later instances reuse it, and LoggerMain
        /// closes it and sets it back to null.
        /// </summary>
        private static StreamWriter objWrite = null;
        /// <summary>
        /// Static and overwritten by each constructor, so ClearLogFile acts on the path of the most
        /// recently built instance even when the open writer was opened on another path.
        /// </summary>
        private static String strFileName = "";
   
        public Thread tLoggerThread;
        /// <summary>
        /// Cleared by stopLogging; every logging method returns early once it is false.
        /// </summary>
        public bool   bLogToFile = true;
        /// <summary>
        /// Chooses between direct writes (false) and queueing for the thread (true).
        /// </summary>
        private bool bLogStarted =  false;
        /// <summary>
        /// Guards LoggerData between callers adding entries and LoggerMain removing them.
        /// </summary>
        public  object objLoggerSignal = new object();   
        /// <summary>
        /// LoggerMain keeps looping while this is true or entries remain.
        /// </summary>
        bool bContinueThread = true;
        /// <summary>
        /// FIFO queue: new entries go to the end and LoggerMain takes index 0.
        /// </summary>
        private List<sLogType> LoggerData = new List<sLogType>();
       
        private string LOG_DIRNAME = "";
       
        public clsLogger()
        {
            LoggerData.Clear();
            // The directory comes from the configuration class and is created when missing.
            LOG_DIRNAME = clsConfiguration.GetLogDirectory();

            if (!Directory.Exists(LOG_DIRNAME))
            {
                Directory.CreateDirectory(LOG_DIRNAME);
            }
            strFileName = LOG_DIRNAME + "\\" + FILENAME_LOGDEFAULT;
            // bLogToFile still holds its initializer value, true, here, so the writer is opened
            // unless an earlier instance already opened it.
            if (!bLogToFile)
            {
                return;
            }
            if (objWrite == null)
            {
                objWrite = new StreamWriter(strFileName, true);
            }

        }

        /// <summary>
        /// Same setup as the default constructor but with a directory from the caller; any
        /// exception from creating the directory or opening the file is caught, leaving the shared
        /// writer as it was, which may be null.
        /// </summary>
        public clsLogger(string strPath)
        {
            try
            {
                LoggerData.Clear();

                if (!Directory.Exists(strPath))
                {
                    Directory.CreateDirectory(strPath);
                }
                strFileName = strPath + "\\" + FILENAME_LOGDEFAULT;
                if (!bLogToFile)
                {
                    return;
                }
                if (objWrite == null)
                {
                    objWrite = new StreamWriter(strFileName, true);
                }
            }
            catch (Exception e)
            {
                String strMsg = e.Message;
            }
       }

        /// <summary>
        /// Finalizer runs stopLogging so that a started thread writes its queue before the object
        /// goes away.
        /// </summary>
        ~clsLogger()
        {
            stopLogging();
        }

        /// <summary>
        /// Starts the background writer at most once per instance; returns true without a thread
        /// when file logging is off or already started, and false when an exception is raised.
        /// </summary>
        public bool startLogger()
        {
            try
            {
                if (!bLogToFile)
                {
                    return true;
                }

                if (bLogStarted)
                {
                    return true;
                }

                bContinueThread = true;
                tLoggerThread = new Thread(new ThreadStart(LoggerMain));
                if (tLoggerThread == null)
                {
                    Console.WriteLine("clsThreadedLogger : Unable to start Logger thread");
                    return false;
                }
                // Set before the thread starts so entries logged from here on are queued rather
                // than written directly.
                bLogStarted = true;
                // A background thread does not keep the process alive at exit.
                tLoggerThread.IsBackground = true;
                tLoggerThread.Start();
                Console.WriteLine("Started Logger Thread ....");
                return true;
            }
            catch (Exception e)
            {

                Console.WriteLine("clsTheadedLogger : Error in appending file" + e);
                return false;
            }
         }

        /// <summary>
        /// Clears bContinueThread and waits for the thread, which first writes the entries still
        /// queued.
        /// </summary>
        public void stopLogging()
        {
            if (!bLogToFile)
            {
                return;
            }
            // Joining after clearing the flag blocks until LoggerMain has written every queued
            // entry and closed the writer; with no thread started it goes straight on.
            bContinueThread = false;
            if (tLoggerThread != null)
            {
                tLoggerThread.Join();
            }

            // Makes later calls, including the finalizer's, return early.
            bLogToFile = false;
        }

        /// <summary>
        /// Same as LogToFile(ref String): INFO category, no filtering by gUserLogSetting.
        /// </summary>
        public void LogToFileNew(string strData)
        {
            if (!bLogToFile)
            {
                return;
            }
            sLogType obj;
            obj.dtTimeStamp = DateTime.Now;
            obj.strMsg = strData;
            obj.eCategory = eLogType.INFO;
            // Before startLogger only the message text is written, with no timestamp or category;
            // after it, LoggerMain adds both.
            if (bLogStarted)
            {
                lock (objLoggerSignal)
                {
                    LoggerData.Add(obj);
                }
            }
            else
            {
                objWrite.WriteLine(obj.strMsg);
                objWrite.Flush();
            }
        }


        public void LogToFile(ref String strData)
        {
            if (!bLogToFile)
            {
                return;
            }

            sLogType obj;
            obj.dtTimeStamp = DateTime.Now;
            obj.strMsg = strData;
            obj.eCategory = eLogType.INFO;
            if (bLogStarted)
            {
                lock (objLoggerSignal)
                {
                    LoggerData.Add(obj);
                }
            }
            else
            {
                objWrite.WriteLine(obj.strMsg);
                objWrite.Flush();
            }
        }

        /// <summary>
        /// The only write path that applies gUserLogSetting; rejected entries are dropped before
        /// any timestamp is taken.
        /// </summary>
        public void LogToFile(ref String strData, eLogType eCategory)
        {
            if (!bLogToFile)
            {
                return;

            }

            if (!IsLogRequired(eCategory))
            {
                return;
            }

            sLogType obj = default(sLogType);

            obj.dtTimeStamp = DateTime.Now;
            obj.strMsg = strData;
            obj.eCategory = eCategory;

            if (bLogStarted)
            {
                lock (objLoggerSignal)
                {
                    LoggerData.Add(obj);
                }
            }
            else
            {
                objWrite.WriteLine(obj.strMsg);
                objWrite.Flush();
            }
         
         }

        /// <summary>
        /// Maps gUserLogSetting to a yes or no for one category. The "and above" cases compare the
        /// enum values cast to byte, so they follow the numeric order of eLogType; settings not
        /// listed fall to the default and log everything.
        /// </summary>
        private bool IsLogRequired(eLogType eCategory)
        {
            switch (gUserLogSetting)
            {
                case eLogUserCriteria.LOG_ALL:
                    return true;
                    
                case eLogUserCriteria.LOG_ONLY_INFO:
                    if (eCategory == eLogType.INFO)
                        return true;
                    return false;

                case eLogUserCriteria.LOG_ONLY_WARNING:
                    if (eCategory == eLogType.WARNING)
                        return true;

                    return false;
                    
                case eLogUserCriteria.LOG_ONLY_CRITICAL:
                    if (eCategory == eLogType.CRITICAL)
                        return true;
                    return false;

                case eLogUserCriteria.LOG_ONLY_FATAL:
                    if (eCategory == eLogType.FATAL)
                        return true;
                    return false;

                case eLogUserCriteria.LOG_ONLY_WARNING_AND_ABOVE:
                    if ((byte)eCategory >= (byte)eLogType.WARNING)
                        return true;
                    return false;

                case eLogUserCriteria.LOG_ONLY_CRITICAL_AND_ABOVE:
                    if ((byte)eCategory >= (byte)eLogType.CRITICAL)
                        return true;
                    return false;

                default:
                    return true;
            }

        }

        /// <summary>
        /// Deletes the file by name; an open shared writer is closed for the delete and opened
        /// again on the new, empty file.
        /// </summary>
        public void ClearLogFile()
        {
            if (objWrite != null)
                objWrite.Close();
            if (File.Exists(strFileName))
            {
                File.Delete(strFileName);
            }
            // When no writer was open, the file is only deleted and no writer is opened.
            if (objWrite != null)
                objWrite = new StreamWriter(strFileName, true);
        }

        /// <summary>
        /// Drains the queue oldest first, one entry per pass, sleeping 10 ms when empty, then
        /// closes the shared writer once asked to stop and the queue is empty.
        /// </summary>
        private void LoggerMain()
       {
            string strData = "";
            sLogType obj = new sLogType();
            
            try
            {   
                // This condition lets the loop outlive a stop request until the queue is empty,
                // which is what makes stopLogging's Join wait for every queued entry.
                while (bContinueThread || LoggerData.Count > 0)
                {
                    if (LoggerData.Count == 0)
                    {
                        // The queue is polled, not signalled, so an entry can wait about 10 ms
                        // before it is written.
                        Thread.Sleep(10);
                    }
                    else
                    {
                        // Only the dequeue is locked; formatting and the file write happen outside
                        // the lock, so callers adding entries do not wait on disk I/O.
                        lock (objLoggerSignal)
                        {
                            obj = LoggerData[0];
                            LoggerData.RemoveAt(0);     
                        }
                        // Line layout: short date, the time of day (a TimeSpan such as
                        // 14:03:27.1234567), the category name and the message, separated by
                        // spaces.
                        strData = obj.dtTimeStamp.ToShortDateString() + " " + obj.dtTimeStamp.TimeOfDay.ToString()+ " "+ obj.eCategory.ToString()+" " + obj.strMsg;
                        objWrite.WriteLine(strData);
                        objWrite.Flush();
                    }
                }

                // The writer is static, so closing it here leaves every instance without an open
                // file until a constructor opens a new one.
                objWrite.Close();
                objWrite.Dispose();
                objWrite = null;


            }
            catch (Exception e)
            {

                // On an exception the loop ends and the writer is closed, so entries still queued
                // are not written.
                Console.WriteLine("clsLogger : Error in appending file" + e);
                if (objWrite != null)
                {
                    objWrite.Close();
                    objWrite.Dispose();
                    objWrite = null;
                }

            }

        }

        /// <summary>
        /// Each full line holds the current time, 20 two-digit hex values, then the same 20 bytes
        /// as characters, with values outside 0x20..127 shown as a dot. An empty array writes
        /// nothing.
        /// </summary>
        public void DisplayHexDumpToFile(byte[] byteData)
        {

            int nBytesPerLine = 20;
            String strDump = "";

            if (!bLogToFile)
            {
                return;
            }
            if (byteData.Length > 0)
            {
                int nTotal = byteData.Length;
                int nMod = 0;
                int nLines = nTotal / nBytesPerLine;
                // Example: 45 bytes give two full lines (bytes 0..19 and 20..39) and nRemBytes 5
                // for a final partial line.
                int nRemBytes = nTotal % nBytesPerLine;
                int nCurLine = 0;

                // The header goes through LogToFile as its own entry before any data line.
                strDump = String.Format("\nHex Dump : {0}", DateTime.Now);
                LogToFile(ref strDump);
                strDump = String.Format("{0} ", DateTime.Now);

                for (int i = 0; i < nTotal; i++)
                {
                    nMod = (i + 1) % nBytesPerLine;
                    strDump += String.Format("{0:X2} ", (int)byteData[i]);
                    // Every 20th byte closes a line: the character column is built from the 20
                    // bytes of line nCurLine, the line is logged, and a fresh timestamp starts the
                    // next one.
                    if (nMod == 0)
                    {
                        for (int j = 0; j < nBytesPerLine; j++)
                        {
                            int nPos = nCurLine * nBytesPerLine + j;
                            char c = (char)byteData[nPos];
                            
                            if( byteData[nPos]>= 0x20 && byteData[nPos] <= 127)
                                strDump += String.Format("{0} ", c);
                            else
                                strDump += String.Format(". ");
                            
                            
                        }
                        LogToFile(ref strDump);
                        System.Console.WriteLine();
                        strDump = String.Format("{0} ", DateTime.Now);
                        nCurLine += 1;

                    }
                   
                }


               // Pads each missing hex cell with three spaces so the character column lines up; in
               // the 45-byte example 15 cells are padded with 45 spaces.
               if (nRemBytes != 0)
               {
                    for (int i = 0; i < (nBytesPerLine - nRemBytes); i++)
                    {
                        strDump += "   ";
                    }
                }

                // nCurLine now points past the full lines, so this loop reads only the leftover
                // bytes.
                for (int j = 0; j < nRemBytes; j++)
                {

                    int nPos = nCurLine * nBytesPerLine + j;
                    char c = (char)byteData[nPos];
                    if( byteData[nPos]>= 0x20 && byteData[nPos] <= 127)
                        strDump += String.Format("{0} ", c);
                    else
                        strDump += String.Format(". ");

                }
                LogToFile(ref strDump);

            }


        }

        /// <summary>
        /// Writes a header entry and then one line holding the character's two-digit hex code,
        /// padding for the other 19 cells, and the character itself or a dot.
        /// </summary>
        public void DisplayHexDumpToFile(char byteData)
        {
            int nBytesPerLine = 20;
            String strDump = "";

            int nTotal = 1;
            if (nTotal > 0)
            {
                int nMod = 0;
                int nLines = nTotal / nBytesPerLine;
                int nRemBytes = nTotal % nBytesPerLine;
                int nCurLine = 0;

                strDump = String.Format("\nHex Dump : {0}", DateTime.Now);
                LogToFile(ref strDump);
                strDump = String.Format("{0} ", DateTime.Now);

                for (int i = 0; i < nTotal; i++)
                {
                    nMod = (i + 1) % nBytesPerLine;
                    strDump = String.Format("{0:X2} ", (int)byteData);
                    if (nMod == 0)
                    {
                        for (int j = 0; j < nBytesPerLine; j++)
                        {
             
                            if (byteData >= 0x20 && byteData <= 127)
                                strDump += String.Format("{0} ", byteData);
                            else
                                strDump += String.Format(". ");
                        }
                        LogToFile(ref strDump);
                        System.Console.WriteLine();
                        strDump = String.Format("{0} ", DateTime.Now);
                        nCurLine += 1;

                    }
                }
                if (nRemBytes != 0)
                {
                    for (int i = 0; i < (nBytesPerLine - nRemBytes); i++)
                    {
                        strDump += "   ";
                    }
                }

                for (int j = 0; j < nRemBytes; j++)
                {

                    if (byteData >= 0x20 && byteData <= 127)
                        strDump += String.Format("{0} ", byteData);
                    else
                        strDump += String.Format(". ");

                }
                LogToFile(ref strDump);
                System.Console.WriteLine();
            }
        }

        /// <summary>
        /// Dumps the first nLen characters in the same 20-per-line layout as the byte[] overload.
        /// Indexes run up to nLen - 1, so nLen must not exceed the array length; zero or less
        /// writes nothing.
        /// </summary>
        public void DisplayHexDumpToFile(char[] byteData,int nLen)
        {
            int nBytesPerLine = 20;
            String strDump = "";

            if (nLen > 0)
            {
                int nTotal = nLen;
                int nLines = nTotal / nBytesPerLine;
                int nRemBytes = nTotal % nBytesPerLine;
                int nCurLine = 0;

                strDump = String.Format("\nHex Dump : {0}", DateTime.Now);
                LogToFile(ref strDump);
                strDump = String.Format("{0} ", DateTime.Now);

                for (int i = 0; i < nTotal; i++)
                {
                    strDump += String.Format("{0:X2} ", (int)byteData[i]);
                    if( (i+1)%nBytesPerLine==0)
                    {
                        for( int j=0; j< nBytesPerLine; j++)
                        {   
                            int n = nCurLine * nBytesPerLine +  j;
                            // Compares the char's code with the printable range 0x20..127.
                            if (byteData[n] >= 0x20 && byteData[n] <= 127)
                                strDump += String.Format("{0} ", byteData[n]);
                            else
                                strDump += String.Format(". ");

                        }
                        LogToFile(ref strDump);
                        strDump = String.Format("{0} ", DateTime.Now);
                        nCurLine += 1;

                    }

                    }
                if (nRemBytes != 0)
                {
                    for (int i = 0; i < (nBytesPerLine - nRemBytes); i++)
                    {
                        strDump += String.Format("   ");
                    }
                }

                for (int j = 0; j < nRemBytes; j++)
                {

                    int n = nCurLine * nBytesPerLine + j;
                    if (byteData[n] >= 0x20 && byteData[n] <= 127)
                        strDump += String.Format("{0} ", byteData[n]);
                    else
                        strDump += String.Format(". ");

                }
                LogToFile(ref strDump);

            }
        }




    }



}
