/*
 * Wraps one serial port object and builds a line-based file transfer on top of it: lines the port
 * receives sit in its strRcvDataLine list, and the receive methods take them out under a lock on
 * objSerial_RcvSignal, waiting on that object when the list is empty. A received file arrives as a
 * '#' size line, then base64 data lines until the decoded byte count reaches the size, then a '*'
 * checksum line. The checksum line is compared with clsCheckSum over the interim transfer file.
 * Sending mirrors this: the size line, 57-byte base64 chunks, the checksum line, then a wait for
 * an "Ok" reply. The transfers also toggle the port's bBlock flag and refresh the shared deadline
 * clsGlobalDefinitions.dtCheckTime. DoRecvFileMulti and DoSendFile also publish progress through
 * ClsDownLoadHolder. Most methods need an instance built with a logger, because they dereference
 * both objPort and objLogger.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;

namespace DynoConfigurator
{
	// This Class is used to Interface with the SerialComPort Class : clsSerialComPort

	public class clsSerialComControl
	{
		public FtErrReponses	eFTResp;
		/// <summary>
		/// Receives the exception text from the three receive methods' catch blocks. DoRecvFile,
		/// DoRecvFileMulti and DoSendFile each take a parameter with this name, so inside them
		/// strErrMsg is the caller's string, not this field.
		/// </summary>
		public string			strErrMsg = "";
		public clsSerialComPort objPort;

		/// <summary>
		/// Used only on the exception paths of the two file receive methods, to dump the last
		/// received line to the console in hex.
		/// </summary>
		public clsHexDump		objDump = new clsHexDump();


		private clsLogger		objLogger;
		/// <summary>
		/// Set by startSerialComms once the comms thread has been started, and cleared by
		/// StopSerialComms; while it is set, further start calls return at once.
		/// </summary>
		private bool			bMainProcessStarted;

		/// <summary>
		/// objPort is public and can be assigned later, but objLogger is private and stays null, so
		/// every method that logs throws NullReferenceException on an instance built this way.
		/// </summary>
		public	clsSerialComControl()
		{
			objLogger = null;
			objPort = null;
		}

		/// <summary>
		/// The same logger is handed to the port, so both objects write to one log.
		/// </summary>
		public	clsSerialComControl(ref clsLogger	objLog)
		{
			objLogger = objLog;
			objPort = new clsSerialComPort(ref objLog);
		}

		/// <summary>
		/// Runs on the garbage collector's finalizer thread at an unspecified time after the last
		/// reference is dropped, so it cannot replace an explicit StopSerialComms call.
		/// </summary>
		~clsSerialComControl()
		{
			if (objPort != null)
			{
				objPort.StopSerialComms();			// slack to close 
			}
		}

		// This method will ensure that the port will be opened only.
		// It will not stop the serial Comms threads or attempt to start them up again
		// Called primarily when checking communications between 2 devices

		public	bool DoesPortNeedTobeOpenOnly()
		{
			// Returns true when the thread runs and the port is open, or was reopened with the
			// port's current setup. False covers a thread that has not started and a failed
			// reopen, and the caller must then do a full start.
			if (objPort.IsSerialThreadStarted())
			{
				if (!objPort.IsComPortOpen())
				{	
					objPort.SerialPortSetUp();
					return objPort.OpenComPort();
				}
				return true;
			}
			return false;				// Thread not even started
		}

		/// <summary>
		/// Same as the overload above, but a closed port is first reconfigured with obj; an already
		/// open port keeps its setup and obj is ignored.
		/// </summary>
		public	bool DoesPortNeedTobeOpenOnly(sSerialConfig obj)
		{
			if (objPort.IsSerialThreadStarted())
			{
				if (!objPort.IsComPortOpen())
				{
					objPort.SerialPortSetUp(obj);
					return objPort.OpenComPort();
				}
				return true;
				
			}
			return false;		// Thread not even started
		}


		public	bool ReStartSerialComms()
		{
			return true;
		}



		public	bool	startSerialComms(ref sSerialConfig obj)
		{
			string	strData = "";

			// All three exits return true, so the result does not report whether the port actually
			// opened.
			if (bMainProcessStarted)
				return true;

			// A false here sends both the "thread not started" case and a failed reopen on to the
			// full setup and thread start below. For example, on the first call the thread is not
			// running, so setup, logging and StartSerialComms all run and the flag is set.
			if (DoesPortNeedTobeOpenOnly(obj))
			{
				return true;
			}

     		objPort.SerialPortSetUp(obj);								// Open Serial Port

			strData = "Serial Comms Threads Starting ....";
			objLogger.LogToFile(ref strData);

			objPort.StartSerialComms();									// Start Serial Communications Thread

 			bMainProcessStarted = true;				
			return true;
		}


		/// <summary>
		/// Each flush overload also empties the already-queued received lines, so a later receive
		/// cannot return a line that arrived before the flush; the idle and time values go to the
		/// port unchanged.
		/// </summary>
		public bool	FlushSerialData()
		{
			objPort.strRcvDataLine.Clear();
			return objPort.SerialFlushData();
		}

		public bool	FlushSerialData_UntilEmpty(int	nIdleTime, int	nMaxTime)
		{
			objPort.strRcvDataLine.Clear();
			return objPort.SerialFlushData_UntilEmpty(nIdleTime, nMaxTime);
		}

		public bool	FlushSerialData(int	nTime)
		{
			objPort.strRcvDataLine.Clear();
			return objPort.SerialFlushData(nTime);
		}

		public	bool	StopSerialComms()
		{
			string	strData = null;

			// Both branches return true; bMainProcessStarted is cleared only when a running thread
			// was stopped, which lets the next startSerialComms do a full start.
			if (objPort.IsSerialThreadStarted())
			{
				strData = "Stopping Serial Comms Thread ....";
				objLogger.LogToFile(ref strData);
				objPort.StopSerialComms();
				bMainProcessStarted = false;
				return true;
			}
			strData = "Serial Comms Thread has been stopped already ....";
			objLogger.LogToFile(ref strData);
			return true;
		}


		public	bool GetAllAvailableComPorts(ref string[] strData)
		{
			bool	bRet;
			string	strErrMsg;

			strErrMsg = "Serial Comms : Getting all available COM Ports";
			objLogger.LogToFile(ref strErrMsg);

			// The static port call fills strData. On false the method returns at once without
			// logging any names; on success each name found is logged.
			bRet = clsSerialComPort.GetAllAvailableComPorts(ref strData);

			if (!bRet)
			{
				strErrMsg = "No Serial Comms Ports Available ...";
				objLogger.LogToFile(ref strErrMsg);
				return bRet;
			}

			for (int	nCount = 0; nCount < strData.Length; nCount++)
			{
				strErrMsg = "Com Port [" + strData[nCount].ToString() + "] Found ";
				objLogger.LogToFile(ref strErrMsg);
			}

			return bRet;
		}

		public	bool	IsSerialCommsOpen()
		{
			return objPort.IsComPortOpen();
		}


		/// <summary>
		/// These write methods pass straight through to the port and return its result unchanged.
		/// </summary>
		public	bool	WriteEndOfLineOnly()
		{
			return objPort.WriteEndOfLineOnly();
		}


		public bool	WriteLine(byte[] ByteInData)
		{
			bool	bRet;
			bRet = objPort.WriteLine(ByteInData);
			return bRet;
		}

		public bool	WriteLine(string strMsg)
		{
			bool	bRet;
			bRet = objPort.WriteLine(strMsg);
			return bRet;
		}

		public bool	Write(byte[] ByteInData)
		{
			bool	bRet;
			bRet = objPort.Write(ByteInData);
			return bRet;
		}

		public bool	Write(string strMsg)
		{
			bool	bRet;
			bRet = objPort.Write(strMsg);
			return bRet;
		}


	// used to return 1 line at a time, logging the received data

		public	bool	TestSerialComm_RecvData(ref string strData, int	nTimeMillisec)
		{
			string	strLog;
			bool	ret;

			try
			{
				lock (objPort.objSerial_RcvSignal)
				{
					// If a line is already queued the wait is skipped. Otherwise Monitor.Wait
					// releases the lock until the port pulses objSerial_RcvSignal or nTimeMillisec
					// passes, and it returns false on timeout.
					ret = objPort.strRcvDataLine.Count > 0 || Monitor.Wait(objPort.objSerial_RcvSignal, nTimeMillisec);

					if (!ret)
					{
						strLog = "RCV Timeout";
						objLogger.LogToFile(ref strLog);
						// bBlock is cleared only after the wait, on both outcomes, so it keeps the
						// caller's value while waiting. DoRecvFile calls this method for its
						// checksum line with bBlock still true from its data loop.
						objPort.bBlock = false;
						return false;
					}
					objPort.bBlock = false;
			
					// Only the oldest queued line is taken; any others stay queued for the next
					// call.
					strData = objPort.strRcvDataLine[0];
					strLog = "Rcv Data:" + strData;
					objLogger.LogToFile(ref strLog);
					objPort.strRcvDataLine.RemoveAt(0);
					// Every successful read zeroes these two global counters.
					clsGlobalDefinitions.nInValidDataCount = 0;
					clsGlobalDefinitions.nBufferExceeded = 0;
			
					return true;		// Success so Return
				}
			}
			catch (SynchronizationLockException exLock)
			{
				// A negative nTimeMillisec other than -1 makes Monitor.Wait throw
				// ArgumentOutOfRangeException, which the last catch turns into false. Every
				// failure is also copied into the strErrMsg field.
				strErrMsg="SerialComm_RecvData : Sync Lock Exception Thrown :  " + exLock.Message;
				objLogger.LogToFile(ref strErrMsg);
				return false;
			}
			catch (ArgumentNullException exNull)
			{
				strErrMsg="SerialComm_RecvData : Null Arg Exception Thrown :  " + exNull.Message;
				objLogger.LogToFile(ref strErrMsg);
				return false;
			}
			catch (Exception ex)
			{
				strErrMsg="Exception Thrown : SerialComm_RecvData : " + ex.Message;
				objLogger.LogToFile(ref strErrMsg);
				return false;
			}
		}




	// used to return 1 line at a time

		public	bool	SerialComm_RecvData(ref string strData, int	nTimeMillisec)
		{
			string	strLog;
			bool	ret;

			try
			{
				lock (objPort.objSerial_RcvSignal)
				{
					// Unlike TestSerialComm_RecvData, this clears bBlock before waiting.
					// DoRecvFile therefore sets it true again after each data line it reads.
					objPort.bBlock = false;

					ret = objPort.strRcvDataLine.Count > 0 || Monitor.Wait(objPort.objSerial_RcvSignal, nTimeMillisec);

					if (!ret)
					{
						strLog = "RCV Timeout";
						objLogger.LogToFile(ref strLog);
						return false;
					}
			
					// Same dequeue as the logging variant, but the received text is not written to
					// the log.
					strData = objPort.strRcvDataLine[0];
			
					objPort.strRcvDataLine.RemoveAt(0);
					clsGlobalDefinitions.nInValidDataCount = 0;
					clsGlobalDefinitions.nBufferExceeded = 0;

					return true;		// Success so Return
				}
			}
			catch (SynchronizationLockException exLock)
			{
				strErrMsg="SerialComm_RecvData : Sync Lock Exception Thrown :  " + exLock.Message;
				objLogger.LogToFile(ref strErrMsg);
				return false;
			}
			catch (ArgumentNullException exNull)
			{
				strErrMsg="SerialComm_RecvData : Null Arg Exception Thrown :  " + exNull.Message;
				objLogger.LogToFile(ref strErrMsg);
				return false;
			}
			catch (Exception ex)
			{
				strErrMsg="Exception Thrown : SerialComm_RecvData : " + ex.Message;
				objLogger.LogToFile(ref strErrMsg);
				return false;
			}
		}


	// used to return all available data received in 1 go , based on when the RxEvent is used

		public	bool	SerialComm_RecvData(ref List <string> strData, int nTimeMillisec, ref int	nNoPackets)
		{
			bool	ret;
			string	strLog;
	
			int		nCount;
			int		nCount2;

			try
			{
				// wait for signal to happen at the RXEvent - timed out of course...
				lock (objPort.objSerial_RcvSignal)
				{
					// Wakes once, then moves every line queued at that moment into strData. The
					// lines are appended, so entries the caller already holds stay at the front.
					ret = true;
					objPort.bBlock = false;

						ret = objPort.strRcvDataLine.Count > 0 || Monitor.Wait(objPort.objSerial_RcvSignal, nTimeMillisec);

						if (!ret)
						{
							strLog = "RCV Timeout on Waiting for Packet";
							objLogger.LogToFile(ref strLog);
							return false;
						}

						// For example, 3 queued lines give nNoPackets = 3; all three are appended
						// and then removed. On timeout nNoPackets keeps its old value. A wake-up
						// with an empty queue returns true with nothing added.
						nNoPackets = objPort.strRcvDataLine.Count;

						for (nCount = 0; nCount < nNoPackets; nCount++)
						{
							strData.Add(objPort.strRcvDataLine[nCount]);
						}
						// Removal from the front runs after the copy loop, so the indices
						// 0..nNoPackets-1 used for copying stay valid throughout.
						for (nCount2 = 0; nCount2 < nNoPackets; nCount2++)
							objPort.strRcvDataLine.RemoveAt(0);

						clsGlobalDefinitions.nInValidDataCount = 0;
						clsGlobalDefinitions.nBufferExceeded = 0;
				}
				return true;		// Success so Return
			}
			catch (SynchronizationLockException exLock)
			{
				strErrMsg="SerialComm_RecvData : Sync Lock Exception Thrown :  " + exLock.Message;
				objLogger.LogToFile(ref strErrMsg);
				return false;
			}
			catch (ArgumentNullException exNull)
			{
				strErrMsg="SerialComm_RecvData : Null Arg Exception Thrown :  " + exNull.Message;
				objLogger.LogToFile(ref strErrMsg);
				return false;
			}
			catch (Exception ex)
			{
				strErrMsg="Exception Thrown : SerialComm_RecvData : " + ex.Message;
				objLogger.LogToFile(ref strErrMsg);
				return false;
			}

		}


	// Reads a file of unknown size from the RemoteBootLoader

		public	bool	DoRecvFile(ref FtErrReponses	eResp, ref string strErrMsg, ref bool	bInterrupted, bool	bVerbose)
		{
			string	strInData = "";
			Stream	outStream = null;
			string	strLog = "";
			int		nSize;
			int		nLen;
			long	nFileLen;
			// eResp starts at ERR_NONE and each failure path overwrites it.
			eResp = FtErrReponses.ERR_NONE;

			// Each data-line wait is 3000 ms; the final checksum line gets 2000 ms through
			// TestSerialComm_RecvData.
			try
			{
				// 1. - Get the File Size
				if (! SerialComm_RecvData(ref strInData, 3000))		// receive 1st packet - which will be #DataSize
				{
					strErrMsg = "Timeout has occured Whilst Receiving Data";
					objLogger.LogToFile(ref strErrMsg);
					eResp = FtErrReponses.ERR_RCVTIMEOUT;
					return false;
				}
				// An empty first line throws IndexOutOfRangeException here, and the catch reports
				// it as ERR_GENERAL.
				if (strInData[0] != ((int) '#'))
				{
					strErrMsg ="Data Error (Expecting #Size):" + strInData.Substring(2);
					objLogger.LogToFile(ref strErrMsg);
					eResp = FtErrReponses.ERR_GENERAL;
					return false;
				}
                Console.WriteLine("GetFile.9: " + strInData);
				// The number is read from index 2 onward, so the first two characters are skipped.
				// Non-numeric text makes Convert.ToInt32 throw FormatException, which also ends in
				// the catch.
				string strTmp = strInData.Substring(2);
				nSize = Convert.ToInt32(strTmp); 

				// A zero or negative size is rejected before the interim file is created or
				// truncated.
				if (nSize <= 0)
				{
					strErrMsg = "DoRecvFile : Invalid File Size";
					eResp = FtErrReponses.ERR_INVALIDFILESIZE;
					objLogger.LogToFile(ref strErrMsg);
					return false;
				}
				
				if (bVerbose)
				{
					strLog = "DoRecvFile :Getfile (b64) Size = " + nSize;
					objLogger.LogToFile(ref strLog);
				}

				// FileMode.Create truncates any existing interim file; the same path is read back
				// later for the checksum.
				outStream = File.Open(clsConfiguration.GetInterimTransferFile(), FileMode.Create);
				nLen = 0;
				int nPacketCounter = 1;
				objPort.bBlock = false;		// will become true when the 'last' packet has been received

				// nLen counts decoded bytes, not base64 characters. For example, nSize 100 sent as
				// chunks of 57 and 43 bytes gives nLen 57, then 100, and the loop ends.
				while (nLen < nSize)
				{
					strErrMsg = "DoRecvFile.1: Count {0}" + nPacketCounter;
					objLogger.LogToFile(ref strErrMsg);


					// bInterrupted is passed by ref and checked once per line, so a change to the
					// caller's variable takes effect before the next receive.
					if (bInterrupted)
					{
						outStream.Close();
						strErrMsg = "Receiving File Interrupted by User";
						objLogger.LogToFile(ref strErrMsg);
						eResp = FtErrReponses.ERR_USERINTERRUPTED;
						objPort.bBlock = false;
						return false;
					}
	        
					
					if (! IsSerialCommsOpen())
					{
						// Setting the ref flag tells the caller that the transfer stopped because
						// the port closed, not just that it failed.
						bInterrupted = true;
						outStream.Close();
						strErrMsg = "Receiving File Interrupted due to the Comm Port being Closed";
						objLogger.LogToFile(ref strErrMsg);
						eResp = FtErrReponses.ERR_GENERAL;
						objPort.bBlock = false;
						return false;
					}

					
					if (! SerialComm_RecvData(ref strInData, 3000))		// receive data packet
					{
						strErrMsg = "DoRecvFile.1: Timeout has occured Whilst Receiving Data";
						objLogger.LogToFile(ref strErrMsg);
						eResp = FtErrReponses.ERR_RCVTIMEOUT;
						outStream.Close();
						return false;
					}

					// SerialComm_RecvData cleared bBlock before its wait, so it is set true again
					// after every line received.
					objPort.bBlock = true;		// if this is not the last packet


					//  MUST RECEIVE A DATA PACKET !!!!!!!!!!!!!

					if (strInData.Length != 0)
					{
						// Non-base64 text makes FromBase64String throw FormatException, which goes
						// to the catch rather than the check below. An empty line is skipped
						// without adding bytes, but it still advances nPacketCounter.
						byte[] outStrm = Convert.FromBase64String(strInData);

						if (outStrm.Length == 0)	// base64 data error
						{
							// The remote's error text is recognised by its "ERROR!" prefix; a line
							// shorter than six characters throws here and lands in the catch.
							if (strInData.Substring(0,6) == "ERROR!")
							{
								strErrMsg = "DoRecvFile: Remote: " + strInData;
							}
							else
							{
								strErrMsg = "DoRecvFile: Data Error Non Base 64 Data:  " + strInData;
							}

							objLogger.LogToFile(ref strErrMsg);
							outStream.Close();
							eResp = FtErrReponses.ERR_GENERAL;
							objPort.bBlock = false;
							return false;
						}

						outStream.Write(outStrm, 0, outStrm.Length);
						nLen = nLen + outStrm.Length;

						// Each decoded line moves the shared deadline to now plus TIMEOUTDYNOCHECK
						// seconds.
						clsGlobalDefinitions.dtCheckTime = DateTime.Now;
						clsGlobalDefinitions.dtCheckTime = clsGlobalDefinitions.dtCheckTime.AddSeconds(clsGlobalDefinitions.TIMEOUTDYNOCHECK);

						if (bVerbose)
						{
							string strCount = string.Format("{0,12:N0}",nPacketCounter );
							string strBytes = string.Format("{0,12:N0}",nLen);
							string strDataSize = string.Format("{0,12:N0}",nSize);
							strLog = "DoRecvFile: Packet (" + strCount + ") : Received " + strBytes + " of " + strDataSize;
							objLogger.LogToFile(ref strLog);
						}
					}	// end if 
					nPacketCounter++;			// increment # packets so far received
				}		// while still data left to receive

				// Length is read before Close, because reading Length on a closed FileStream
				// throws ObjectDisposedException.
				nFileLen = outStream.Length; 
				outStream.Close(); 
				
				if (bVerbose)
				{
					strLog = " ";
					objLogger.LogToFile(ref strLog);
				}

				strLog = "DoRecvFile: Wait For CRC Packet. LAST Packet ";
				objLogger.LogToFile(ref strLog);

				strInData = "";
				// This variant leaves bBlock true during the wait and clears it afterwards.
				if (!TestSerialComm_RecvData(ref strInData, 2000))
				{
					strErrMsg = "DoRecvFile.23: Timeout has occured Whilst Receiving Data";
					objLogger.LogToFile(ref strErrMsg);
					eResp = FtErrReponses.ERR_RCVTIMEOUT;
					objPort.bRecvCRC = false;
					return false;
				}
				objPort.bRecvCRC = false;
				if (strInData[0] != ((int) '*'))
				{
					strErrMsg ="DoRecvFile: Data Error (expected *CheckSum): " + strInData;
					objLogger.LogToFile(ref strErrMsg);
					eResp = FtErrReponses.ERR_GENERAL;
					return false;
				}

				// nLen can exceed nSize when the last line decodes past the size. For example,
				// nSize 100 with two 57-byte lines gives nLen 114 and fails here.
				if (nLen != nSize)					// final size check
				{
					strErrMsg = "DoRecvFile: Invalid Size(" + nLen + ") : Expected (" + nSize + ")";
					objLogger.LogToFile(ref strErrMsg);
					eResp = FtErrReponses.ERR_INVALIDFILESIZE;
					return false;
				}

				long	sum;						// CHECK SUM IS DONE HERE 

				sum = 0;
				// Only the digits after '*' are parsed, with Convert.ToInt32. A value outside int
				// range throws OverflowException, reported as ERR_GENERAL; it is then compared
				// with the long sum from clsCheckSum.
				strTmp = strInData.Substring(1);		// '*' stripped off
				int	CRC;
				CRC = Convert.ToInt32(strTmp);
				clsCheckSum chksum = new clsCheckSum();
				chksum.PerformCheckSum(clsConfiguration.GetInterimTransferFile(), ref sum);
				
				if (bVerbose)
				{
					strLog = "DoRecvFile :Getfile (b64) checksum=" + sum;
					objLogger.LogToFile(ref strLog);
				}
				
				// A mismatch here is reported as ERR_GENERAL, whereas DoRecvFileMulti reports
				// ERR_INVALIDCHECKSUM.
				if (CRC != sum)
				{
					strErrMsg = "DoRecvFile :Invalid Checksum (" + CRC + "): Expected (" + sum + ")";
					objLogger.LogToFile(ref strErrMsg);
					eResp = FtErrReponses.ERR_GENERAL;
					return false;
				}

				// The file was created empty and written only in sequence, so its length should
				// match nLen; this check compares the file on disk with the expected size.
				if (nFileLen != nSize)
				{
					strErrMsg = "DoRecvFile :Invalid Final Size (" + nFileLen + "): Expected (" + nSize + ")";
					objLogger.LogToFile(ref strErrMsg);
					eResp = FtErrReponses.ERR_INVALIDFILESIZE;
					return false;
				}

				strLog = "File GETFILE.$FT obtained Successfully";
				objLogger.LogToFile(ref strLog);

				return true;
			}	// end try
			catch (Exception ex)
			{
				// The stream is closed on every exception, and the last received line is dumped to
				// the console in hex; bBlock is left as it was.
				if (outStream != null)
					outStream.Close();

				strErrMsg = "DoRecvFile : Exception thrown : " + ex.Message;
				objLogger.LogToFile(ref strErrMsg);
				eResp = FtErrReponses.ERR_GENERAL;
				objDump.DisplayHexDumpToConsole(strInData);
				return false;
			}
		}


		// Reads a file of unknown size from the RemoteBootLoader

		public	bool	DoRecvFileMulti(ref FtErrReponses	eResp, ref string strErrMsg, ref bool	bInterrupted, bool	bVerbose)
		{
			string			strInData = "";
			Stream			outStream = null;
			string			strLog = "";
			int				nSize;
			int				nLen;
			long			nFileLen;
			List <string>	strData = new List<string>();
			int				nNoPackets = 0;

			// Overwriting bVerbose means the verbose logging branches below never run, whatever
			// the caller passes.
			bVerbose = false;
			eResp = FtErrReponses.ERR_NONE;
			try
			{
				// The first batch may contain the size line followed by data lines. What remains
				// after the size line is removed is decoded by the inner loop before another wait.
				strData.Clear();

				// 1. - Get the File Size
				if (! SerialComm_RecvData(ref strData, 3000, ref nNoPackets))		// receive 1st packet - which will be #DataSize
				{
					strErrMsg = " DoRecvFileMulti.1 : Timeout has occured Whilst Receiving Data";
					objLogger.LogToFile(ref strErrMsg);
					eResp = FtErrReponses.ERR_RCVTIMEOUT;
					ClsDownLoadHolder.GlobalProgressMsg = strErrMsg;
					return false;
				}
						
				// A wake-up that found the queue empty returns true with an empty list, and that
				// case is caught here.
				if (strData.Count == 0)
				{
					strErrMsg ="Data Error (No Data Received #Size):";
					objLogger.LogToFile(ref strErrMsg);
					eResp = FtErrReponses.ERR_GENERAL;
					ClsDownLoadHolder.GlobalProgressMsg = strErrMsg;
					return false;
				}

				strInData = strData[0];
				strData.RemoveAt(0);

				if (strInData[0] != ((int) '#'))
				{
					strErrMsg ="Data Error (Expecting #Size):" + strInData.Substring(2);
					objLogger.LogToFile(ref strErrMsg);
					strData.Clear();
					eResp = FtErrReponses.ERR_GENERAL;
					ClsDownLoadHolder.GlobalProgressMsg = strErrMsg;
					return false;
				}

				string strTmp = strInData.Substring(2);
				nSize = Convert.ToInt32(strTmp); 

				if (nSize <= 0)
				{
					strErrMsg = "DoRecvFileMulti : Invalid File Size";
					eResp = FtErrReponses.ERR_INVALIDFILESIZE;
					objLogger.LogToFile(ref strErrMsg);
					return false;
				}
				
				if (bVerbose)
				{
					strLog = "DoRecvFileMulti :Getfile (b64) Size = " + nSize;
					objLogger.LogToFile(ref strLog);
				}

				// strLog is still empty at this point, because the verbose branch does not run, so
				// the shared progress message is cleared.
				ClsDownLoadHolder.FileSize = nSize;
				ClsDownLoadHolder.PacketCounter = 0;
				ClsDownLoadHolder.GlobalProgressMsg = strLog;
				ClsDownLoadHolder.GlobalErrMsg = "";

				// The deadline is refreshed once before any data arrives and then after every
				// decoded line.
				clsGlobalDefinitions.dtCheckTime = DateTime.Now;
				clsGlobalDefinitions.dtCheckTime = clsGlobalDefinitions.dtCheckTime.AddSeconds(clsGlobalDefinitions.TIMEOUTDYNOCHECK);

				outStream = File.Open(clsConfiguration.GetInterimTransferFile(), FileMode.Create);
				nLen = 0;
				int nPacketCounter = 1;

				// Each pass of the outer loop waits for at most one batch; the inner loop then
				// decodes lines from it until the size is reached.
				while (nLen < nSize)
				{
					if (bInterrupted)
					{
						outStream.Close();
						strErrMsg = "The Selection or Operation has been Interrupted by User.";
						objLogger.LogToFile(ref strErrMsg);
						ClsDownLoadHolder.GlobalErrMsg = strErrMsg;
						eResp = FtErrReponses.ERR_USERINTERRUPTED;
						objPort.bBlock = false;
						return false;
					}

					if (! IsSerialCommsOpen())
					{
						bInterrupted = true;
						outStream.Close();
						strErrMsg = "Receiving File Interrupted due to the Comm Port being Closed";
						objLogger.LogToFile(ref strErrMsg);
						eResp = FtErrReponses.ERR_GENERAL;
						ClsDownLoadHolder.GlobalErrMsg = strErrMsg;
						objPort.bBlock = false;
						strErrMsg = "DoRecvFileMulti: Block set to false";
						objLogger.LogToFile(ref strErrMsg);
						return false;
					}

					
					// The && short-circuits, so a new wait happens only when no lines are left
					// over from the previous batch.
					if (strData.Count == 0 && ! SerialComm_RecvData(ref strData, 3000, ref nNoPackets))		// receive data packets
					{
						strErrMsg = "DoRecvFileMulti.2: Timeout has occured Whilst Receiving Data";
						objLogger.LogToFile(ref strErrMsg);
						eResp = FtErrReponses.ERR_RCVTIMEOUT;
						ClsDownLoadHolder.GlobalErrMsg = strErrMsg;
						outStream.Close();
						objPort.bBlock = false;
						strErrMsg = "DoRecvFileMulti: Block set to false";
						objLogger.LogToFile(ref strErrMsg);
						return false;
					}

					// bBlock is set again after each batch, because each batch receive cleared it
					// before waiting.
					objPort.bBlock = true;		// if this is not the last packet

				// Decodes the queued lines until the file's size is reached; a checksum line that
				// came with the last data line stays queued.
				while (strData.Count > 0 && nLen < nSize)
				{
					strInData = strData[0];
					strData.RemoveAt(0);

					//  MUST RECEIVE A DATA PACKET !!!!!!!!!!!!!

					if (strInData.Length != 0)
					{
						// As in DoRecvFile, text that is not base64 throws FormatException into
						// the catch, and an empty line is skipped without counting.
						byte[] outStrm = Convert.FromBase64String(strInData);

						if (outStrm.Length == 0)	// base64 data error
						{
							if (strInData.Substring(0,6) == "ERROR!")
							{
								strErrMsg = "DoRecvFileMulti: Remote: " + strInData;
							}
							else
							{
								strErrMsg = "DoRecvFileMulti: Data Error Non Base 64 Data:  " + strInData;
							}

							objLogger.LogToFile(ref strErrMsg);
							outStream.Close();
							eResp = FtErrReponses.ERR_GENERAL;
							ClsDownLoadHolder.GlobalErrMsg = strErrMsg;
							objPort.bBlock = false;
							return false;
						}

						outStream.Write(outStrm, 0, outStrm.Length);
						nLen = nLen + outStrm.Length;

						clsGlobalDefinitions.dtCheckTime = DateTime.Now;
						clsGlobalDefinitions.dtCheckTime = clsGlobalDefinitions.dtCheckTime.AddSeconds(clsGlobalDefinitions.TIMEOUTDYNOCHECK);

						string strCount = string.Format("{0,12:N0}",nPacketCounter );
						string strBytes = string.Format("{0,12:N0}",nLen);
						string strDataSize = string.Format("{0,12:N0}",nSize);
						strLog = "Packet (" + strCount + ")   :   Received " + strBytes + " of " + strDataSize;
						
						if (bVerbose)
							objLogger.LogToFile(ref strLog);

						// The progress message is updated for every decoded line whether or not
						// verbose logging is on. nPacketCounter counts only non-empty lines,
						// unlike in DoRecvFile.
						ClsDownLoadHolder.GlobalProgressMsg = strLog;
						nPacketCounter++;			// increment # packets so far received
					}	// end if 
				}		// while still data left to receive

				} // end while size valid


				// Length is taken while the stream is still open; it is closed only after the
				// checksum line arrives.
				nFileLen = outStream.Length;

				// Here a size mismatch is only logged, and the checksum wait still goes ahead. For
				// example, nSize 100 with two 57-byte lines gives nLen 114, which is rejected as
				// ERR_INVALIDFILESIZE only after the checksum line is received.
				if (nLen != nSize)					// final size check
				{
					strLog = "Unexpected File Length. Expected :" + nSize + " , Bytes Rcv :" + nLen;
					objLogger.LogToFile(ref strLog);
				}

				// The checksum wait is 10000 ms, and it is skipped when the checksum line was left
				// over from the last data batch. Only this timeout path clears
				// clsGlobalVariable.bLogDump.
				if (strData.Count == 0 && ! SerialComm_RecvData(ref strData, 10000, ref nNoPackets))		// receive the *CheckSum packet
				{
					strErrMsg = "DoRecvFileMulti.3: Timeout has occured Whilst Receiving Data : Expected CRC";
					objLogger.LogToFile(ref strErrMsg);
					ClsDownLoadHolder.GlobalErrMsg = strErrMsg;
					eResp = FtErrReponses.ERR_RCVTIMEOUT;
					clsGlobalVariable.bLogDump = false;
					objPort.bBlock = false;
					return false;
				}
				// A checksum line taken from the queue skipped the wait, which clears the block.
				objPort.bBlock = false;

				outStream.Close(); 

				// Exactly one line must remain. A checksum line plus any extra line gives 2, and
				// an empty wake-up gives 0; both fail here.
				if (strData.Count != 1)
				{
					strErrMsg ="DoRecvFileMulti: Data Error (Unexpected Data Packets Received)";
					objLogger.LogToFile(ref strErrMsg);
					ClsDownLoadHolder.GlobalErrMsg = strErrMsg;
					eResp = FtErrReponses.ERR_GENERAL;
					return false;
				}

				strInData = strData[0];
				strData.RemoveAt(0);
				

				if (bVerbose)
				{
					strErrMsg = "DoRecvFileMulti: Block set to false";
					objLogger.LogToFile(ref strErrMsg);
					strLog = "Data Size Rx : " + strInData[0];
					objLogger.LogToFile(ref strLog);
				}

				if (strInData[0] != ((int) '*'))
				{
					strErrMsg ="DoRecvFileMulti: Data Error (expected *CheckSum): " + strInData;
					objLogger.LogToFile(ref strErrMsg);
					ClsDownLoadHolder.GlobalErrMsg = strErrMsg;
					eResp = FtErrReponses.ERR_GENERAL;
					return false;
				}

				if (nLen != nSize)					// final size check
				{
					strErrMsg = "DoRecvFileMulti: Invalid Size(" + nLen + ") : Expected (" + nSize + ")";
					objLogger.LogToFile(ref strErrMsg);
					ClsDownLoadHolder.GlobalErrMsg = strErrMsg;
					eResp = FtErrReponses.ERR_INVALIDFILESIZE;
					return false;
				}

				long	sum;								// CHECK SUM IS DONE HERE 

				sum = 0;
				strTmp = strInData.Substring(1);		    // '*' stripped off
				long	CRC;
				// CRC is a long but is parsed with Convert.ToInt32, so digits beyond int range
				// throw OverflowException and are reported as ERR_GENERAL by the catch.
				CRC = Convert.ToInt32(strTmp);
				clsCheckSum chksum = new clsCheckSum();
				chksum.PerformCheckSum(clsConfiguration.GetInterimTransferFile(), ref sum);
				
				if (bVerbose)
				{
					strLog = "DoRecvFileMulti :Getfile (b64) checksum=" + sum;
					objLogger.LogToFile(ref strLog);
					ClsDownLoadHolder.GlobalErrMsg = strErrMsg;
				}
				
				if (CRC != sum)
				{
					strErrMsg = "DoRecvFileMulti :Invalid Checksum (" + CRC + "): Expected (" + sum + ")";
					objLogger.LogToFile(ref strErrMsg);
					ClsDownLoadHolder.GlobalErrMsg = strErrMsg;
					// Unlike DoRecvFile, a checksum mismatch is reported with its own
					// ERR_INVALIDCHECKSUM code.
					eResp = FtErrReponses.ERR_INVALIDCHECKSUM;
					return false;
				}

				if (nFileLen != nSize)
				{
					strErrMsg = "DoRecvFileMulti :Invalid Final Size (" + nFileLen + "): Expected (" + nSize + ")";
					objLogger.LogToFile(ref strErrMsg);
					ClsDownLoadHolder.GlobalErrMsg = strErrMsg;
					eResp = FtErrReponses.ERR_INVALIDFILESIZE;
					return false;
				}

				strLog = "File Transferred Successfully";
				objLogger.LogToFile(ref strLog);
				ClsDownLoadHolder.PacketCounter = 0;
				ClsDownLoadHolder.GlobalProgressMsg = strLog;

				return true;
			}	// end try
			catch (Exception ex)
			{
				if (outStream != null)
					outStream.Close();

				strErrMsg = "DoRecvFileMulti : Exception thrown : " + ex.Message;
				objLogger.LogToFile(ref strErrMsg);
				objDump.DisplayHexDumpToConsole(strInData);
				eResp = FtErrReponses.ERR_GENERAL;
				return false;
			}
		}




	// Send the file to the RemoteBootLoader

		public	bool	DoSendFile(string strFile, ref FtErrReponses	eResp, ref string strErrMsg, ref bool	bInterrupted, bool	bVerbose)
		{
			Stream	inStream = null;

			try
			{
				// A missing or unreadable file throws here. The catch returns false without
				// setting eResp, so eResp keeps the value the caller passed.
				inStream = File.OpenRead(strFile);
				long length = inStream.Length;
				
				strErrMsg = "Putfile (b64)" + strFile + " size = " + length;
				if (bVerbose)
				{
					objLogger.LogToFile(ref strErrMsg);
				}


				
				ClsDownLoadHolder.FileSize = length;
				ClsDownLoadHolder.PacketCounter = 0;
				ClsDownLoadHolder.GlobalProgressMsg = strErrMsg;
				ClsDownLoadHolder.GlobalErrMsg = "";

				// 57 bytes encode to exactly 76 base64 characters with no '=' padding, so every
				// full chunk ends on a whole base64 group.
				int read = 57;		// make multiple of 3 so that no base 64 characters are left over
				// left is the number of full chunks. For example, a length of 200 gives 3 chunks
				// covering 171 bytes, and the remaining 29 bytes are sent after the loop. A
				// zero-length file sends only the size line and the checksum line.
				int left = (int) (length / read);
				int pos = 0;

				// Send the Length (as ASCII with a '#' prefix)

				WriteLine("#" + length);

				// Both buffers are reused for every chunk; c holds 114 characters, more than the
				// 76 that one full chunk needs.
				byte[]	r = new byte[read];
				char[]	c = new char[read * 2];		// should be > 57 x 4/3 i.e. 76

				int cnv; 
				for (int i = 0; i < left; i++)
				{
					inStream.Read(r, 0, read);		// read 57 bytes
					cnv = Convert.ToBase64CharArray(r, 0, r.Length, c, 0, Base64FormattingOptions.None);		// convert to base 64
					string s = new string(c, 0, cnv);
					WriteLine(s);						// send as ASCII line 			
					pos += read;				// 57

					clsGlobalDefinitions.dtCheckTime = DateTime.Now;
					clsGlobalDefinitions.dtCheckTime = clsGlobalDefinitions.dtCheckTime.AddSeconds(clsGlobalDefinitions.TIMEOUTDYNOCHECK);

					string strtmpPos = string.Format("{0,12:N0}",pos );
					string strtmpLength = string.Format("{0,12:N0}",length);
					strErrMsg = "Sent : " + strtmpPos + " of " + strtmpLength + " Bytes";

					if (bVerbose)
					{
						objLogger.LogToFile(ref strErrMsg);
					}

					ClsDownLoadHolder.PacketCounter = 0;
					ClsDownLoadHolder.GlobalProgressMsg = strErrMsg;
					
					// The port and user checks run after each line has been sent. A closed port
					// also sets the caller's bInterrupted, so the caller sees the transfer as
					// interrupted.
					if (!IsSerialCommsOpen())
					{
						strErrMsg = "Transmission of File <" + strFile +"> Interrupted due to Comms Closed";
						objLogger.LogToFile(ref strErrMsg);
						bInterrupted = true;
						inStream.Close();
						ClsDownLoadHolder.GlobalErrMsg = strErrMsg;
						eResp = FtErrReponses.ERR_GENERAL;
						return false;
					}
					
					// Monitor for any sign to abort file transfer
					if (bInterrupted)
					{
						strErrMsg = "Transmission of File <" + strFile +"> Interrupted by User";
						objLogger.LogToFile(ref strErrMsg);
						inStream.Close();
						eResp = FtErrReponses.ERR_USERINTERRUPTED;
						ClsDownLoadHolder.GlobalErrMsg = strErrMsg;
						return false;
					}
				}
				
				// This is the remainder after the full chunks. For example, 200 % 57 = 29 bytes,
				// which encode to 40 characters with padding. A length that is an exact multiple
				// of 57, such as 114, sends no extra line.
				read = (int) (length % read);

				if (read != 0)
				{
					inStream.Read(r, 0, read);
					int cn = Convert.ToBase64CharArray(r, 0, read, c, 0, Base64FormattingOptions.None);
					if (cn == 0)
					{
						strErrMsg = "DoSentFile : Error Zero Byte converted";
						objLogger.LogToFile(ref strErrMsg);
						ClsDownLoadHolder.GlobalProgressMsg = strErrMsg;
						eResp = FtErrReponses.ERR_GENERAL;
						return false;
					}

					string	s = new string(c, 0, cn);
					WriteLine(s);			// send as ASCII 
				
					pos += read;
					strErrMsg = "Sent : " + pos + " of " + length + " Bytes";
					if (bVerbose)
					{
						objLogger.LogToFile(ref strErrMsg);
					}

					ClsDownLoadHolder.PacketCounter++;
					ClsDownLoadHolder.GlobalProgressMsg = strErrMsg;

					if (! IsSerialCommsOpen())
					{
						bInterrupted = true;
						ClsDownLoadHolder.GlobalErrMsg = "Serial Port Not Open";
						inStream.Close();
						eResp = FtErrReponses.ERR_GENERAL;
						return false;
					}
				
				}
				
				inStream.Close();

				string	ProcessedData = "";
				string	strTmp = "";
				long	sum2 = 0;	

				clsCheckSum chksum = new clsCheckSum();
				// The checksum is computed over the file on disk at strFile, after it has been
				// read and sent, and is sent in decimal after '*'.
				chksum.PerformCheckSum(strFile, ref sum2);
				strTmp = Convert.ToString(sum2);

				objPort.bRcvPutCRCSent = true;			// reduce time of receiving the OK...
				WriteLine("*" + strTmp);
				strErrMsg = "Send the CRC Value [" + strTmp + "]";
				objLogger.LogToFile(ref strErrMsg);

				// The reply must be exactly "Ok" and arrive within 10000 ms. A line that starts
				// with "ERROR!" is reported as a remote error; any other text is reported as not
				// Ok.
				if (! SerialComm_RecvData(ref ProcessedData, 10000))
				{
					strErrMsg = "Timeout On receiving the OK";
					objLogger.LogToFile(ref strErrMsg);
					ClsDownLoadHolder.GlobalErrMsg = strErrMsg;
					eResp = FtErrReponses.ERR_SENDTIMEOUT;
					return false;
				}

				if (ProcessedData != "Ok")
				{
					if (ProcessedData.StartsWith("ERROR!"))
					{
						strErrMsg = "REMOTE " + ProcessedData;
					}
					else
					{
						strErrMsg = "Remote not Ok:" + ProcessedData;
					}

					objLogger.LogToFile(ref strErrMsg);
					ClsDownLoadHolder.GlobalErrMsg = strErrMsg;
					eResp = FtErrReponses.ERR_GENERAL;
					return false;
				}
			
				// On success the shared deadline is refreshed once more, so the caller gets a full
				// TIMEOUTDYNOCHECK period.
				clsGlobalDefinitions.dtCheckTime = DateTime.Now;
				clsGlobalDefinitions.dtCheckTime = clsGlobalDefinitions.dtCheckTime.AddSeconds(clsGlobalDefinitions.TIMEOUTDYNOCHECK);

				strErrMsg = "";
				strErrMsg = "PUT " + strFile + ",CheckSum = " + strTmp;
				objLogger.LogToFile(ref strErrMsg);
				ClsDownLoadHolder.PacketCounter = 0;
				ClsDownLoadHolder.GlobalProgressMsg = "Transfer Successfully Completed";


				return true;		// Success so return
			}	// end try
			catch (Exception ex)
			{
				if (inStream != null)
					inStream.Close();

				// Unlike the receive methods, this catch sets neither eResp nor
				// ClsDownLoadHolder.GlobalErrMsg; only the log and the caller's strErrMsg show the
				// failure.
				strErrMsg = "DoSendFile : Unknown Exception" + ex.Message;
				objLogger.LogToFile(ref strErrMsg);
				return false;
			}
		}

	}	// End of Class
}	// end of Namespace
