/*
 * Manages one serial port held in a DynoSerialPort. It configures the port from a sSerialConfig
 * and sends strings or bytes, and a background receive thread opens the port and turns incoming
 * bytes into lines ended by carriage return. StartSerialComms launches that thread. The thread
 * appends each completed line to strRcvDataLine and pulses objSerial_RcvSignal, and it updates
 * counters in clsGlobalDefinitions, setting its console-mode flag on an exit message, repeated
 * sync sequences or repeated buffer overruns. The receive loop and the flush methods share
 * mFlushObj, so a flush never runs in the middle of a read pass. SerialPortSetUp and OpenComPort
 * refuse to work until bSerialComExist is true, so GetAllAvailableComPorts or
 * SetSerialCOMPortAvailable must run first; StopSerialComms ends the thread, which then closes the
 * port.
 */
using System;
using System.Threading;
using System.IO.Ports;
using System.IO;
using System.Collections.Generic;

namespace DynoConfigurator
{
    public class clsSerialComPort
    {

        #region Constants

        // 
        // SERIAL ERROR STRINGS
        // 
        private const string ERR_FRAMING = "Framing Error.";
        private const string ERR_OVERRUN = "Character Buffer Overrun Error.";
        private const string ERR_PARITY = "Parity Error.";
        private const string ERR_BUFFER_FULL_OUT = "Output buffer full.";
        private const string ERR_BUFFER_FULL_IN = "Input buffer overflow.";
        private const string ERR_SERIAL_UNKNOWN = "Unknown Serial Error";

        /// <summary>
        /// Millisecond values given to the port's ReadTimeout and WriteTimeout in both
        /// SerialPortSetUp overloads.
        /// </summary>
        private const int TIME_MAX_RECV_TIMEOUT = 500;
        private const int TIME_MAX_TX_TIMEOUT = 500;

        /// <summary>
        /// Capacity of the line buffer strRcvData; a line that reaches this many characters without
        /// a carriage return is dropped as an overrun.
        /// </summary>
        private const int MAX_RCV_BUFFER_SIZE = 4096;

        #endregion

        #region Public & Private data members

        public string strModuleName;
        public static string[] strAllCOMPorts = null; // All serial com ports available in the system
        public string strMessage = "";
        public string strErrMsg = "";
        /// <summary>
        /// Monitor object the receive thread enters, then pulses and exits each time it adds a line
        /// to strRcvDataLine, so a consumer waiting on it wakes when a line arrives.
        /// </summary>
        public object objSerial_RcvSignal = new object();
        public Thread tRecvThread = null;
        /// <summary>
        /// The receive loop also holds this for each whole read pass, so flushes and reads take
        /// turns.
        /// </summary>
        private object mFlushObj = new object(); // Will be locked when flushing the buffers.

        /// <summary>
        /// Completed lines without their carriage return, appended by the receive thread and
        /// emptied by every flush method and by a line-buffer overrun.
        /// </summary>
        public List<string> strRcvDataLine = new List<string>();

        DynoSerialPort objSerialPort = new DynoSerialPort();    // Serial port object
        /// <summary>
        /// The line being assembled; in SerialRcvMain nCount is the index of the next free slot.
        /// </summary>
        private char[] strRcvData = new char[MAX_RCV_BUFFER_SIZE];    // Local Buffer Containing serial data [Receive]
        /// <summary>
        /// Checked by the receive loop before every byte and every pass; StopSerialComms clears it
        /// and then joins the thread.
        /// </summary>
        private bool bContinueThread = true;    // True - If Serial thread is running. False when the thread needs to go down
        /// <summary>
        /// The wait happens while the receive thread still holds mFlushObj, so flushes are blocked
        /// too and new bytes pile up in the driver's buffer until this is cleared.
        /// </summary>
        public bool bBlock = false; // If TRUE , waiting for response from Master.So fetch Responses only
        public bool bRcvPutCRCSent = false;
        private clsHexDump objDump = new clsHexDump();
        private int g_nBufferExceededContinous = 0;
        public bool bRecvCRC;

        #endregion


        /// <summary>
        ///  Event handler for errors occuring on the serial interface
        /// </summary>
        SerialErrorReceivedEventHandler EventHandlerErrRecv;


        // Private objects
        sSerialConfig LocalConfig = new sSerialConfig();

        private bool bSerialThreadStarted = false;
        private clsLogger objLogger;

        /// <summary>
        /// Three-byte sequence searched for in each received line; every match increments
        /// clsGlobalDefinitions.nInValidDataCount.
        /// </summary>
        private static readonly byte[] sync = new byte[]{(byte)(0x37),(byte)(0x55),(byte)(0xA0)};

        #region Constructors /Destructors

        public clsSerialComPort()
        {
            bContinueThread = true;
            strMessage = "";
            strErrMsg = "";
            strModuleName = "SerialComms";
            bSerialThreadStarted = false;
            EventHandlerErrRecv = new SerialErrorReceivedEventHandler(HandleErrorReceived);
        }

        /// <summary>
        /// Keeps the caller's logger; the error paths of nearly every method write through it.
        /// </summary>
        public clsSerialComPort(ref clsLogger objLog)
        {
            bContinueThread = true;
            strMessage = "";
            strErrMsg = "";
            strModuleName = "SerialComms";
            bSerialThreadStarted = false;
            objLogger = objLog;
            EventHandlerErrRecv = new SerialErrorReceivedEventHandler(HandleErrorReceived);
        }

        /// <summary>
        /// bContinueThread is set true by the constructor, so unless StopSerialComms or a
        /// receive-thread error already cleared it, finalization asks the thread to stop and waits
        /// for it.
        /// </summary>
        ~clsSerialComPort()
        {
            if (bContinueThread == true)
            {
                StopSerialComms();
            }
        }

        #endregion

        public static string ERR_PORTS_NOT_AVAILABLE = "COM Ports are Unavailable. Attach USB/Serial Converter";
        public static bool bSerialComExist = false; 
       
		/// <summary>
		/// The flag is static, so this enables or disables SerialPortSetUp and OpenComPort for
		/// every instance at once.
		/// </summary>
		public void SetSerialCOMPortAvailable(bool bValue)
		{
			bSerialComExist = bValue;
		}

        public void SetSerialRcvStarted(bool bValue)
        {
            bSerialThreadStarted = bValue;
        }

        /// <summary>
        ///  Writes the message of an unhandled exception to the console
        /// </summary>
        private void MyHandler(object sender, UnhandledExceptionEventArgs args)
        {
            // Registered on the app domain by SerialRcvMain; it only prints the message and does
            // not keep the process from ending.
            string strMsg = "";
            Exception ex = (Exception)args.ExceptionObject;
            strMsg = ex.Message;
            Console.WriteLine(strMsg);
        }

        #region Thread / Port Handling 

		public bool IsSerialThreadStarted()
		{
			return bSerialThreadStarted;
		}
        /// <summary>
        /// Runs SerialRcvMain on a background thread with this instance as its argument, so the
        /// thread won't keep the process alive. A true return only means the thread was launched,
        /// because the port is opened later inside the thread.
        /// </summary>
        public bool StartSerialComms()
        {
            try
            {
                bContinueThread = true;
                tRecvThread = new Thread(new ParameterizedThreadStart(SerialRcvMain));
                if (tRecvThread == null)
                {
                    strErrMsg = "StartSerialComms : Unable to start serial thread";
                    Console.WriteLine(strErrMsg);
                    objLogger.LogToFile(ref strErrMsg);
                    bSerialThreadStarted = false;
                    return false;
                }
                tRecvThread.IsBackground = true;
                tRecvThread.Start(this);
                bSerialThreadStarted = true;
                return true;
            }
            catch (Exception ex)
            {
                strErrMsg = "Exception Thrown : StartSerialComms : " + ex.Message;
                Console.WriteLine(strErrMsg);
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }


        }
        /// <summary>
        /// Join has no timeout, so this blocks until the receive loop next checks the flag, which
        /// happens between bytes and after each 5 ms pause; the thread then closes the port before
        /// exiting.
        /// </summary>
        public bool StopSerialComms()
        {
            bContinueThread = false;
            if (tRecvThread != null)
            {
                tRecvThread.Join();
            }
            return true;
        }

        /// <summary>
        ///  Get the List of Serial Com Ports avaialble with the host system
        /// </summary>
        /// <param name="strAllCOMPorts"> List of Serial Com Ports</param>
        /// <returns>True - If Ports available. False if No Ports are avaialble on the host system.</returns>
        public static bool GetAllAvailableComPorts( ref string[] strAllCOMPorts)
        {
            // Get a list of serial port names.
            strAllCOMPorts = SerialPort.GetPortNames();
            // An empty result clears the static bSerialComExist, which makes later setup and open
            // calls fail. Otherwise the names are sorted as strings, so for example COM10 sorts
            // before COM3.
            if (strAllCOMPorts.Length > 0)
            {
                Array.Sort(strAllCOMPorts);
                bSerialComExist = true;
                return true;
            }
            else
            {
                bSerialComExist = false;
                return false;
            }
        }


        /// <summary>
        /// Setup and Open the Serial Port
        /// </summary>
        /// <returns>True - on Successful Opening of Port. False, if port could not be opened</returns>
        public bool SerialPortSetUp()
        {
            // Applies LocalConfig, which holds the last config passed to the other overload or a
            // default sSerialConfig, and only sets properties without opening the port. Setting
            // PortName or ReadBufferSize on a port that is already open throws
            // InvalidOperationException, which the catch turns into false, so call this before
            // opening. The 65536 driver buffer is separate from the 4096-character line buffer.
            try
            {
                if (bSerialComExist == false)
                {
                    strErrMsg = ERR_PORTS_NOT_AVAILABLE;
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }

                //  Set Properties of Serial Port
                objSerialPort.PortName = LocalConfig.strPortName;
                objSerialPort.StopBits = LocalConfig.eStopBits;
                objSerialPort.BaudRate = LocalConfig.nSerialBaudRate;
                objSerialPort.Parity = LocalConfig.eParity;
                objSerialPort.DataBits = LocalConfig.nDataBits;
                objSerialPort.Handshake = LocalConfig.eHandshake;
				objSerialPort.ReadBufferSize = 65536;
                objSerialPort.ReadTimeout = TIME_MAX_RECV_TIMEOUT;
                objSerialPort.WriteTimeout = TIME_MAX_TX_TIMEOUT;
                return true;


            }
            catch (Exception ex)
            {
                strErrMsg = "Exception Thrown : SerialPortSetUp : " + ex.Message;
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }

        }


        /// <summary>
        /// Same as the parameterless overload, but the values come from objConfig, which is stored
        /// in LocalConfig only after every property was set, so a failure leaves the previous
        /// LocalConfig in place.
        /// </summary>
        public bool SerialPortSetUp(sSerialConfig objConfig)
        {
            try
            {
                if (bSerialComExist == false)
                {
                    strErrMsg = ERR_PORTS_NOT_AVAILABLE;
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }

                //  Set Properties of Serial Port
                objSerialPort.PortName = objConfig.strPortName;
                objSerialPort.StopBits = objConfig.eStopBits;
                objSerialPort.BaudRate = objConfig.nSerialBaudRate;
                objSerialPort.Parity = objConfig.eParity;
                objSerialPort.DataBits = objConfig.nDataBits;
                objSerialPort.Handshake = objConfig.eHandshake;
                objSerialPort.ReadTimeout = TIME_MAX_RECV_TIMEOUT;
                objSerialPort.WriteTimeout = TIME_MAX_TX_TIMEOUT;
                objSerialPort.ReadBufferSize = 65536;
                LocalConfig = objConfig;

                return true;


            }
            catch (Exception ex)
            {
                strErrMsg = "Exception Thrown : SerialPortSetUp : " + ex.Message;
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }

        }

        /// <summary>
        ///  Check if the Serial Port is Open or Not.
        /// </summary>
        /// <returns> True or False </returns>
        public bool IsComPortOpen()
        {
            // Replaces a null port object with a new, unconfigured one so the IsOpen test below
            // cannot throw.
            if (objSerialPort == null)
            {
                objSerialPort = new DynoSerialPort();
            }

            if (objSerialPort.IsOpen)
            {
                return true;
            }
            return false;

        }

        /// <summary>
        ///  Opens the Port 
        /// </summary>
        /// <returns> Return True if successfully opened , False -otherwise </returns>
        public bool OpenComPort()
        {
            try
            {
                // This failure is not logged here; SerialRcvMain prints and logs strErrMsg when
                // opening fails.
                if (bSerialComExist == false)
                {
                    strErrMsg = ERR_PORTS_NOT_AVAILABLE;
                    return false;
                }

                // An already open port counts as success, so calling this twice does not reopen
                // the port.
                if (objSerialPort.IsOpen)
                {
                    strErrMsg = " Serial Comm Port is already Open [" + objSerialPort.PortName + " ]";
                    objLogger.LogToFile(ref strErrMsg);
                    return true;
                }
                // Failures to open are split by exception type below, and the prefix of each
                // logged message shows which type occurred.
                objSerialPort.Open();
                Console.Write("Serial Comms : Opening Serial Port\n");

                strErrMsg = " Serial Comm Port Open [" + objSerialPort.PortName + " ]";
                objLogger.LogToFile(ref strErrMsg);


                return true;
            }
            catch (InvalidOperationException ex)
            {
                strErrMsg = strModuleName + " : OpenComPort : Inv Oper : " + ex.Message;
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
            catch (UnauthorizedAccessException ex)
            {
                strErrMsg = strModuleName + " : OpenComPort : UnAuth   : " + ex.Message;
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
            catch (IOException ex)
            {
                strErrMsg = strModuleName + " : OpenComPort : I/O      :" + ex.Message;
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
            catch (Exception ex)
            {
                strErrMsg = strModuleName + " : OpenComPort : General  :" + ex.Message;
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }


        }


        /// <summary>
        ///  Close the currently active port
        /// </summary>
        public void CloseComPort()
        {
            CloseComPort(objSerialPort);
        }

        /// <summary>
        /// Discards unread input before closing. Setting objLocalPort to null clears only this
        /// local variable, so the field objSerialPort keeps the closed port object, which
        /// OpenComPort can open again.
        /// </summary>
        public bool CloseComPort(DynoSerialPort objSer)
        {
            DynoSerialPort objLocalPort = objSer;
            try
            {
                if (objLocalPort != null)
                {
                    if (objLocalPort.IsOpen == true)
                    {

                        objLocalPort.DiscardInBuffer();
                        objLocalPort.Close();

                        strErrMsg = strModuleName + " : Serial Comms : Closing Port ...\n";
                        objLogger.LogToFile(ref strErrMsg);

                        objLocalPort = null;
                    }
                    // Returns true both when the port was closed just now and when it was already
                    // closed.
                    strErrMsg = strModuleName + " : Serial Comms : Port already Closed [do nothing]...\n";
                    return true;

                }
                else
                {
                    strErrMsg = "CloseComPort : Invalid Serial Object";
                    Console.WriteLine(strErrMsg);
                    return false;
                }
            }
            catch (InvalidOperationException ex)
            {
                strErrMsg = strModuleName + " : CloseComPort : Inv Oper : " + ex.Message;
                objLogger.LogToFile(ref strErrMsg);

                // If Close threw but the port still reports open, Close is tried once more; an
                // exception from this retry is not caught here.
                if (objLocalPort.IsOpen)     // If still not closed 
                {
                    objLocalPort.Close();  // Then Try Again
                    objLocalPort = null;
                }


                return false;
            }
            catch (UnauthorizedAccessException ex)
            {
                strErrMsg = strModuleName + " : CloseComPort : Un Access : " + ex.Message;
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
            catch (IOException ex)
            {
                strErrMsg = strModuleName + " : CloseComPort : I/O      : " + ex.Message;
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
            catch (Exception ex)
            {
                strErrMsg = strModuleName + " : CloseComPort : General Ex     : " + ex.Message;
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
        }

        /// <summary>
        /// Utility Function to return the name of the port
        /// </summary>
        /// <returns> A string containing the port name</returns>
        public string GetPortName()
        {
            return objSerialPort.PortName;
        }

        #endregion

        #region Receive

        /// <summary>
        /// Body of the receive thread, given the instance by StartSerialComms. It opens the port,
        /// then repeatedly drains the bytes waiting in the driver, pausing 5 ms between passes
        /// until bContinueThread is cleared. Any exception ends the thread, and all but a timeout
        /// also set clsGlobalVariable.TerminateProgram.
        /// </summary>
        public void SerialRcvMain(object data)
        {
            int nCount = 0;
            int nSize = 0;

            // Each run of the thread adds MyHandler to the app domain again, so restarting the
            // thread registers it more than once.
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(MyHandler);
            

            Console.Write("Start Serial Comms thread\n");

            // The port and OpenComPort come from pObj, but the buffer, flags, list and logger used
            // below are this instance's fields; StartSerialComms passes this, so both are the same
            // object.
            clsSerialComPort pObj = (clsSerialComPort)data;
            if (pObj == null)
            {
                strErrMsg = " Unable to Start Receiver Thread";
                Console.WriteLine(strErrMsg);
                objLogger.LogToFile(ref strErrMsg);
                return;
            }
            try
            {
                DynoSerialPort objSer = pObj.objSerialPort;

                // When opening fails the thread ends at once; strErrMsg still holds the reason set
                // by OpenComPort.
                if(pObj.OpenComPort()==false)
                {
                    Console.WriteLine(strErrMsg);
                    objLogger.LogToFile(ref strErrMsg);
                    return;
                }
                nCount = 0;
                int i = 0;
				for(i=0;i<(MAX_RCV_BUFFER_SIZE-1);i++)
				{
					strRcvData[i] = '\0';
				}
                Int64 BytesRead = 0;
                while (bContinueThread)
                {
                    // Each pass holds mFlushObj while it drains the bytes counted at its start, so
                    // a flush can run only in the 5 ms pause between passes.
                    lock (mFlushObj)
                    {

                        // Snapshot of the bytes waiting now; bytes that arrive during the pass are
                        // read on the next pass.
                        nSize = objSer.BytesToRead;   // Check how many bytes are in the Queue
                        BytesRead += nSize;
                        for (; nSize > 0; nSize--, BytesRead++)
                        {
                            int idata;
                            // Checked per byte so that StopSerialComms does not have to wait for a
                            // long backlog to drain.
                            if (bContinueThread == false)
                            {
                                break; // Bail out
                            }
                            // ReadByte waits at most ReadTimeout (500 ms); a TimeoutException
                            // leaves the loop through the catch below and ends the thread.
                            idata = objSer.ReadByte();
                            // Each byte becomes the char with the same code, 0 to 255, without any
                            // text decoding.
                            char cData = (char)idata;
                            switch (cData)
                            {
                                // Line feeds and form feeds are never stored, so the bytes
                                // "AB\r\n" give the line "AB" and the trailing LF is skipped.
                                case '\n':
                                    continue;
                                case '\f':
                                    continue;
                                // A carriage return ends the line: the text is the first nCount
                                // chars, so 'O','K','\r' gives nCount 2 and the line "OK".
                                case '\r':
                                    {
                                        string strRda = new string(strRcvData, 0, nCount);

                                        // The exit message is never added to strRcvDataLine.
                                        // Instead it sets the console-mode flag, clears the
                                        // partial line and resets both error counters.
                                        if (strRda.StartsWith(clsGlobalDefinitions.MESSAGE_RX_DYNOEXITRCV))
                                        {
                                            string strExitMsg = "*** Got Dyno Exit Message ***";
                                            objLogger.LogToFile(ref strExitMsg);
                                            clsGlobalDefinitions.bPutDynoInConsoleMode = true;

                                            for (i = 0; i < MAX_RCV_BUFFER_SIZE - 1; i++)
                                            {
                                                strRcvData[i] = '\0';
                                            }
                                            nCount = 0;
                                            // Reset the Counters on obtaininig the buffer
                                            clsGlobalDefinitions.nInValidDataCount = 0;
                                            clsGlobalDefinitions.nBufferExceeded = 0;
                                            continue;
                                        }

                                        while (bBlock == true)
                                        {
                                            Thread.Sleep(1);
                                        }


                                        // The line is added only while the lock is held, so the
                                        // Pulse and Exit that follow run under that lock.
                                        Monitor.Enter(objSerial_RcvSignal);

                                        strRcvDataLine.Add(strRda);

                                        // Pulse wakes one thread blocked in Monitor.Wait on this
                                        // object; if none is waiting the pulse is lost, but the
                                        // line stays in the list.
                                        Monitor.Pulse(objSerial_RcvSignal);
                                        Monitor.Exit(objSerial_RcvSignal);
										// Clears the buffer and restarts at index 0 for the next
										// line.
										for(i=0;i<(MAX_RCV_BUFFER_SIZE-1);i++)
										{
											strRcvData[i] = '\0';
										}
                                        nCount = 0;

                                        // Sleep(0) gives the rest of the time slice to other ready
                                        // threads.
                                        Thread.Sleep(0);
                                        continue;
                                    }
                                   

                                default:
                                    break;
                            }




                            strRcvData[nCount] = (char)idata;

                            // Count the sync patterns found in the received data; too many of them put the dyno into console mode.
                            if ((nCount > 1) && (strRcvData[nCount] == (char)(sync[2])) && (strRcvData[nCount-1] == (char)(sync[1])) && (strRcvData[nCount-2] == (char)(sync[0])))
                            {
                                // The nCount > 1 test keeps nCount-2 in range. For example, if
                                // sync[0], sync[1] and sync[2] land at positions 5, 6 and 7, the
                                // match is found when nCount is 7. The counter lives in
                                // clsGlobalDefinitions and survives across lines, so only an exit
                                // message or the 101st match, where the count passes 100, resets
                                // it.
                                clsGlobalDefinitions.nInValidDataCount++;
                                if (clsGlobalDefinitions.nInValidDataCount > 100)
                                {
                                    clsGlobalDefinitions.bPutDynoInConsoleMode = true;
                                    clsGlobalDefinitions.nInValidDataCount = 0;
                                    clsGlobalDefinitions.nBufferExceeded = 0;
                                }
                            }
                            // nCount now points at the next free slot.
                            nCount++;
                            // Overrun: 4096 characters arrived without a carriage return, so the
                            // partial line is dropped and every queued line in strRcvDataLine is
                            // discarded as well.
                            if (nCount >= MAX_RCV_BUFFER_SIZE)
                            {
                                string strTemp = "Data Buffer Exceeded\n";
                                objLogger.LogToFile(ref strTemp);
                                for (int l = 0; l < MAX_RCV_BUFFER_SIZE; l++)
                                {
                                    strRcvData[l] = '\0';
                                }
                                nCount = 0;
                                strRcvDataLine.Clear();

                                // Count the buffer overruns; too many of them put the dyno into console mode.
                                clsGlobalDefinitions.nBufferExceeded ++;
                                // The overrun count is also global and is not reset by normal
                                // lines, so the fifth overrun since the last reset sets console
                                // mode and zeroes both counters.
                                if (clsGlobalDefinitions.nBufferExceeded > 4)
                                {
                                    clsGlobalDefinitions.bPutDynoInConsoleMode = true;
                                    clsGlobalDefinitions.nInValidDataCount = 0;
                                    clsGlobalDefinitions.nBufferExceeded = 0;
                                }
                            }

                            // Yields between bytes.
                            Thread.Sleep(0);
                        }
                    }
                    // This pause runs outside the lock and is the window in which flush methods
                    // can take mFlushObj.
                    Thread.Sleep(5);
                }
                // Normal stop path. Clearing the static bSerialComExist makes SerialPortSetUp and
                // OpenComPort refuse until it is set again.
                bSerialComExist = false;
                bSerialThreadStarted = false;
                pObj.CloseComPort(objSerialPort);
                Console.Write("Serial Comms : Ending Serial Recv Data Thread\n");
            }
            catch (TimeoutException ex)
            {
                // A timeout ends the thread without closing the port, showing a dialog or setting
                // TerminateProgram.
                String strMyMsg = "Serial Main Rcv : Exception has Occured" + ex.Message;
                Console.WriteLine(strMyMsg);
                objLogger.LogToFile(ref strMyMsg);
                nCount = 0;
                bSerialComExist = false;
                bContinueThread = false;
                bSerialThreadStarted = false;
            }
            catch (ThreadAbortException ex)
            {
                String strMyMsg = "Serial Main Rcv :Exception has Occured " + ex.Message;
                Console.WriteLine(strMyMsg);
                objLogger.LogToFile(ref strMyMsg);
                nCount = 0;

                // ShowDialog is modal on this thread, so TerminateProgram is set only after the
                // dialog is closed; the runtime raises ThreadAbortException again when this block
                // ends.
                new FrmReboot() { strErrorMsg = "The Serial Receive thread has been aborted. Please Restart the Application." }.ShowDialog();
                clsGlobalVariable.TerminateProgram = true;

                bSerialComExist = false;
                bContinueThread = false;
                bSerialThreadStarted = false;
            }
            catch(IOException ex)
            {
                String strMyMsg = "Exception has Occured " + ex.Message;
                Console.WriteLine(strMyMsg);
                objLogger.LogToFile(ref strMyMsg);
                nCount = 0;
                bSerialComExist = false;
                bContinueThread = false;
                bSerialThreadStarted = false;

                // Show is not modal, so DoEvents lets the form paint before the 5 s pause, after
                // which program termination is requested.
                new FrmReboot() { strErrorMsg = strMyMsg }.Show();
                System.Windows.Forms.Application.DoEvents();

                Thread.Sleep(5000);
                clsGlobalVariable.TerminateProgram = true;

            }
            catch (Exception ex)
            {
                String strMyMsg = "Serial Main Rcv :Exception has Occured " + ex.Message;
                Console.WriteLine(strMyMsg);
                objLogger.LogToFile(ref strMyMsg);
                nCount = 0;
                bSerialComExist = false;
                bContinueThread = false;
                bSerialThreadStarted = false;


                // The dialog appears only if termination was not already requested, so a failure
                // during shutdown shows nothing.
                if (clsGlobalVariable.TerminateProgram == false)
                {
                    new FrmReboot() { strErrorMsg = "The USB Com Port has been disconnected. Please Restart the Application." }.Show();
                    System.Windows.Forms.Application.DoEvents();

                    Thread.Sleep(5000);
                }
                clsGlobalVariable.TerminateProgram = true;

            }

        }

        #endregion

        #region  Message Sending

        /// <summary>
        ///  Function used for sending out a message. It can be used for sending both
        ///  a 'query' from Master and a 'response' from the slaves
        /// </summary>
        /// <param name="strMsg"> Contains the message to be sent</param>
        /// <returns> Returns True on success and false otherwise </returns>
        public bool Write(string strMsg)
        {
            // Sends the text as it is, with no line terminator.
            return WriteToComPort(strMsg);
        }

        /// <summary>
        ///  Function used for sending out a message.
        /// </summary>
        /// <param name="strInMsg"> Message to be sent alond with a EOL</param>
        /// <returns>True on Success</returns>
        public bool WriteLine(string strInMsg)
        {
            // Appends a single carriage return with no line feed, the same byte the receive side
            // treats as end of line; "ID?" is sent as "ID?\r".
            string strEOL = string.Format("\r");
            string strMsgCopy = strInMsg + strEOL;
            // Now Write the data to the port
            return WriteToComPort(strMsgCopy);

        }
        ///
        /// <summary>
        ///  Core function that writes our data to the port
        /// </summary>
        /// <param name="strMsg"> Contains the data to be sent</param>
        /// <returns>True on Success , False otherwise</returns>
        private bool WriteToComPort(string strMsg)
        {
            try
            {
                // A missing or closed port gives a logged false rather than an exception, so
                // callers only check the return value.
                DynoSerialPort objSer = this.objSerialPort;
                if (objSer == null)
                {
                    strErrMsg = strModuleName + ": WritetoComPort : Serial Port Object is null\n";
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }
                if (objSer.IsOpen == false)
                {
                    strErrMsg = strModuleName + ": WritetoComPort : Comms Port is not Open:\n";
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }
                // The text is turned into bytes by the port's Encoding, and the write waits up to
                // WriteTimeout (500 ms) before a TimeoutException gives false.
                objSer.Write(strMsg);

                return true;
            }
            catch (TimeoutException ex)
            {
                strErrMsg = strModuleName + ": WritetoComPort : " + ex.Message;
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
            catch (InvalidOperationException ex)
            {
                strErrMsg = strModuleName + ": WritetoComPort : " + ex.Message;
                objLogger.LogToFile(ref strErrMsg);

                

                return false;
            }
            catch (UnauthorizedAccessException ex)
            {
                strErrMsg = strModuleName + ": WritetoComPort : " + ex.Message;
                objLogger.LogToFile(ref strErrMsg);

                // One reason for this exception (just encountered) is when we lose connection of the device ,
                // after a sucessful port connection, so check if the port is closed if so, close the port
                this.CloseComPort(objSerialPort);
                return false;
            }
            catch (Exception ex)
            {
                strErrMsg = strModuleName + " : WritetoComPort : General Ex     : " + ex.Message;
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }



        }

        /// <summary>
        ///  Function used for sending a carriage return only
        /// </summary>
        /// <returns>True on Success</returns>
        public bool WriteEndOfLineOnly()
        {
            // The single byte 0x0D is a carriage return, which marks the end of a line.
            byte[] byteEOL = new byte[] { 0x0D };

            return WriteToComPort(byteEOL);
        }

        /// <summary>
        ///  Function used for sending out a message.
        /// </summary>
        /// <param name="ByteInData"> Data Containg the byte data to be sent </param>
        /// <returns>True / False</returns>
        public bool WriteLine(byte[] ByteInData)
        {
            try
            {
                // Copies the input into an array one byte longer and puts the carriage return
                // last: {0x41,0x42} becomes {0x41,0x42,0x0D}. A null array throws on Length, which
                // the catch turns into false.
                byte[] byteEOL = new byte[ByteInData.Length + 1];

                for (int i = 0; i < ByteInData.Length; i++)
                {
                    byteEOL[i] = ByteInData[i];
                }
                byteEOL[ByteInData.Length] = 0x0D;

                bool bValue = WriteToComPort(byteEOL);

                return bValue;

            }
            catch (Exception ex)
            {
                strErrMsg = strModuleName + ": WriteLine: " + ex.Message;
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
        }

        public bool Write(byte[] ByteInData)
        {
            // Sends the bytes as they are, with no terminator.
            return WriteToComPort(ByteInData);
        }

        /// <summary>
        ///  Core function that writes our data to the port WITHOUT any addition EOL
        /// </summary>
        /// <param name="bByteData"> Contains the data to be sent</param>
        /// <returns>True on Success , False otherwise</returns>
        private bool WriteToComPort(byte[] bByteData)
        {
            try
            {
                DynoSerialPort objSer = this.objSerialPort;
                if (objSer == null)
                {
                    strErrMsg = strModuleName + ": WritetoComPort : Serial Port Object is null\n";
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }
                if (objSer.IsOpen == false)
                {
                    strErrMsg = strModuleName + ": WritetoComPort : Comms Port is not Open:\n";
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }

                // Writes the whole array; a null array throws on Length inside the try and gives
                // false.
                objSer.Write(bByteData, 0, bByteData.Length);

                return true;

            }
            catch (TimeoutException ex)
            {
                strErrMsg = strModuleName + ": WritetoComPort : " + ex.Message;
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
            catch (InvalidOperationException ex)
            {
                strErrMsg = strModuleName + ": WritetoComPort : " + ex.Message;
                objLogger.LogToFile(ref strErrMsg);



                return false;
            }
            catch (UnauthorizedAccessException ex)
            {
                strErrMsg = strModuleName + ": WritetoComPort : " + ex.Message;
                objLogger.LogToFile(ref strErrMsg);

                // One reason for this exception (just encountered) is when we lose connection of the device ,
                // after a sucessful port connection, so check if the port is closed if so, close the port
                this.CloseComPort(objSerialPort);
                return false;
            }
            catch (Exception ex)
            {
                strErrMsg = strModuleName + " : WritetoComPort : General Ex     : " + ex.Message;
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }



        }
        #endregion


		#region Flush functions of Port

        /// <summary>
        ///  Function to handle errors reported by the port.
        /// </summary>
        /// <param name="sender"> Object of the class that triggered the event.</param>
        /// <param name="e"> Event Structure which describes about the Event</param>
        private void HandleErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            // Maps the SerialError kind to one of the fixed messages, with the unknown message for
            // any other kind, then stores it in strErrMsg and logs it; the RXOver start value is
            // always overwritten.
            SerialError nErr = SerialError.RXOver;
            nErr = e.EventType;
            switch (nErr)
            {
                case SerialError.Frame:
                    strErrMsg = clsSerialComPort.ERR_FRAMING;
                    break;
                case SerialError.Overrun:
                    strErrMsg = clsSerialComPort.ERR_OVERRUN;
                    break;
                case SerialError.RXOver:
                    strErrMsg = clsSerialComPort.ERR_BUFFER_FULL_IN;
                    break;

                case SerialError.RXParity:
                    strErrMsg = clsSerialComPort.ERR_PARITY;
                    break;
                case SerialError.TXFull:
                    strErrMsg = clsSerialComPort.ERR_BUFFER_FULL_OUT;
                    break;
                default:
                    strErrMsg = clsSerialComPort.ERR_SERIAL_UNKNOWN;
                    break;
            }

            objLogger.LogToFile(ref strErrMsg);
        }

        /// <summary>
        ///  Checks whether there is data waiting on the port.
        /// </summary>
        /// <returns> True if there is data to read </returns>
		public bool IsthereAnySerialData()
		{
			// Reads the driver's count directly, without mFlushObj, so it sees only bytes the
			// receive thread has not yet taken. On a closed port BytesToRead throws
			// InvalidOperationException, which is not caught here.
			if (objSerialPort.BytesToRead > 0)
			{
				return true;
			}
			return false;
		}

        /// <summary>
        ///  Function responsible for Flushing old data on the wires.
        /// </summary>
        /// <returns> Returns True </returns>
        public bool SerialFlushData()
        {
            try
            {
                // Taking mFlushObj waits for any read pass to finish. It drops the driver's
                // pending input and the queued lines, but not the partial line still in
                // strRcvData.
                lock (mFlushObj)
				{
					objSerialPort.DiscardInBuffer();
					strRcvDataLine.Clear();
				}

				return true;
			}
			catch (Exception ex)
			{
				string strTempMsg;
				strTempMsg = "SerialFlushData : General Ex  : " + ex.Message;
				objLogger.LogToFile(ref strTempMsg);

				return false;
			}
		}

		/// <summary>
		///  Part 1 flush - reads the serial data
		/// </summary>
		/// <param name="nIdleTime"></param>
		/// <param name="nMaxMilliTimeSecs"></param>
		/// <returns></returns>
		public bool SerialFlushData_UntilEmpty(int nIdleTime, int nMaxMilliTimeSecs)
		{
			// nStartTime actually holds the overall deadline (now plus nMaxMilliTimeSecs), and
			// nEndIdle holds the idle deadline, which moves forward each time data is found. For
			// example, with idle 100 and max 1000, data arriving every 50 ms keeps pushing
			// nEndIdle, so the loop stops at 1000 ms and returns false; 100 ms of quiet returns
			// true. The loop spins without sleeping and holds mFlushObj throughout, so the receive
			// thread is stalled meanwhile.
			DateTime nStartTime = DateTime.Now;
            nStartTime = nStartTime.AddMilliseconds(nMaxMilliTimeSecs);

			DateTime nEndIdle = DateTime.Now;
			nEndIdle = nEndIdle.AddMilliseconds(nIdleTime);
			DateTime nTimeNow;
			try
			{
				lock (mFlushObj)
				{
					nTimeNow = DateTime.Now;

					do
					{
						// A closed port ends the flush at once with true.
						if (objSerialPort.IsOpen == false)
						{
							return true;  // If port is closed quit
						}

						if (objSerialPort.BytesToRead > 0)
						{
							objSerialPort.DiscardInBuffer();
							strRcvDataLine.Clear();

							nEndIdle = DateTime.Now;
							nEndIdle = nEndIdle.AddMilliseconds(nIdleTime);
						}

						nTimeNow = DateTime.Now;
					} while ((nTimeNow < nStartTime) && (nTimeNow < nEndIdle));

					// Final discard catches bytes that arrived after the last check in the loop.
					objSerialPort.DiscardInBuffer();
					strRcvDataLine.Clear();

					// True comes back only when no data arrived for the idle time before the
					// overall deadline.
					if (nTimeNow >= nEndIdle)
					{
						return true;
					}
				}

				// Reached when the overall deadline passed before the line went quiet for
				// nIdleTime.
				return false;
			}
			catch (Exception ex)
			{
				string strTempMsg;
				strTempMsg = "SerialFlushData_UntilEmpty : General Ex  : " + ex.Message;
				objLogger.LogToFile(ref strTempMsg);

				return false;
			}
		}

		/// <summary>
		///  Function responsible for Flushing old data on the wires.
		/// </summary>
		/// <returns> Returns True </returns>
		public bool SerialFlushData(int nMilliTimeSec)
		{
			// Discards input and queued lines roughly every millisecond until nMilliTimeSec has
			// passed, holding mFlushObj the whole time so the receive thread reads nothing
			// meanwhile. A value of zero or less still does one discard. It returns true unless
			// the port throws.
			DateTime nNow;
			try
			{
				nNow = DateTime.Now;
                nNow = nNow.AddMilliseconds(nMilliTimeSec);
				lock (mFlushObj)
				{
					while (true)
					{
						objSerialPort.DiscardInBuffer();
						strRcvDataLine.Clear();

						if (DateTime.Now > nNow)
						{
							break;
						}
						Thread.Sleep(1);
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				string strTempMsg;
				strTempMsg = "SerialFlushData : General Ex  : " + ex.Message;
				objLogger.LogToFile(ref strTempMsg);

				return false;
			}
		}
        #endregion
    }
}
