// Serial terminal emulator functions for the dyno interface.
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;

namespace DynoConfigurator
{
    /// <summary>
    /// Serves as the command layer for a text console on the remote dyno interface, on top of the
    /// serial link inherited from clsSerialComControl. A worker thread started by
    /// startUIServiceThread waits on objUIInputSignal, takes the command in dataUserInput and runs
    /// it through doParserPhaseTwo while holding mProcessRunning. That method dispatches on
    /// eFunctNo to the transfer, listing, run and raw-data helpers, and each of them reports
    /// through the input's ClassFunctionHandler. bConsoleMode records the outcome of the last
    /// exit-and-sync handshake and gates most commands, and bInterrupt is the flag that long loops
    /// test so they can stop early.
    /// </summary>
    public class clsWinSerialManager : clsSerialComControl
    {
        //Class Initializers
        public bool bConsoleMode;
        /// <summary>
        /// Shared stop flag. Command cases clear it before they start, and the transfer helpers
        /// receive this same field by ref. The revert loops and the raw-data loops test it after
        /// each failed attempt or read. ProcessUserInput sets it directly when an interrupt arrives
        /// and the last command run was marked bInterruptable.
        /// </summary>
        public bool bInterrupt;
        /// <summary>
        /// Command slot that ProcessUserInput reads after each pulse of objUIInputSignal. A value
        /// whose eFunctNo is FUNCTION_UNKNOWN is skipped. An interrupt value for an interruptable
        /// command is handled in the worker itself, without entering doParserPhaseTwo.
        /// </summary>
        public sUserInput dataUserInput;
        public sUserProcessInfo dataProcessReponse;
        /// <summary>
        /// Worker thread running ProcessUserInput. It is null until startUIServiceThread runs, and
        /// stopUIServiceThread sets it back to null. stopUIServiceThread pulses and joins only when
        /// this field is non-null.
        /// </summary>
        public System.Threading.Thread tUIThread;
        /// <summary>
        /// Logger used for every message in this class. The parameterless constructor leaves it
        /// null, and the objLog constructor shares the same instance with the base class.
        /// </summary>
        private clsLogger objLogger;

        /// <summary>
        /// Monitor object the worker waits on. Anyone who posts a command into dataUserInput wakes
        /// the worker by locking this object and calling Monitor.Pulse on it, and
        /// stopUIServiceThread does the same when stopping.
        /// </summary>
        public Object objUIInputSignal = new Object();
        /// <summary>
        /// Lock the worker holds for the whole of doParserPhaseTwo, so commands dispatched through
        /// the worker run one after another on the serial line.
        /// </summary>
        private Object mProcessRunning = new Object();
        /// <summary>
        /// Loop condition of ProcessUserInput. startUIServiceThread sets it to true before the
        /// thread starts, and stopUIServiceThread clears it before pulsing the worker.
        /// </summary>
        private bool bContinueUIThread = true;

        public Object objRawSignal = new Object();
        public Object objConfigCRCSignal = new Object();
        /// <summary>
        /// Serial number of the remote board, kept as text. GetAllSerialNumbers_NoReturn stores the
        /// second word of a well-formed reply here. DetermineIfTheCustomerGetsFromRemote treats an
        /// empty value as meaning no serial number was obtained.
        /// </summary>
        public String strPC104SerialNumber = "";
        /// <summary>
        /// Remote CRC values parsed by DetermineIfTheCustomerGetsFromRemote, stored from index 0 in
        /// reply order and compared index by index with the local CRC list. Values from an earlier
        /// call stay in any slots that the latest reply does not fill.
        /// </summary>
        public int[] nRemoteCRCFileNumbers = new int[8];

        /// <summary>
        /// Builds an instance with no logger. The base class is built through its parameterless
        /// constructor implicitly.
        /// </summary>
        public clsWinSerialManager()
        {
            objLogger = null;
        }

        /// <summary>
        /// Hands the logger to the base constructor by ref and keeps the same reference here, so
        /// both layers write to one log.
        /// </summary>
        public clsWinSerialManager(ref clsLogger objLog)
            : base(ref objLog)
        {
            objLogger = objLog;
        }

        /// <summary>
        /// Finalizer. It stops the worker the same way stopUIServiceThread does, including the wait
        /// of up to 5000 ms for the thread to exit. It runs on the runtime's finalizer thread when
        /// the object is collected.
        /// </summary>
        ~clsWinSerialManager()
        {
            stopUIServiceThread();
        }

        /// <summary>
        /// Function to Stop the User Input Handing Thread
        /// </summary>
        /// <returns></returns>
        public bool stopUIServiceThread()
        {
            // Cleared before the pulse so the woken worker reads false right after Wait returns
            // and leaves its loop instead of running a command.
            bContinueUIThread = false;
            if (tUIThread != null)
            {
                // Monitor.Pulse may only be called while the lock is held. The worker resumes from
                // Wait once this block releases the lock.
                lock (objUIInputSignal)
                {
                    Monitor.Pulse(objUIInputSignal);
                }
                // Join waits at most 5000 ms. If the worker is inside a long command it keeps
                // running in the background after the reference below is cleared.
                tUIThread.Join(5000);
                tUIThread = null;
            }
            return false;
        }

        /// <summary>
        /// Function to Start the User Input Handing Thread
        /// </summary>
        /// <returns></returns>
        public bool startUIServiceThread()
        {
            try
            {
                // Must be true before Start, because an earlier stopUIServiceThread left it false
                // and the worker's loop would otherwise end at once.
                bContinueUIThread = true;
                //register callback function
                tUIThread = new Thread(new ParameterizedThreadStart(ProcessUserInput));
                if (tUIThread == null)
                {
                    strErrMsg = "startUIServiceThread : Unable to start serial thread";
                    Console.WriteLine(strErrMsg);
                    objLogger.LogToFile(ref strErrMsg);
                    return (false);
                }

                // A background thread does not keep the process alive, so closing the application
                // does not wait for the worker's pending Wait.
                tUIThread.IsBackground = true;
                // Passes this instance as the thread parameter. ProcessUserInput logs and returns
                // at once if that parameter is null.
                tUIThread.Start(this);	// start thread
                return true;
            }
            catch (Exception e)
            {
                strErrMsg = "Exception Thrown : startUIServiceThread : " + e.Message;
                Console.WriteLine(strErrMsg);
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
        }

        /// <summary>
        /// Function to Stop the Serial Comms Port
        /// </summary>
        /// <returns></returns>
        public bool StopConsoleSerialComms()
        {
            // Thin wrapper that returns the base StopSerialComms status unchanged. The worker
            // thread is not stopped by this call.
            bool bStatus = StopSerialComms();
            return (bStatus);
        }

        /// <summary>
        /// Function to Send a Message to Dyno Application to Exit Console Mode
        /// </summary>
        /// <returns></returns>
        public bool SendToCom_ExitDynoMessage()
        {
            // With the port closed, nothing is built or written and false is returned at the
            // bottom. bConsoleMode is left as it was in that case.
            if (IsSerialCommsOpen())
            {
                // Builds the exit frame: 100 zero bytes followed by the exit message, each char
                // narrowed to one byte, so only single-byte characters in the message survive
                // intact.
                int i, j;
                int nTXLength = clsGlobalDefinitions.MESSAGE_TX_DYNO_APP_EXIT.Length;
                //100 leading zero bytes are sent ahead of the exit message to work around a bug on the remote side
                byte[] sTXData = new byte[100 + nTXLength];

                for (i = 0; i < 100; i++) sTXData[i] = 0;
                j = 0;
                // i walks the frame from index 100 while j walks the message from 0. For example,
                // a 4-character message makes a 104-byte frame, with the message at indexes 100 to
                // 103.
                for (i = 100; i < sTXData.Length; i++)
                {
                    sTXData[i] = (byte)clsGlobalDefinitions.MESSAGE_TX_DYNO_APP_EXIT[j];
                    j = j + 1;
                }
                int nTotalTxLen = sTXData.Length;

                // On failure the frame is hex-dumped to the log file so the exact bytes sent can
                // be checked.
                bool bStatus = Write(sTXData);
                if (!bStatus)
                {
                    // A write failure is logged with this generic text plus a hex dump of the
                    // whole frame, and console mode is not changed.
                    strErrMsg = "Error in writing to File";
                    objLogger.LogToFile(ref strErrMsg);
                    objLogger.DisplayHexDumpToFile(sTXData);
                    return (false);
                }
                else
                {
                    // Success is logged through LogToFileNew, and the frame goes to the console
                    // dump through objDump rather than to the log file.
                    objLogger.LogToFileNew("*** Sending Dyno Exit Message ***");
                    objDump.DisplayHexDumpToConsole(sTXData);
                    // Console mode is cleared as soon as the write succeeds, before any sync
                    // confirms the remote has actually left it; callers must re-sync before
                    // sending console commands.
                    bConsoleMode = false;
                    return (true);
                }
            }
            return (false);
        }

        /// <summary>
        /// Function to cause a re-sync to occur from Dyno Application end
        /// </summary>
        /// <returns></returns>
        public bool SendSyncString(int nTimeMilliSecs)
        {
            // Sends the sync command and treats the remote as being in console mode only if the
            // reply matches the expected sync reply exactly (ordinal, case-sensitive).
            bool bState;
            String strRcvData = "";
            // Both strings are built from the definitions' character data. The command is what
            // gets sent, and the expected text must equal the whole reply line.
            String strCommand = new String(clsGlobalDefinitions.MESSAGE_TX_SYNCREMOTE);
            String strReceiveData = new String(clsGlobalDefinitions.MESSAGE_RX_SYNCREMOTE);
            String strMsg = "";

            try
            {
                strMsg = "Tx : Sending <" + strCommand + "> -- Initiation String";
                objLogger.LogToFile(ref strMsg);
                // Reset here so that, on failure, eFTResp holds the code set by the send or
                // receive rather than a stale one from an earlier call.
                eFTResp = FtErrReponses.ERR_NONE;
                // Any reply lands in strRcvData. On failure SendGeneralString_WithResp sets
                // eFTResp to the timeout, syntax or general code and returns false, and this
                // method passes that false back unchanged at the bottom.
                bState = SendGeneralString_WithResp(strCommand, ref strRcvData, nTimeMilliSecs);
                if (bState)
                {
                    // Only the outgoing command is dumped to the console, not the reply.
                    objDump.DisplayHexDumpToConsole(strCommand);
                    if (String.CompareOrdinal(strRcvData, strReceiveData) == 0)
                    {
                        // After a good sync, a longer 1000 ms flush drains any trailing output
                        // before the next command; on a mismatch only a short 10 ms flush is done.
                        FlushSerialData(1000);
                        bConsoleMode = true;
                        strMsg = "Rx : Received Initiation String";
                        objLogger.LogToFile(ref strMsg);
                        return true;
                    }
                    FlushSerialData(10);
                    // A mismatched reply returns false without changing bConsoleMode, so the flag
                    // keeps whatever an earlier handshake left.
                    return false;
                }
                return bState;
            }
            catch (Exception e)
            {
                // An exception is logged through the inherited strErrMsg field and ends as false.
                // bConsoleMode is not touched on this path.
                strErrMsg = "SendSyncString : General Ex     : " + e.Message;
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
        }

        /// <summary>
        /// Same handshake as the overload above, but it reports the failure reason into
        /// sOutputResp; on an unexpected reply it reports ERR_GENERAL, otherwise whatever eFTResp
        /// the send left.
        /// </summary>
        public bool SendSyncString(ref sUserProcessInfo sOutputResp, int nTimeMilliSecs)
        {
            bool bState;
            String strRcvData = "";
            String strCommand = new String(clsGlobalDefinitions.MESSAGE_TX_SYNCREMOTE);
            String strReceiveData = new String(clsGlobalDefinitions.MESSAGE_RX_SYNCREMOTE);
            String strMsg = "";

            try
            {
                strMsg = "Tx : Sending <" + strCommand + "> -- Initiation String";
                objLogger.LogToFile(ref strMsg);
                // eFTResp is not reset here, but every failing path of SendGeneralString_WithResp
                // sets eFTResp itself. The code copied below on failure therefore comes from this
                // call.
                bState = SendGeneralString_WithResp(strCommand, ref strRcvData, nTimeMilliSecs);
                if (bState)
                {
                    objDump.DisplayHexDumpToConsole(strCommand);
                    if (String.CompareOrdinal(strRcvData, strReceiveData) == 0)
                    {
                        FlushSerialData(1000);
                        // Same success path as the first overload: a long flush, console mode set,
                        // and no change to sOutputResp, whose code stays as the caller set it.
                        bConsoleMode = true;
                        strMsg = "Rx : Received Initiation String";
                        objLogger.LogToFile(ref strMsg);
                        return true;
                    }
                    FlushSerialData(10);
                    // Only the mismatch branch writes a status message. A send failure updates
                    // just the response code.
                    sOutputResp.strStatusMsg = "UnExpected Reply Message";
                    sOutputResp.eResponseCode = FtErrReponses.ERR_GENERAL;
                    return false;
                }
                // Reached only when the send or receive failed, so eFTResp holds the timeout or
                // syntax code set by SendGeneralString_WithResp.
                sOutputResp.eResponseCode = eFTResp;
                return bState;
            }
            catch (Exception e)
            {
                strErrMsg = "SendSyncString : General Ex     : " + e.Message;
                objLogger.LogToFile(ref strErrMsg);
                sOutputResp.eResponseCode = eFTResp;
                // objArrayData must already hold a list here, because the exception text is added
                // to it. doParserPhaseTwo creates that list before it calls this overload.
                sOutputResp.objArrayData.Add(strErrMsg);
                return false;
            }
        }


        /// <summary>
        /// Sends the exit message, then retries the sync up to nMaxIteration times, flushing before
        /// each try; each round can take up to about 3 s of flushing plus 2 s waiting for the
        /// reply.
        /// </summary>
        public bool SendRevertToConsoleMode_FindIter(ref sUserProcessInfo sOutputResp, int nMaxIteration, ref int nIterationsFound)
        {
            String strMsg = "";
            String strErrMsg = "";
            // Counts failed sync attempts in this call only, starting from 0 each time.
            int nIterations = 0;

            // False here means either the port was closed or the exit frame could not be written.
            // Both cases are reported as ERR_CONNECT before any sync is attempted.
            if (!SendToCom_ExitDynoMessage())
            {
                strErrMsg = "Tx : Exit Dyno Message Failure";
                sOutputResp.eResponseCode = FtErrReponses.ERR_CONNECT;
                sOutputResp.objArrayData.Add(strErrMsg);
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
            strMsg = "Tx : Sent Dyno Application Exit Command";
            objLogger.LogToFile(ref strMsg);

            // The loop ends on inequality, so nMaxIteration must be at least 1; with zero or a
            // negative value it would only stop on success or interrupt.
            do
            {
                // Flushes leftovers from the remote application before each sync so a stale line
                // is not taken as the sync reply.
                FlushSerialData_UntilEmpty(250, 3000);
                // Each attempt waits 2000 ms for the sync reply. A matching reply also sets
                // bConsoleMode inside SendSyncString.
                bool bStatus = SendSyncString(2000);
                if (bStatus)
                {
                    sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                    return (true);
                }
                strMsg = "Waiting ..";
                objLogger.LogToFile(ref strMsg);

                // The interrupt is checked only after a failed sync, so a user interrupt takes
                // effect at the end of a full attempt.
                if (bInterrupt == true)
                {
                    strErrMsg = "The Selection or Operation has been Interrupted by User.";
                    objLogger.LogToFile(ref strErrMsg);
                    sOutputResp.eResponseCode = FtErrReponses.ERR_USERINTERRUPTED;
                    sOutputResp.objArrayData.Add(strErrMsg);
                    sOutputResp.strStatusMsg = strErrMsg;
                    return false;
                }
                // nIterationsFound is never updated here; callers get no iteration count back.
                nIterations++;
            } while (nMaxIteration != nIterations);

            // Reached after nMaxIteration failed attempts. With 3, nIterations becomes 1, then 2,
            // then 3, and the third failure ends the loop here. The port name from objPort goes
            // into the message.
            strErrMsg = "Dyno Interface is not communicating through " + objPort.GetPortName() + ". Check connections and power to interface box.";
            objLogger.LogToFile(ref strErrMsg);
            // ERR_FAILURECONNECTION means the exit frame went out but no sync reply matched.
            // ERR_CONNECT above means the frame itself could not be sent.
            sOutputResp.eResponseCode = FtErrReponses.ERR_FAILURECONNECTION;
            sOutputResp.objArrayData.Add(strErrMsg);
            sOutputResp.strStatusMsg = strErrMsg;

            return false;
        }

        /// <summary>
        /// Same as SendRevertToConsoleMode_FindIter without the count output; the loop bound rule
        /// is the same (nMaxIteration must be at least 1).
        /// </summary>
        public bool SendRevertToConsoleMode(ref sUserProcessInfo sOutputResp, int nMaxIteration)
        {

            String strMsg = "";
            String strErrMsg = "";
            int nIterations = 0;

            // Every revert starts by sending the exit frame, and a good write clears bConsoleMode.
            // After a failed revert, the console-mode checks elsewhere refuse commands until some
            // later sync succeeds.
            if (!SendToCom_ExitDynoMessage())
            {
                strErrMsg = "Tx : Exit Dyno Message Failure";
                sOutputResp.eResponseCode = FtErrReponses.ERR_CONNECT;
                sOutputResp.objArrayData.Add(strErrMsg);
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
            strMsg = "Tx : Sent Dyno Application Exit Command";
            objLogger.LogToFile(ref strMsg);

            do
            {
                // Each attempt does the same drain, 2000 ms sync and interrupt check as
                // SendRevertToConsoleMode_FindIter.
                FlushSerialData_UntilEmpty(250, 3000);
                bool bStatus = SendSyncString(2000);
                if (bStatus)
                {
                    sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                    return (true);
                }
                strMsg = "Waiting ..";
                objLogger.LogToFile(ref strMsg);

                // Callers in doParserPhaseTwo clear bInterrupt just before calling, so only a
                // value set while this loop runs ends it early.
                if (bInterrupt == true)
                {
                    strErrMsg = "The Selection or Operation has been Interrupted by User.";
                    objLogger.LogToFile(ref strErrMsg);
                    sOutputResp.eResponseCode = FtErrReponses.ERR_USERINTERRUPTED;
                    sOutputResp.objArrayData.Add(strErrMsg);
                    sOutputResp.strStatusMsg = strErrMsg;
                    return false;
                }
                nIterations++;
            } while (nMaxIteration != nIterations);

            strErrMsg = "Dyno Interface is not communicating through " + objPort.GetPortName() + ". Check connections and power to interface box.";
            objLogger.LogToFile(ref strErrMsg);
            // On the exhausted path the port message goes into sOutputResp three ways: as the
            // code's text in the list, as a list entry and as status. Each failed call adds one
            // more list entry.
            sOutputResp.eResponseCode = FtErrReponses.ERR_FAILURECONNECTION;
            sOutputResp.objArrayData.Add(strErrMsg);
            sOutputResp.strStatusMsg = strErrMsg;

            return false;
        }


        /// <summary>
        /// String-error variant for callers without a response struct; the error text goes back
        /// through strErrMsg.
        /// </summary>
        public bool SendRevertToConsoleMode(ref String strErrMsg, int nMaxIteration)
        {
            String strMsg = "";
            int nIterations = 0;

            if (!SendToCom_ExitDynoMessage())
            {
                strErrMsg = "Tx : Exit Dyno Message Failure";
                // This logs strMsg, which is still empty at this point, not the failure text set
                // just above.
                objLogger.LogToFile(ref strMsg);
                return (false);
            }
            strMsg = "Tx : Sent Dyno Application Exit Command";
            objLogger.LogToFile(ref strMsg);

            do
            {
                FlushSerialData_UntilEmpty(250, 3000);
                bool bStatus = SendSyncString(2000);
                if (bStatus)
                {
                    // Success leaves strErrMsg as the caller passed it, so a caller reading it
                    // after a true return sees its own earlier text.
                    return (true);
                }
                strMsg = "Waiting ..";
                objLogger.LogToFile(ref strMsg);

                if (bInterrupt == true)
                {
                    strErrMsg = "The Selection or Operation has been Interrupted by User.";
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }
                nIterations++;
            } while (nMaxIteration != nIterations);

            // On the exhausted path the port message is both logged and returned through
            // strErrMsg.
            strErrMsg = "Dyno Interface is not communicating through " + objPort.GetPortName() + ". Check connections and power to interface box.";
            objLogger.LogToFile(ref strErrMsg);

            return false;
        }

        /// <summary>
        /// Fixed variant that tries the sync at most 10 times after sending the exit message.
        /// </summary>
        public bool SendRevertToConsoleMode(ref String strErrMsg)
        {
            String strMsg = "";
            // Ten attempts are fixed here. Each attempt is a drain given a 3000 ms limit and a
            // sync with a 2000 ms reply wait.
            int nMaxIteration = 10;
            int nIterations = 0;

            if (!SendToCom_ExitDynoMessage())
            {
                strErrMsg = "Tx : Exit Dyno Message Failure";
                objLogger.LogToFile(ref strMsg);
                return (false);
            }
            strMsg = "Tx : Sent Dyno Application Exit Command";
            objLogger.LogToFile(ref strMsg);

            do
            {
                FlushSerialData_UntilEmpty(250, 3000);
                bool bStatus = SendSyncString(2000);
                if (bStatus)
                {
                    return (true);
                }
                strMsg = "Waiting ..";
                objLogger.LogToFile(ref strMsg);

                if (bInterrupt == true)
                {
                    strErrMsg = "The Selection or Operation has been Interrupted by User.";
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }
                nIterations++;
            } while (nMaxIteration != nIterations);

            // Same exhausted-path message as the other overloads, returned to the caller through
            // strErrMsg.
            strErrMsg = "Dyno Interface is not communicating through " + objPort.GetPortName() + ". Check connections and power to interface box.";
            objLogger.LogToFile(ref strErrMsg);

            return false;
        }

        /// <summary>
        /// Function to Send the Current Directory String and returns the reponse String
        /// </summary>
        /// <returns></returns>
        public bool SendCDString(string strCommand, int nTimeMilliSecs)
        {
            bool bState;
            String strRcvData = "";
            // The cd command word from the definitions. A non-empty strCommand is added after one
            // space, so the argument DATA gives that word, a space and DATA.
            String strCommand2 = new String(clsGlobalDefinitions.MESSAGE_TX_CD);
            String strMsg = "";
            // String.Trim returns a new string, so this call leaves strCommand unchanged; a
            // whitespace-only command still counts as non-empty.
            strCommand.Trim();
            if (strCommand.Length != 0)
            {
                strCommand2 += " " + strCommand;
            }
            try
            {
                // Clears pending input so the reply read below belongs to this command.
                objPort.SerialFlushData();
                // Written with WriteLine directly rather than through SendGeneralString_WithResp,
                // so the reply is read by the separate receive call below.
                WriteLine(strCommand2);

                strMsg = "Tx : Send Command <" + strCommand2 + ">";
                objLogger.LogToFile(ref strMsg);
                objDump.DisplayHexDumpToConsole(strCommand2);

                // Reset just before the read. On a failed receive this method returns false
                // without assigning eFTResp again.
                eFTResp = FtErrReponses.ERR_NONE;
                bState = SerialComm_RecvData(ref strRcvData, nTimeMilliSecs);
                if (bState)
                {
                    objDump.DisplayHexDumpToConsole(strRcvData);
                    strMsg = "Rx : <" + strRcvData + ">";
                    objLogger.LogToFile(ref strMsg);
                    return true;
                }
                // bState is false at this point, so a failed receive returns false with nothing
                // logged by this method.
                return bState;
            }
            catch (Exception e)
            {
                strErrMsg = "SendCDString : General Ex     : " + e.Message;
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
        }

        /// <summary>
        /// Sends one line and waits up to nTimeMilliSecs for one reply; on return eFTResp holds
        /// ERR_NONE, ERR_INVALIDSYNTAX, ERR_RCVTIMEOUT or ERR_GENERAL, which many callers copy into
        /// their response.
        /// </summary>
        public bool SendGeneralString_WithResp(string strCommand, ref string strRcvData, int nTimeMilliSecs)
        {
            bool bState;
            String strMsg = "";
            // The reply is cleared first so callers that ignore the return value and test the text
            // with StartsWith see an empty string, not old data.
            strRcvData = "";
            strCommand.Trim();
            // Only a zero-length command is rejected. The syntax code is set and nothing is
            // written to the port.
            if (strCommand.Length == 0)
            {
                strMsg = "Tx : Illegal Command String !!!";
                objLogger.LogToFile(ref strMsg);
                eFTResp = FtErrReponses.ERR_INVALIDSYNTAX;
                return false;
            }
            try
            {
                strMsg = "Tx : Sending Command <" + strCommand + ">";
                objLogger.LogToFile(ref strMsg);
                WriteLine(strCommand);
                // Set between the write and the read. If WriteLine throws, the catch below sets
                // ERR_GENERAL instead.
                eFTResp = FtErrReponses.ERR_NONE;
                // One reply within nTimeMilliSecs goes into strRcvData. SendSyncString compares
                // the whole text, while the get, put and serial-number paths only test how the
                // reply starts.
                bState = SerialComm_RecvData(ref strRcvData, nTimeMilliSecs);
                if (bState)
                {
                    strMsg = "Rx : <" + strRcvData + ">";
                    objLogger.LogToFile(ref strMsg);
                    return true;
                }
                // Any failed receive is reported as a timeout, whatever the receiver's reason.
                eFTResp = FtErrReponses.ERR_RCVTIMEOUT;
                return false;
            }
            catch (Exception e)
            {
                // An exception during the write or read gives ERR_GENERAL and false, with the
                // message kept in the inherited strErrMsg field.
                strErrMsg = "SendGeneralString : General Ex     : " + e.Message;
                objLogger.LogToFile(ref strErrMsg);
                eFTResp = FtErrReponses.ERR_GENERAL;
                return false;
            }
        }

        /// <summary>
        /// Function to Send a general string to Dyno without waiting for a response
        /// </summary>
        /// <param name="strCommand"></param>
        /// <returns></returns>
        public bool SendGeneralString_NoResp(string strCommand)
        {
            String strMsg = "";
            strCommand.Trim();
            // An empty command is refused and only logged, and nothing is written to the port.
            if (strCommand.Length == 0)
            {
                strMsg = "Tx : Illegal Command String !!!";
                objLogger.LogToFile(ref strMsg);
                return false;
            }
            try
            {
                strMsg = "Tx : Sending Command <" + strCommand + ">";
                objLogger.LogToFile(ref strMsg);
                // Returns true once WriteLine returns. Nothing is read back, so the remote's
                // handling of the line is not confirmed here.
                WriteLine(strCommand);
                return true;
            }
            catch (Exception e)
            {
                // eFTResp is not set on this path, unlike in the variant that waits for a reply.
                strErrMsg = "SendGeneralString : General Ex     : " + e.Message;
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
        }

        /// <summary>
        /// Char-array variant; it also hex-dumps the command to the console after sending it.
        /// </summary>
        public bool SendGeneralString_NoResp(char[] pData)
        {
            String strMsg = "";
            // The String constructor turns a null array into an empty string, which the length
            // check below then refuses.
            String strCommand = new String(pData);
            strCommand.Trim();
            if (strCommand.Length == 0)
            {
                strMsg = "Tx : Illegal Command String !!!";
                objLogger.LogToFile(ref strMsg);
                return false;
            }
            try
            {
                // Here the write comes before the log line and the console dump, the reverse of
                // the string overload.
                WriteLine(strCommand);
                strMsg = "Tx : Send Command <" + strCommand + ">";
                objLogger.LogToFile(ref strMsg);
                objDump.DisplayHexDumpToConsole(strCommand);
                return true;
            }
            catch (Exception e)
            {
                strErrMsg = "SendGeneralString : General Ex     : " + e.Message;
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
        }

        /// <summary>
        /// Function to Perform the Secondary Part of the Parsing
        /// </summary>
        /// <param name="sInputData"></param>
        /// <param name="strMsg"></param>
        /// <returns></returns>
        public bool doParserPhaseTwo(ref sUserInput sInputData, ref String strMsg)
        {
            bool bState = true;
            String strSwitches = "";
            // One record per command. Each handler call passes the record's state at that moment,
            // so fields set earlier in a case carry into later reports unless a step overwrites
            // them.
            sUserProcessInfo sOutputResp = new sUserProcessInfo();
            // Created here so the cases and helpers can add lines with objArrayData.Add without
            // checking for null.
            sOutputResp.objArrayData = new ArrayList();
            sOutputResp.strStatusMsg = "";
            sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
            // Rebuilds the arguments as a space-prefixed string, e.g. parts {"cd","DATA"} give "
            // DATA", so it can be appended directly to a command word.
            for (int nStr = 1; nStr < sInputData.strParts.Length; nStr++)
            {
                strSwitches += " " + sInputData.strParts[nStr];
            }
            //Flush Out until Empty
            if (objPort.IsComPortOpen() == true)
            {
                objPort.SerialFlushData();
            }

            // Dispatch on the function number. bState starts as true, so cases that never assign
            // it (view, edit, run, the zip uploads and the backups) return true whatever happened;
            // those helpers report their outcome through the handler instead.
            switch (sInputData.eFunctNo)
            {
                /******************************************************************/
                case WinConsoleFunctions.FUNCTION_CONNECT:
                    // Up to 5 outer attempts (0 through 4) of 20 sync tries each, so at most 100
                    // sync attempts in total.
                    int nMaxLocationChange = 4;
                    int nLocationChange = 0;
                    do
                    {
                        sOutputResp.eUserUpdateType = UserResponses.RESP_CONNECT;
                        sOutputResp.eFunctNo = WinConsoleFunctions.FUNCTION_CONNECT;
                        // Cleared before each attempt so an interrupt from an earlier command does
                        // not cut this connect short.
                        bInterrupt = false;
                        // Each round sends the exit frame again and tries up to 20 syncs. Every
                        // failed round adds one message to objArrayData, so five failed rounds
                        // leave five messages in the list.
                        bState = SendRevertToConsoleMode(ref sOutputResp, 20);
                        if (bState)
                        {
                            break;
                        }
                        nLocationChange++;
                    } while (nLocationChange <= nMaxLocationChange);

                    // On failure sOutputResp already carries the code and message set by
                    // SendRevertToConsoleMode.
                    if (!bState)
                    {
                        // The failure report carries the last round's code and status, together
                        // with the messages from every failed round.
                        sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                        break;
                    }
                    string strOut1 = "<**** Reverting to Console Mode Completed Successfully *****>" + "\n\r\n\r\n\r";
                    sOutputResp.objArrayData.Add(strOut1);
                    // A connect that needed more than one round shows the earlier failure messages
                    // above this success banner.
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    break;
                /******************************************************************/

                case WinConsoleFunctions.FUNCTION_BATCHCONNECT:
                    // A single round with clsGlobalDefinitions.nVerifyIterations sync attempts.
                    // The handler gets the record whether or not the revert worked.
                    sOutputResp.eUserUpdateType = UserResponses.RESP_CONNECT;
                    // The report uses FUNCTION_CONNECT as its function number, the same as the
                    // interactive connect case.
                    sOutputResp.eFunctNo = WinConsoleFunctions.FUNCTION_CONNECT;
                    bInterrupt = false;
                    bState = SendRevertToConsoleMode(ref sOutputResp, clsGlobalDefinitions.nVerifyIterations);
                    if (bState)
                    {
                        string strOut11 = "<**** Reverting to Console Mode Completed Successfully *****>" + "\n\r\n\r\n\r";
                        sOutputResp.objArrayData.Add(strOut11);
                    }
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    break;
                /******************************************************************/
                case WinConsoleFunctions.FUNCTION_SYNC_REMOTE:
                    sOutputResp.eUserUpdateType = UserResponses.RESP_SYNC_REMOTE;
                    // This case checks the handshake only when console mode is already set, and it
                    // does not send the exit frame first.
                    if (bConsoleMode == false)
                    {
                        strMsg = "Dyno Application Running. Please revert to Console Mode";
                        objLogger.LogToFile(ref strMsg);
                        sOutputResp.eResponseCode = FtErrReponses.ERR_NOTINCONSOLEMODE;
                        sOutputResp.strStatusMsg = strMsg;
                        sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                        return false;
                    }
                    // Waits 2000 ms for the reply. On failure the overload has already filled in
                    // the response code, and the handler gets the record in both outcomes.
                    if (SendSyncString(ref sOutputResp, 2000) == true)
                    {
                        String strOut = "<**** Syncronization Completed Successfully *****>" + "\n\r\n\r\n\r";
                        sOutputResp.objArrayData.Add(strOut);
                    }
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    break;

                /******************************************************************/
                case WinConsoleFunctions.FUNCTION_EXIT_CONSOLE:
                    // The console exit command is sent without waiting for a reply. This case
                    // makes no handler call, and bState stays true.
                    String strExitCommand = new String(clsGlobalDefinitions.MESSAGE_TX_EXIT_CONSOLE);
                    String strCommand0 = "Sending Exit console Command [ Exiting Dyno] ";
                    sOutputResp.objArrayData.Add(strCommand0);
                    SendGeneralString_NoResp(strExitCommand);
                    // Marked as left console mode regardless of whether the send succeeded.
                    bConsoleMode = false;
                    break;
                /******************************************************************/
                case WinConsoleFunctions.FUNCTION_VERSIONNO:
                    // Version query with a 2000 ms reply wait. The console-mode check comes first
                    // and reports RESP_VERSION with ERR_NOTINCONSOLEMODE.
                    String strCommand = new String(clsGlobalDefinitions.MESSAGE_TX_FILEVERSION);
                    String lpRcvDatab = "";
                    if (bConsoleMode == false)
                    {
                        strMsg = "Dyno Application Running. Please revert to Console Mode";
                        objLogger.LogToFile(ref strMsg);
                        sOutputResp.eUserUpdateType = UserResponses.RESP_VERSION;
                        sOutputResp.eResponseCode = FtErrReponses.ERR_NOTINCONSOLEMODE;
                        sOutputResp.strStatusMsg = strMsg;
                        sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                        return false;
                    }
                    // On failure nothing is reported to the handler; only the empty reply is
                    // logged.
                    if (SendGeneralString_WithResp(strCommand, ref lpRcvDatab, 2000) == true)
                    {
                        // The whole reply line is used both as the list item and as the status
                        // text.
                        sOutputResp.objArrayData.Add(lpRcvDatab);
                        sOutputResp.eUserUpdateType = UserResponses.RESP_VERSION;
                        sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                        sOutputResp.strStatusMsg = lpRcvDatab;
                        sInputData.ClassFunctionHandler.Invoke(sOutputResp);

                    }
                    objLogger.LogToFile(ref lpRcvDatab);
                    break;
                /******************************************************************/
                //FUNCTION_DYNOVERSIONNO
                case WinConsoleFunctions.FUNCTION_DYNOVERSIONNO:
                    String strCommandDynoVers = new String(clsGlobalDefinitions.MESSAGE_TX_DYNOVERSION);
                    String lpRcvDatabDynoVers = "";
                    if (bConsoleMode == false)
                    {
                        strMsg = "Dyno Application Running. Please revert to Console Mode";
                        objLogger.LogToFile(ref strMsg);
                        sOutputResp.eUserUpdateType = UserResponses.RESP_DYNOVERSION;
                        sOutputResp.eResponseCode = FtErrReponses.ERR_NOTINCONSOLEMODE;
                        sOutputResp.strStatusMsg = strMsg;
                        sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                        return false;
                    }
                    // Waits 1000 ms. Success returns true at once. A failed read leaves the case
                    // through break with no handler call, and the method then returns bState,
                    // which is still true.
                    if (SendGeneralString_WithResp(strCommandDynoVers, ref lpRcvDatabDynoVers, 1000) == true)
                    {
                        sOutputResp.objArrayData.Add(lpRcvDatabDynoVers);
                        sOutputResp.eUserUpdateType = UserResponses.RESP_DYNOVERSION;
                        sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                        sOutputResp.strStatusMsg = lpRcvDatabDynoVers;
                        sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                        objLogger.LogToFile(ref lpRcvDatabDynoVers);
                        return true;
                    }
                    objLogger.LogToFile(ref lpRcvDatabDynoVers);
                    break;

                /******************************************************************/
                //FUNCTION_CD
                case WinConsoleFunctions.FUNCTION_CD:
                    String strCommandcd = new String(clsGlobalDefinitions.MESSAGE_TX_CD);
                    String lpRcvDatabCD = "";
                    if (bConsoleMode == false)
                    {
                        strMsg = "Dyno Application Running. Please revert to Console Mode";
                        objLogger.LogToFile(ref strMsg);
                        sOutputResp.eUserUpdateType = UserResponses.RESP_CD;
                        sOutputResp.eResponseCode = FtErrReponses.ERR_NOTINCONSOLEMODE;
                        sOutputResp.strStatusMsg = strMsg;
                        sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                        return false;
                    }
                    // With no arguments the cd command returns the current directory, so a reply
                    // is awaited; with arguments it changes directory and no reply is read.
                    strCommandcd += strSwitches;
                    if (strSwitches.Length == 0)
                    {
                        // Waits 1000 ms for the directory line the remote returns for a bare cd.
                        bState = SendGeneralString_WithResp(strCommandcd, ref lpRcvDatabCD, 1000);
                    }
                    else
                    {
                        bState = SendGeneralString_NoResp(strCommandcd);
                    }
                    // Either kind of send failure gets the same syntax message, with the current
                    // eFTResp as the code.
                    if (bState == false)
                    {
                        strMsg = " Arguments have unknown syntax or specification unknown";
                        objLogger.LogToFile(ref strMsg);
                        sOutputResp.eUserUpdateType = UserResponses.RESP_CD;
                        sOutputResp.eResponseCode = eFTResp;
                        sOutputResp.strStatusMsg = strMsg;
                        sInputData.ClassFunctionHandler.Invoke(sOutputResp);

                        return false;
                    }
                    // After a directory change, lpRcvDatabCD stays empty, so an empty line is
                    // added and reported as status.
                    sOutputResp.objArrayData.Add(lpRcvDatabCD);
                    sOutputResp.eUserUpdateType = UserResponses.RESP_CD;
                    sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                    sOutputResp.strStatusMsg = lpRcvDatabCD;
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    objLogger.LogToFile(ref lpRcvDatabCD);
                    break;

                /******************************************************************/

                //FUNCTION_DIR
                case WinConsoleFunctions.FUNCTION_DIR:
                    // Set before the call because PerformDirCommand reports through the handler on
                    // every path and only overwrites the code and status.
                    sOutputResp.eUserUpdateType = UserResponses.RESP_DIR;
                    sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                    // strSwitches is appended straight after DIR, so the arguments {"dir","*.CFG"}
                    // give "DIR *.CFG". With no arguments, plain DIR is sent.
                    bState = PerformDirCommand(ref sInputData, ref sOutputResp, ref strSwitches, ref strErrMsg, true, true);
                    break;
                /******************************************************************/

                case WinConsoleFunctions.FUNCTION_FILE_DELETE:
                    String lpRcvDatabdirdel = "";

                    // RESP_PARTIALCOMMAND stays in place for the console-mode and delete failures;
                    // the success branch switches the type below.
                    sOutputResp.eUserUpdateType = UserResponses.RESP_PARTIALCOMMAND;
                    if (bConsoleMode == false)
                    {
                        strMsg = "Dyno Application Running. Please revert to Console Mode";
                        objLogger.LogToFile(ref strMsg);
                        sOutputResp.eResponseCode = FtErrReponses.ERR_NOTINCONSOLEMODE;
                        sOutputResp.strStatusMsg = strMsg;
                        sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                        return false;
                    }
                    // Only the send is checked; success means the del line was written, not that
                    // the remote deleted the file.
                    bState = DeleteFile(sInputData.strParts, ref lpRcvDatabdirdel, true, true);
                    if (bState == false)
                    {
                        sOutputResp.eResponseCode = FtErrReponses.ERR_GENERAL;
                        sOutputResp.strStatusMsg = "Failure to Delete File. Check Syntax";
                    }
                    else
                    {
                        // This reuses the rename response type for delete so the caller shows the
                        // directory listing the same way.
                        sOutputResp.eUserUpdateType = UserResponses.RESP_FILE_RENAME;
                        // Reset before the follow-up listing so that the listing's own outcome
                        // decides the final code and status.
                        sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                        sOutputResp.strStatusMsg = "";
                        // Lists the target of the delete so the user can see it has gone;
                        // strParts[1] exists because DeleteFile accepted exactly two parts.
                        String DirParam = " " + sInputData.strParts[1];
                        // strSwitches still holds the user's arguments, so " OLD.CFG" shows as
                        // "del OLD.CFG" in the banner.
                        String strOut3 = "<**** Command Executed :  del" + strSwitches + " *****>" + "\n\r\n\r\n\r";
                        strOut3 += "<**** Directory Listing [dir" + DirParam + "] after the del Command ****>" + "\n\r";
                        sOutputResp.objArrayData.Add(strOut3);
                        // The listing invokes the handler itself, so a successful delete produces
                        // two handler calls: one from PerformDirCommand and the final one after
                        // this if block.
                        bState = PerformDirCommand(ref sInputData, ref sOutputResp, ref DirParam, ref strErrMsg, true, true);
                        if (bState == false)
                        {
                            sOutputResp.eResponseCode = FtErrReponses.ERR_GENERAL;
                            sOutputResp.strStatusMsg = "Unable to Complete del Instruction";
                        }
                        else
                        {
                            sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                            sOutputResp.strStatusMsg = "";
                        }
                    }
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    break;

                /******************************************************************/

                //FUNCTION_FILE_RENAME
                case WinConsoleFunctions.FUNCTION_FILE_RENAME:
                    String strCommandrename = "";
                    sOutputResp.eUserUpdateType = UserResponses.RESP_PARTIALCOMMAND;
                    sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                    if (bConsoleMode == false)
                    {
                        strMsg = "Dyno Application Running. Please revert to Console Mode";
                        objLogger.LogToFile(ref strMsg);
                        sOutputResp.eResponseCode = FtErrReponses.ERR_NOTINCONSOLEMODE;
                        sOutputResp.strStatusMsg = strMsg;
                        sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                        return false;
                    }
                    // strCommandrename receives RenameFile's error text. It is logged inside
                    // RenameFile but not copied into the report here.
                    bState = RenameFile(sInputData.strParts, ref strCommandrename, true, true);
                    if (bState == false)
                    {
                        sOutputResp.eResponseCode = FtErrReponses.ERR_GENERAL;
                        sOutputResp.strStatusMsg = "Failure to Rename File. Check Syntax";
                    }
                    else
                    {
                        sOutputResp.eUserUpdateType = UserResponses.RESP_FILE_RENAME;
                        sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                        sOutputResp.strStatusMsg = "";
                        // Lists the new name (the third part) after a rename; RenameFile accepted
                        // exactly three parts.
                        String DirParam = " " + sInputData.strParts[2];
                        String strOut3 = "<**** Command Executed :  ren" + strSwitches + " *****>" + "\n\r\n\r\n\r";
                        strOut3 += "<**** Directory Listing [dir" + DirParam + "] after the ren Command ****>" + "\n\r";
                        sOutputResp.objArrayData.Add(strOut3);
                        // As with delete, the listing reports once on its own, and the handler is
                        // called again at the end of the case.
                        bState = PerformDirCommand(ref sInputData, ref sOutputResp, ref DirParam, ref strErrMsg, true, true);
                        if (bState == false)
                        {
                            sOutputResp.eResponseCode = FtErrReponses.ERR_GENERAL;
                            sOutputResp.strStatusMsg = "Unable to Complete Rename Instruction";
                        }
                    }
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    break;
                /*********************************************************************/
                // FUNCTION_FILE_VIEW, View a file from Dyno
                case WinConsoleFunctions.FUNCTION_FILE_VIEW:
                    string strMsgv = "";
                    // ViewFile reports through the handler on every handled outcome. Its return
                    // value is dropped here and bState stays true.
                    ViewFile(ref sInputData, ref sOutputResp, sInputData.strParts, ref strMsgv);
                    break;

                /*********************************************************************/
                // FUNCTION_FILE_EDIT Edit a File from Dyno
                case WinConsoleFunctions.FUNCTION_FILE_EDIT:
                    string strMsge = "";
                    // EditFile downloads the file, opens the editor, re-syncs and uploads it
                    // again. As with view, its return value is not used here.
                    EditFile(ref sInputData, ref sOutputResp, sInputData.strParts, ref strMsge);
                    break;
                /*********************************************************************/

                #region FUNCTION_FILE_PUT
                case WinConsoleFunctions.FUNCTION_PUTFILE:
                    String strErrmsg3 = "";
                    // Cleared so an interrupt left over from an earlier command does not abort
                    // this put. The field itself is passed by ref into PutFile.
                    bInterrupt = false;
                    sOutputResp.eUserUpdateType = UserResponses.RESP_PUTFILE;
                    if (bConsoleMode == false)
                    {
                        strMsg = "Dyno Application Running. Please revert to Console Mode";
                        objLogger.LogToFile(ref strMsg);
                        sOutputResp.eResponseCode = FtErrReponses.ERR_NOTINCONSOLEMODE;
                        sOutputResp.strStatusMsg = strMsg;
                        sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                        return false;
                    }
                    FtErrReponses eCode = FtErrReponses.ERR_NONE;
                    const Boolean IsVerbose = false;
                    // The default transfer directory is used and no alternative remote file name
                    // is given, so the local name must fit the 8.3 limit checked in PutFile.
                    bState = PutFile(sInputData.strParts, ref eCode, ref strErrmsg3, IsVerbose, ref bInterrupt, true, null);
                    if (bState == false)
                    {
                        // The message prefix says EditFile, though this is the put command path.
                        strErrMsg = "EditFile : Unable to Put File " + sInputData.strParts[1] + " : " + strErrmsg3;
                        objLogger.LogToFile(ref strErrMsg);
                        // The code comes from PutFile through eCode, for example
                        // ERR_FILEDOESNOTEXIST when the local file is missing from the transfer
                        // directory.
                        sOutputResp.eResponseCode = eCode;
                        sOutputResp.strStatusMsg = strErrMsg;
                    }
                    else
                    {
                        sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                        // On success the status text is ClsDownLoadHolder.GlobalProgressMsg as it
                        // stands after the transfer, and the update type changes to download
                        // complete.
                        sOutputResp.strStatusMsg = ClsDownLoadHolder.GlobalProgressMsg;
                        sOutputResp.eUserUpdateType = UserResponses.RESP_FILEDOWNLOADCOMPLETE;
                    }
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    break;
                #endregion

                #region FUNCTION_FILE_GET
                case WinConsoleFunctions.FUNCTION_GETFILE:
                    String strCommandget = "get";
                    String strMsg1 = "";
                    sOutputResp.eUserUpdateType = UserResponses.RESP_GETFILE;
                    if (bConsoleMode == false)
                    {
                        strMsg = "Dyno Application Running. Please revert to Console Mode";
                        objLogger.LogToFile(ref strMsg);
                        sOutputResp.eResponseCode = FtErrReponses.ERR_NOTINCONSOLEMODE;
                        sOutputResp.strStatusMsg = strMsg;
                        sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                        return false;
                    }
                    // Drain leftovers first so the first reply line is the remote's answer to get.
                    FlushSerialData_UntilEmpty(250, 3000);
                    // strSwitches keeps its leading space, so the arguments {"get","A.CFG"} give
                    // "get A.CFG".
                    strCommandget += strSwitches;
                    // The remote's first line within 1000 ms decides whether a transfer follows.
                    // SendGeneralString_WithResp clears strMsg1 before it sends.
                    bState = SendGeneralString_WithResp(strCommandget, ref strMsg1, 1000);
                    if (!bState)
                    {
                        sOutputResp.eResponseCode = eFTResp;
                        sOutputResp.strStatusMsg = strMsg;
                        sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                        return false;
                    }
                    // The remote starts a transfer reply with "Sending"; a reply starting "ERROR!"
                    // is shown as is, and anything else is reported as unexpected.
                    if (strMsg1.StartsWith("Sending") != true)
                    {
                        sOutputResp.eResponseCode = FtErrReponses.ERR_GENERAL;
                        if (strMsg1.StartsWith("ERROR!"))
                        {
                            sOutputResp.strStatusMsg = strMsg1;
                        }
                        else
                        {
                            sOutputResp.strStatusMsg = "An unexpected Message has been received";
                        }
                        sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                        // Flushes again after a refused get so any remaining error text does not
                        // become the next command's reply.
                        FlushSerialData_UntilEmpty(250, 3000);
                        return false;
                    }

                    bInterrupt = false;
                    const bool bGetIsVerbose = false;
                    FtErrReponses eError = FtErrReponses.ERR_NONE;
                    // strMsg1 is reused for GetFile's error text. GetFile needs exactly two parts
                    // in strParts, and because bDefaultDir is true it places the file in the
                    // transfer directory.
                    bState = GetFile(sInputData.strParts, ref eError, ref strMsg1, ref bInterrupt, bGetIsVerbose, true);
                    if (bState == false)
                    {

                        // A set interrupt takes priority over GetFile's own code, so a user abort
                        // is reported as ERR_USERINTERRUPTED whatever eError holds.
                        if (bInterrupt == true)
                        {
                            sOutputResp.eResponseCode = FtErrReponses.ERR_USERINTERRUPTED;
                        }
                        else
                        {
                            sOutputResp.eResponseCode = eError;
                        }
                        sOutputResp.strStatusMsg = strMsg1;
                    }
                    else
                    {
                        sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                        sOutputResp.strStatusMsg = ClsDownLoadHolder.GlobalProgressMsg;
                        sOutputResp.eUserUpdateType = UserResponses.RESP_FILEDOWNLOADCOMPLETE;
                    }
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    break;
                #endregion


                #region FUNCTION_PUTZIPFILE
                case WinConsoleFunctions.FUNCTION_PUTZIPFILE:
                    String lpRcvDatabZip = "";
                    bool bIsSecondary = false;
                    // lpRcvDatabZip fills the error-message parameter and bIsSecondary fills the
                    // verbose flag, so the upload runs non-verbose. PutUnZipFile reports through
                    // the handler itself.
                    PutUnZipFile(ref sInputData, ref sOutputResp, ref lpRcvDatabZip, bIsSecondary, true);
                    break;
                #endregion

                #region FUNCTION_PERFORMFIRMWAREUPGRADE
                case WinConsoleFunctions.FUNCTION_PERFORMFIRMWAREUPGRADE:
                    String lpRcvDatabFirmWare = "";
                    bool bIsFirmWareSecondary = false;
                    // Same argument layout as the zip upload. PerformFirmwareUpgrade also deletes
                    // the temporary archive on the remote after unpacking it.
                    PerformFirmwareUpgrade(ref sInputData, ref sOutputResp, ref lpRcvDatabFirmWare, bIsFirmWareSecondary, true);
                    break;
                #endregion

                #region FUNCTION_PUT_CONFIGFILESONLY
                case WinConsoleFunctions.FUNCTION_PUT_CONFIGFILESONLY:
                    char[] delimiter = { ' ' };

                    // One update type is kept for the whole batch, and each file's progress and
                    // the final completion go through the same record.
                    sOutputResp.eUserUpdateType = UserResponses.RESP_PUT_CONFIGFILESONLY;
                    // Puts every file in strCRCConfigFiles in turn and stops at the first failure;
                    // progress is reported after each file.
                    for (int nFileEnum = 0; nFileEnum < clsGlobalDefinitions.strCRCConfigFiles.Length; nFileEnum++)
                    {
                        // The leading word is there only so the split below yields two parts;
                        // PutFile sends its own upper-case PUT command.
                        string strCommandGetps = "put ";
                        // Checked on each pass so a mode change during the batch stops the rest of
                        // the transfers.
                        if (bConsoleMode == false)
                        {
                            strMsg = "Dyno Application Running. Please revert to Console Mode";
                            objLogger.LogToFile(ref strMsg);
                            sOutputResp.eResponseCode = FtErrReponses.ERR_NOTINCONSOLEMODE;
                            sOutputResp.strStatusMsg = strMsg;
                            sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                            return false;
                        }
                        // For an entry NAME.EXT this builds "put NAME.EXT", which splits into
                        // {"put","NAME.EXT"}.
                        strCommandGetps += clsGlobalDefinitions.strCRCConfigFiles[nFileEnum];
                        // Splitting "put NAME" gives the two-part argument array PutFile expects.
                        String[] strTemp = strCommandGetps.Split(delimiter, System.StringSplitOptions.RemoveEmptyEntries);
                        string strErrmsgps = "";
                        bInterrupt = false;
                        FtErrReponses ePutCode = FtErrReponses.ERR_NONE;
                        const Boolean bPutIsVerbose = false;
                        // No transfer name is given, so each configuration file name must fit
                        // PutFile's twelve-character limit.
                        bState = PutFile(strTemp, ref ePutCode, ref strErrmsgps, bPutIsVerbose, ref bInterrupt, true, null);
                        if (bState == false)
                        {
                            objLogger.LogToFile(ref strErrmsgps);

                            if (bInterrupt == true)
                            {
                                sOutputResp.eResponseCode = FtErrReponses.ERR_USERINTERRUPTED;
                            }
                            else
                            {
                                sOutputResp.eResponseCode = ePutCode;
                            }
                            sOutputResp.strStatusMsg = strErrmsgps;
                            sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                            // This break leaves only the for loop; the check below then leaves the
                            // switch case without sending the completion message.
                            break;
                        }
                        // After each good file the record still holds ERR_NONE and the batch type,
                        // which gives one progress report per file.
                        sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    }
                    // If strCRCConfigFiles is empty the loop never runs, bState stays true, and
                    // the completion report is still sent.
                    if (bState == false)
                    {
                        break;
                    }

                    sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                    sOutputResp.strStatusMsg = "ALL Configuration Files have been Transferred";
                    sOutputResp.eUserUpdateType = UserResponses.RESP_FILEDOWNLOADCOMPLETE;
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    break;
                #endregion
                #region FUNCTION_GET_CONFIGFILESONLY
                case WinConsoleFunctions.FUNCTION_GET_CONFIGFILESONLY:
                    char[] delimiter1 = { ' ' };

                    sOutputResp.eUserUpdateType = UserResponses.RESP_GET_CONFIGFILESONLY;
                    for (int nFileEnum = 0; nFileEnum < clsGlobalDefinitions.strCRCConfigFiles.Length; nFileEnum++)
                    {
                        string strCommandGetps = "get ";
                        string strArgus = "";
                        string strMsgps = "";
                        if (bConsoleMode == false)
                        {
                            strMsg = "Dyno Application Running. Please revert to Console Mode";
                            objLogger.LogToFile(ref strMsg);
                            sOutputResp.eResponseCode = FtErrReponses.ERR_NOTINCONSOLEMODE;
                            sOutputResp.strStatusMsg = strMsg;
                            sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                            return false;
                        }
                        // Drains before every get so that a leftover line from the previous
                        // transfer is not read as this file's reply.
                        FlushSerialData_UntilEmpty(250, 3000);
                        strCommandGetps += clsGlobalDefinitions.strCRCConfigFiles[nFileEnum];
                        // The return value is ignored; a timeout leaves strArgs empty, which then
                        // fails the "Sending" check.
                        SendGeneralString_WithResp(strCommandGetps, ref strArgus, 3000);
                        // To handle the eventuality of a bug on the remote side
                        if (strArgus.StartsWith("Sending") != true)
                        {
                            sOutputResp.eResponseCode = FtErrReponses.ERR_GENERAL;
                            if (strArgus.StartsWith("ERROR!"))
                            {
                                sOutputResp.strStatusMsg = strArgus;
                            }
                            else
                            {
                                sOutputResp.strStatusMsg = "An unexpected Message has been received";
                            }
                            sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                            FlushSerialData_UntilEmpty(250, 3000);
                            bState = false;
                            // Leaves the loop, and bState is false so the completion message below
                            // is skipped.
                            break;
                        }
                        // Splitting "get NAME" gives the two-part argument array GetFile expects.
                        String[] strTemp = strCommandGetps.Split(delimiter1, System.StringSplitOptions.RemoveEmptyEntries);
                        bInterrupt = false;
                        FtErrReponses eGetCode = FtErrReponses.ERR_NONE;
                        const bool bIsVerbose = false;
                        // strTemp has exactly two parts, so GetFile accepts it and writes the file
                        // into the transfer directory under the same name.
                        bState = GetFile(strTemp, ref eGetCode, ref strMsgps, ref bInterrupt, bIsVerbose, true);
                        if (bState == false)
                        {
                            objLogger.LogToFile(ref strMsgps);
                            if (bInterrupt == true)
                            {
                                sOutputResp.eResponseCode = FtErrReponses.ERR_USERINTERRUPTED;
                            }
                            else
                            {
                                sOutputResp.eResponseCode = eGetCode;
                            }
                            sOutputResp.strStatusMsg = strMsgps;
                            sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                            break;
                        }
                        else
                        {
                            // A good file sets the progress message as the status, and the handler
                            // call after the if gives one report per file.
                            sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                            sOutputResp.strStatusMsg = ClsDownLoadHolder.GlobalProgressMsg;
                        }
                        sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    }
                    // Same rule as the put batch: an empty file list skips the loop and still
                    // reports completion.
                    if (bState == false)
                    {
                        break;
                    }
                    sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                    sOutputResp.eUserUpdateType = UserResponses.RESP_FILEDOWNLOADCOMPLETE;
                    sOutputResp.strStatusMsg = "ALL Configuration Files have been Transferred";
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    break;
                #endregion
                #region FUNCTION_CALIBRATE_COMMAND
                case WinConsoleFunctions.FUNCTION_CALIBRATE_COMMAND:
                    // Calibration and customer-data view share one raw-data routine. The function
                    // number passed in becomes sOutputResp.eFunctNo, so the reports can be told
                    // apart.
                    bInterrupt = false;
                    //Functionality merged into one here
                    bState = PerformCalibrationCommand(ref sInputData, ref sOutputResp, ref strErrMsg, true, ref bInterrupt, true, sInputData.eFunctNo);
                    break;
                #endregion
                #region FUNCTION_CUSTOMERDATAVIEW
                case WinConsoleFunctions.FUNCTION_CUSTOMERDATAVIEW:
                    bInterrupt = false;

                    bState = PerformCalibrationCommand(ref sInputData, ref sOutputResp, ref strErrMsg, true, ref bInterrupt, true, sInputData.eFunctNo);
                    break;
                #endregion
                #region FUNCTION_RAWINPUT
                case WinConsoleFunctions.FUNCTION_RAWINPUT:
                    bInterrupt = false;

                    // Raw mode runs until the user interrupts or no data arrives within the
                    // raw-data timeout. Its result becomes this method's return value.
                    bState = PerformRawModeCommand(ref sInputData, ref sOutputResp, ref strErrMsg, true, ref bInterrupt, true);
                    break;
                #endregion

                #region FUNCTION_RUN_COMMAND
                case WinConsoleFunctions.FUNCTION_RUN_COMMAND:
                    // strSwitches already starts with a space and PerformRunCommand adds another,
                    // so " X.EXE" gives the run word, two spaces, then X.EXE.
                    PerformRunCommand(ref sInputData, ref sOutputResp, strSwitches);
                    break;
                #endregion

                #region FUNCTION_INTERRUPT_COMMAND
                case WinConsoleFunctions.FUNCTION_INTERRUPT:
                    // Sets the shared flag polled by running loops; ProcessUserInput sets it
                    // directly while a command is busy.
                    bInterrupt = true;
                    break;
                #endregion

                //FUNCTION_BATCHTEST
                case WinConsoleFunctions.FUNCTION_BATCHTEST:
                    String strCommandBtest = "get";
                    String strBatchReply = "";
                    String strBatchMsg = "";

                    // When console mode is off, this case returns without any handler call.
                    if (bConsoleMode == false)
                    {
                        strMsg = "Dyno Application Running. Please revert to Console Mode";
                        objLogger.LogToFile(ref strMsg);
                        return false;
                    }

                    // Same "get" plus arguments form as the FUNCTION_GETFILE case.
                    strCommandBtest += strSwitches;
                    // Stress loop: repeats the same get 50 times, stopping at the first refused
                    // request or failed transfer.
                    for (int nBatchTest = 0; nBatchTest < 50; nBatchTest++)
                    {
                        // The return value is not checked. SendGeneralString_WithResp clears
                        // strBatchReply first, so a timeout leaves it empty and it fails the
                        // Sending test below.
                        SendGeneralString_WithResp(strCommandBtest, ref strBatchReply, 1000);
                        if (strBatchReply.StartsWith("Sending") != true)
                        {
                            sOutputResp.eResponseCode = FtErrReponses.ERR_GENERAL;
                            if (strBatchReply.StartsWith("ERROR!"))
                            {
                                sOutputResp.strStatusMsg = strBatchReply;
                            }
                            else
                            {
                                sOutputResp.strStatusMsg = "An unexpected Message has been received";
                            }
                            sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                            FlushSerialData_UntilEmpty(250, 3000);
                            bState = false;
                            break;
                        }

                        bInterrupt = false;
                        const bool bBIsVerbose = false;
                        FtErrReponses eFTError = FtErrReponses.ERR_NONE;
                        // Every pass fetches the same file named by strParts[1]. Each copy
                        // replaces the previous one, which is moved to the .bak name.
                        bState = GetFile(sInputData.strParts, ref eFTError, ref strBatchMsg, ref bInterrupt, bBIsVerbose, true);
                        if (bState == false)
                        {
                            objLogger.LogToFile(ref strBatchMsg);
                            if (bInterrupt == true)
                            {
                                sOutputResp.eResponseCode = FtErrReponses.ERR_USERINTERRUPTED;
                            }
                            else
                            {
                                sOutputResp.eResponseCode = eFTError;
                            }
                            sOutputResp.strStatusMsg = strBatchMsg;
                            sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                            break;
                        }
                        sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                        sOutputResp.strStatusMsg = ClsDownLoadHolder.GlobalProgressMsg;
                        sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    }

                    if (bState == false)
                    {
                        break;
                    }
                    sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                    sOutputResp.eUserUpdateType = UserResponses.RESP_FILEDOWNLOADCOMPLETE;
                    // The completion text is shared with the configuration batch, although here it
                    // follows 50 copies of one file.
                    sOutputResp.strStatusMsg = "ALL Configuration Files have been Transferred";
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    break;

                case WinConsoleFunctions.FUNCTION_START:
                    // START and RESTART differ only in how many times
                    // GeneralInitialization_VersionNumber retries the revert.
                    GeneralInitialization_VersionNumber(ref sInputData, ref sOutputResp, WinConsoleFunctions.FUNCTION_START, ref strErrMsg);
                    break;

                case WinConsoleFunctions.FUNCTION_RESTART:
                    GeneralInitialization_VersionNumber(ref sInputData, ref sOutputResp, WinConsoleFunctions.FUNCTION_RESTART, ref strErrMsg);
                    break;

                case WinConsoleFunctions.FUNCTION_PC104_SERIALNO:
                    // Serial-number query preceded by a full revert to console mode. The value
                    // goes to the handler in objArrayData.
                    GetAllSerialNumbers(ref sInputData, ref sOutputResp, WinConsoleFunctions.FUNCTION_PC104_SERIALNO, ref strErrMsg);
                    break;

                case WinConsoleFunctions.FUNCTION_ALLVERSIONNO:
                    // Version query that re-syncs only when bConsoleMode is false.
                    GeneralInitialization_VersionNumber(ref sInputData, ref sOutputResp, WinConsoleFunctions.FUNCTION_ALLVERSIONNO, ref strErrMsg);
                    break;

                #region GET_LOGFILESONLY
                case WinConsoleFunctions.FUNCTION_GET_LOGFILESONLY:
                    bool bAllowInterrupts = false;
                    strErrMsg = "";
                    // bAllowInterrupts lands in GetLogBackup's verbose parameter. The interrupt
                    // flag is the shared field either way.
                    GetLogBackup(ref sInputData, ref sOutputResp, ref strErrMsg, bAllowInterrupts, true);
                    break;
                #endregion

                case WinConsoleFunctions.FUNCTION_GET_FULLBACKUP:
                    bool bAllowInterruptsf = false;
                    strErrMsg = "";
                    // Like the log backup, but the archive holds every file in the directory and
                    // is renamed locally with a timestamp.
                    GetFullBackup(ref sInputData, ref sOutputResp, ref strErrMsg, bAllowInterruptsf, true);
                    break;
                // Verify reports its result through the handler; the bState assigned here becomes
                // the method's return value.
                case WinConsoleFunctions.FUNCTION_VERIFY:
                    sOutputResp.eUserUpdateType = UserResponses.RESP_CONNECT;
                    sOutputResp.eFunctNo = WinConsoleFunctions.FUNCTION_VERIFY;
                    bInterrupt = false;
                    // The revert result becomes the method's return value and is reported through
                    // the handler as a connect.
                    bState = SendRevertToConsoleMode(ref sOutputResp, clsGlobalDefinitions.nVerifyIterations);
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    break;
                case WinConsoleFunctions.FUNCTION_VERIFY_ACCESS:
                    int nElapsedTime = 0;
                    sOutputResp.eUserUpdateType = UserResponses.RESP_CONNECT;
                    sOutputResp.eFunctNo = WinConsoleFunctions.FUNCTION_VERIFY;
                    bInterrupt = false;
                    // The iteration count is passed but not filled in, so nElapsedTime stays 0.
                    bState = SendRevertToConsoleMode_FindIter(ref sOutputResp, clsGlobalDefinitions.nVerifyIterations, ref nElapsedTime);
                    // Same as verify above, but using the variant of the revert that takes an
                    // iteration-count argument.
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    break;
                // Make and remove directory are accepted but do nothing, and the method returns
                // true for them.
                case WinConsoleFunctions.FUNCTION_MAKE_DIR:
                    break;
                case WinConsoleFunctions.FUNCTION_REMOVE_DIR: break;
                default:
                    // The cast logs the enum's numeric value, for example "Console: Unknown
                    // Function  <42>". bState false then becomes the return value.
                    strMsg = "Console: Unknown Function  <" + (int)sInputData.eFunctNo + ">";
                    objLogger.LogToFile(ref strMsg);
                    bState = false;
                    break;
            }
            return (bState);
        }

        /// <summary>
        /// Function to Put File on the Remote Dyno Controller
        /// </summary>
        /// <param name="strInputs"></param>
        /// <param name="eResp"></param>
        /// <param name="strErrMsg"></param>
        /// <returns></returns>
        public bool PutFile(String[] strInputs, ref FtErrReponses eResp, ref String strErrMsg, bool bVerbose, ref bool bInterrupt, bool bDefaultDir, String strTransferFileName)
        {
            bool bState;
            // PutFile builds its own upper-case PUT command. Only strInputs[1] is read from the
            // array, so strInputs[0] may be any word.
            String strCommand = "PUT";
            String strFilename;
            String strRcvData = "";
            // Acknowledge text the remote must send back before the file data goes out.
            String ReceiveData = new String(clsGlobalDefinitions.MESSAGE_RX_RECV_FILE_ACK);
            String strMsg1 = "";

            eResp = FtErrReponses.ERR_NONE;
            // Exactly two parts are required, for example {"put","A.CFG"}. Anything else is
            // refused before any file or port access.
            if (strInputs.Length != 2)
            {
                strErrMsg = " Invalid No of Arguments";
                objLogger.LogToFile(ref strErrMsg);
                eResp = FtErrReponses.ERR_INVALIDSYNTAX;
                return false;
            }

            // The source path always comes from the transfer directory, whatever bDefaultDir says.
            String strSourceFile = clsConfiguration.GetTransferDirectory() + "\\" + strInputs[1];

            if (System.IO.File.Exists(strSourceFile) == false)
            {
                strErrMsg = strInputs[1] + " does not exist. Aborting Transfer";
                // Logs strMsg1, which is empty at this point, not the error text.
                objLogger.LogToFile(ref strMsg1);
                // A missing local file ends with ERR_FILEDOESNOTEXIST before the port is touched.
                eResp = FtErrReponses.ERR_FILEDOESNOTEXIST;
                return false;
            }


            // GetFileName drops any folder part of the argument. A name ending in a path separator
            // gives an empty string, which is refused below.
            strFilename = System.IO.Path.GetFileName(strInputs[1]);
            if (strFilename.Length == 0)
            {
                strErrMsg = "Invalid Pathing Syntax";
                objLogger.LogToFile(ref strErrMsg);
                eResp = FtErrReponses.ERR_INVALIDSYNTAX;
                return false;
            }

            // Waits out any remaining remote output for up to 5 s so the acknowledge read below is
            // not mixed with older lines.
            FlushSerialData(5000);
            //Here we have to check if we can send over the real filename or a temporary filename
            //The remote host cannot handle Long File Names, only DOS based file names
            if ((strTransferFileName == null) || (strTransferFileName.Length == 0))
            {
                // Twelve characters is the longest 8.3 name, e.g. "ABCDEFGH.CFG"; longer names are
                // rejected unless a transfer name is given.
                if (strFilename.Length > 12)
                {
                    // For example, "LONGNAME01.CFG" is 14 characters long and is refused here with
                    // ERR_INVALIDSYNTAX.
                    strErrMsg = "Filename is not in the DOS Filename format (XXXXXXXX.YYY).";
                    objLogger.LogToFile(ref strErrMsg);
                    eResp = FtErrReponses.ERR_INVALIDSYNTAX;
                    return false;
                }
                // For A.CFG the command becomes "PUT A.CFG".
                strCommand += " " + strFilename;
            }
            else
            {
                // A supplied transfer name, such as the fixed temporary archive name used by the
                // zip and firmware uploads, is sent instead, and the length check is skipped.
                strCommand += " " + strTransferFileName;
            }
            // Waits one second for the acknowledge line.
            bState = SendGeneralString_WithResp(strCommand, ref strRcvData, 1000);
            if (bState == false)
            {
                strErrMsg = "Timeout has occured whilst Receiving Data. Check Communication Line.";
                objLogger.LogToFile(ref strErrMsg);
                // eFTResp carries the reason set by SendGeneralString_WithResp, so a timeout and
                // an empty command give different codes.
                eResp = eFTResp;
                return false;
            }
            objDump.DisplayHexDumpToConsole(strRcvData);
            // A prefix test, so extra text after the acknowledge is accepted.
            if (!strRcvData.StartsWith(ReceiveData))
            {
                strErrMsg = "An unexpected Message has been received";
                objLogger.LogToFile(ref strErrMsg);
                eResp = FtErrReponses.ERR_GENERAL;
                return false;
            }

            String strTransferFilename = "";
            // The data is read from the transfer directory under the real local name, even when
            // the remote receives it under strTransferFileName.
            strTransferFilename = clsConfiguration.GetTransferDirectory() + "\\" + strFilename;
            // DoSendFile receives eResp, strErrMsg and the interrupt flag by ref, so its failure
            // code, its message and any user interrupt reach the caller through them.
            bState = DoSendFile(strTransferFilename, ref eResp, ref strErrMsg, ref bInterrupt, bVerbose);

            // On a failed send, the remote is told with an "ERROR!" line plus the ack, and one
            // reply is consumed so the link stays in step; the original error code is kept unless
            // that reply times out.
            if (bState == false)
            {
                bool bErrState;
                FtErrReponses eRespErrCode = eResp;
                WriteLine("ERROR!" + strErrMsg);
                SendGeneralString_NoResp(clsGlobalDefinitions.MESSAGE_TX_FILE_ACK);
                String ReplyData = "";
                // The remote's answer to the error report is read with a 2000 ms limit. Its text
                // is not inspected, only whether it arrived.
                bErrState = SerialComm_RecvData(ref ReplyData, 2000);
                if (bErrState == false)
                {
                    strErrMsg = "Timeout has occured whilst Receiving Data. Check Communication Line.";
                    objLogger.LogToFile(ref strErrMsg);
                    eResp = FtErrReponses.ERR_RCVTIMEOUT;
                    return false;
                }
                else
                {
                    eResp = eRespErrCode;
                    FlushSerialData(100);
                    return false;
                }

            }
            // Success is logged with the local name, even when the remote received the file under
            // a transfer name.
            strMsg1 = "Tx : Put File <" + strFilename + "> Successfully ...";
            objLogger.LogToFile(ref strMsg1);
            return true;
        }

        /// <summary>
        /// Function to Receive a file from Dyno
        /// </summary>
        /// <param name="strInputs"></param>
        /// <param name="strErrMsg"></param>
        /// <returns></returns>
        public bool GetFile(String[] strInputs, ref FtErrReponses eResp, ref String strErrMsg, ref bool bInterrupt, bool bVerbose, bool bDefaultDir)
        {
            // Delegates with bKeepInterim set to false, so a received file replaces the target and
            // any older copy becomes NAME.bak.
            return GetFile(strInputs, ref eResp, ref strErrMsg, ref bInterrupt, bVerbose, bDefaultDir, false);
        }

        /// <summary>
        /// Receives a file the remote has already agreed to send (the caller has seen "Sending"),
        /// then moves it into place; with bKeepInterim it copies a "View_" file instead and leaves
        /// the target untouched.
        /// </summary>
        public bool GetFile(String[] strInputs, ref FtErrReponses eResp, ref String strErrMsg, ref bool bInterrupt, bool bVerbose, bool bDefaultDir, bool bKeepInterim)
        {
            // Every get goes through here after the caller has sent its request and seen the
            // reply. This method only receives, acknowledges and places the file.
            objLogger.LogToFileNew("Getting File");
            try
            {

                String strFilename1;
                String strInterimTransferFilename;
                String strDestinationFile;
                String strBackUpFile;


                // Argument errors return false without setting eResp, which keeps whatever value
                // the caller passed in.
                if (strInputs.Length != 2)
                {
                    strErrMsg = " Invalid No of Arguments";
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }

                strDestinationFile = "";
                strInterimTransferFilename = "";
                strBackUpFile = "";

                // GetFileName reduces a path to its last part, so "SUB\A.CFG" is stored locally as
                // A.CFG.
                strFilename1 = System.IO.Path.GetFileName(strInputs[1]);
                if (strFilename1.Length == 0)
                {
                    strErrMsg = "Invalid Pathing Syntax";
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }
                // The data goes into the interim transfer file; it is moved or copied to its final
                // name only after a full receive.
                if (DoRecvFileMulti(ref eResp, ref strErrMsg, ref bInterrupt, bVerbose) == false)
                {
                    // A size error on this path means the remote could not read the named path, so
                    // it is reported as a syntax problem.
                    if (eResp == FtErrReponses.ERR_INVALIDFILESIZE)
                    {
                        strErrMsg = "Invalid Directory Syntax";
                    }
                    // The message is logged whichever error branch follows.
                    objLogger.LogToFile(ref strErrMsg);
                    // On a user interrupt the remote is sent "ERROR!" so it stops sending;
                    // otherwise one error line from the remote is expected and consumed.
                    if (bInterrupt)
                    {
                        // The error line tells the remote to stop. The drain that follows is given
                        // 500 and 3000 as its limits.
                        WriteLine("ERROR!" + strErrMsg);
                        FlushSerialData_UntilEmpty(500, 3000);
                    }
                    else
                    {
                        FlushSerialData_UntilEmpty(250, 3000);
                        List<String> lpRcvData = new List<String>();
                        int receivedLength = 0;
                        // The remote's error reply is collected with a 2000 ms limit. Only its
                        // arrival matters; the lines are not examined.
                        if (SerialComm_RecvData(ref lpRcvData, 2000, ref receivedLength) == false)
                        {
                            strErrMsg = "Did not Receive the 'Error! from Dyno.";
                            objLogger.LogToFile(ref strErrMsg);
                            FlushSerialData(100);
                            return false;
                        }
                    }
                    // Returns false in all these cases. eResp keeps the code that DoRecvFileMulti
                    // set, and the caller decides how to report it.
                    return false;
                }
                // Acknowledges the completed transfer so the remote returns to its prompt.
                SendGeneralString_NoResp(clsGlobalDefinitions.MESSAGE_TX_FILE_ACK);

                //Place file into the correct directory

                if (bDefaultDir || (strInputs.Length < 3))
                {
                    // Default placement: the target is TransferDirectory\NAME, the received data
                    // waits in the interim file named by clsConfiguration, and the backup is
                    // TransferDirectory\NAME.bak.
                    strDestinationFile = "";
                    strDestinationFile = clsConfiguration.GetTransferDirectory() + "\\" + strFilename1;
                    strInterimTransferFilename = clsConfiguration.GetInterimTransferFile();
                    strBackUpFile = strDestinationFile + ".bak";
                }
                else
                {
                    String strDirectoryPath, strDstFilename;
                    strDirectoryPath = System.IO.Path.GetDirectoryName(strInputs[2]);
                    strDstFilename = System.IO.Path.GetFileName(strInputs[2]);
                    if (strDirectoryPath.Length == 0 && strDstFilename.Length == 0)
                    {
                        strErrMsg = "Invalid Command Line Syntax";
                        objLogger.LogToFile(ref strErrMsg);
                        return false;
                    }
                    if (strDirectoryPath.Length == 0)
                    {
                        strDestinationFile = strDstFilename;
                    }
                    else if (strDstFilename.Length == 0)
                    {
                        strDestinationFile = strDirectoryPath + "\\" + strFilename1;
                    }
                    else
                    {
                        strDestinationFile = strDirectoryPath + "\\" + strDstFilename;
                    }
                    // In this branch the backup name comes from the bare file name, so it is
                    // created in the current directory, not next to the target.
                    strBackUpFile = strDstFilename + ".bak";
                }

                // An existing target that the new file replaces is kept as NAME.bak, replacing an
                // older backup; view keeps the interim file and leaves the target alone.
                if (bKeepInterim == false && System.IO.File.Exists(strDestinationFile))
                {
                    // File.Delete does nothing when the backup does not exist, so the first
                    // replacement needs no existing .bak file.
                    System.IO.File.Delete(strBackUpFile);
                    // File.Move throws when its target exists, which is why the old backup is
                    // removed first.
                    System.IO.File.Move(strDestinationFile, strBackUpFile);
                }
                if (bKeepInterim == false)
                {
                    // After this move the interim file no longer exists under its own name.
                    System.IO.File.Move(strInterimTransferFilename, strDestinationFile);
                }
                else
                {
                    // output1 is computed and not used.
                    String output1 = System.IO.Path.GetFullPath(strDestinationFile);
                    // The view copy goes beside the target, for example
                    // TransferDirectory\View_NAME. Copy with overwrite set to true replaces an
                    // earlier view copy, and the interim file stays in place.
                    String strDirectoryPath = System.IO.Path.GetDirectoryName(strDestinationFile);
                    String strViewFilename = strDirectoryPath + "\\View_" + strFilename1;
                    System.IO.File.Copy(strInterimTransferFilename, strViewFilename, true);
                }
                return true;
            }
            catch (Exception e)
            {
                // File-system exceptions, such as a locked target, end here with false. eResp
                // keeps the value the receive left.
                strErrMsg = "FTRecvFile: Error :" + e.Message;
                objLogger.LogToFile(ref strErrMsg);
                return (false);
            }
        }


        /// <summary>
        /// Requests a directory listing for strArgs (space-prefixed, or empty for the current
        /// directory); the remote sends the listing with the file-transfer protocol, not as plain
        /// reply lines.
        /// </summary>
        private bool PerformDirCommand(ref sUserInput sInputData, ref sUserProcessInfo sOutputResp, ref String strArgs, ref string strErrMsg, bool bVerbose, bool bDefaultDir)
        {
            // Upper-case DIR, followed directly by strArgs, which must be empty or start with a
            // space.
            String strCommanddir = "DIR";
            String lpRcvDatabdir = "";
            String strTemp = "";
            if (bConsoleMode == false)
            {
                strErrMsg = "Dyno Application Running. Please revert to Console Mode";
                objLogger.LogToFile(ref strErrMsg);
                sOutputResp.eResponseCode = FtErrReponses.ERR_NOTINCONSOLEMODE;
                sOutputResp.strStatusMsg = strErrMsg;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }
            // Two flushes before the command: the port-level SerialFlushData, then the timed drain
            // given 250 and 3000 as its limits.
            objPort.SerialFlushData();
            FlushSerialData_UntilEmpty(250, 3000);
            strCommanddir += strArgs;
            strTemp = "TX Data: <--" + strCommanddir + "-->";
            objLogger.LogToFile(ref strTemp);
            Console.WriteLine(strTemp);
            strErrMsg = "";
            // Long 10 s wait, since a big directory may take a while before the first reply line.
            bool bState = SendGeneralString_WithResp(strCommanddir, ref lpRcvDatabdir, 10000);
            // Any send or reply failure within 10 s is reported with a timeout message and the
            // code from eFTResp.
            if (bState == false)
            {
                strErrMsg = "Timeout has occured Whilst Receiving Data";
                objLogger.LogToFile(ref strErrMsg);
                FlushSerialData(100);
                sOutputResp.eResponseCode = eFTResp;
                sOutputResp.strStatusMsg = strErrMsg;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }
            bool bIsProcessed = false;
            String strRecvErrMsg = "";
            const Boolean IsVerbose = false;
            FtErrReponses eResp = FtErrReponses.ERR_NONE;
            // bIsProcessed is a local in the interrupt slot, so the user's interrupt flag cannot
            // stop a listing.
            bState = DoRecvFileMulti(ref eResp, ref strRecvErrMsg, ref bIsProcessed, IsVerbose);
            // The listing arrives through the same multi-part receive that a file get uses.
            if (bState == false)
            {
                if (eResp == FtErrReponses.ERR_INVALIDFILESIZE)
                {
                    strRecvErrMsg = "Invalid Directory Syntax";
                    objLogger.LogToFile(ref strRecvErrMsg);
                    sOutputResp.strStatusMsg = strRecvErrMsg;
                }
                else
                {
                    sOutputResp.strStatusMsg = strRecvErrMsg;
                }
                // Tells the remote the transfer failed and acks it so the remote returns to the
                // prompt; the response code is still ERR_NONE with the error given only as text.
                WriteLine("ERROR!" + strRecvErrMsg);
                SendGeneralString_NoResp(clsGlobalDefinitions.MESSAGE_TX_FILE_ACK);
                FlushSerialData(100);
                sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }
            // After a good listing the acknowledge lets the remote return to its prompt. Nothing
            // from the listing is added to objArrayData here.
            SendGeneralString_NoResp(clsGlobalDefinitions.MESSAGE_TX_FILE_ACK);
            sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
            sOutputResp.strStatusMsg = "";
            sInputData.ClassFunctionHandler.Invoke(sOutputResp);
            return (true);
        }

        /// <summary>
        /// Sends "ren OLD NEW" without waiting for a reply; true means only that the line was sent.
        /// </summary>
        public bool RenameFile(String[] strInputs, ref String strErrMsg, bool bVerbose, bool bDefaultDir)
        {
            String strCommand;
            if (bConsoleMode == false)
            {
                strErrMsg = "Dyno Application Running. Please revert to Console Mode";
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
            // Exactly three parts are required: the command word, the old name and the new name.
            if (strInputs.Length != 3)
            {
                strErrMsg = " Invalid No of Arguments";
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
            // The command word is taken from strInputs[0] as typed, so {"ren","A.CFG","B.CFG"}
            // sends "ren A.CFG B.CFG".
            strCommand = strInputs[0];
            for (int i = 1; i < strInputs.Length; i++)
            {
                strCommand += " " + strInputs[i];
            }
            SendGeneralString_NoResp(strCommand);
            return true;
        }

        /// <summary>
        /// Sends "del NAME" without a reply; true means only that the line was sent.
        /// </summary>
        public bool DeleteFile(String strFilename, ref String strErrMsg, bool bVerbose, bool bDefaultDir)
        {
            // Lower-case del command, sent with one file name; no reply is read.
            const string MESSAGE_TX_DELETE = "del";
            String strCommand = MESSAGE_TX_DELETE;
            if (bConsoleMode == false)
            {
                strErrMsg = "Dyno Application Running. Please revert to Console Mode";
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
            // A null name is not caught here; only the empty string is rejected.
            if (strFilename == "")
            {
                strErrMsg = " Invalid No of Arguments";
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
            // For TempFile.$FT this sends "del TempFile.$FT".
            strCommand += " " + strFilename;

            SendGeneralString_NoResp(strCommand);
            return true;
        }

        /// <summary>
        /// Array form: expects {command, file name} and rebuilds "del NAME" from the second part,
        /// whatever the first part holds.
        /// </summary>
        public bool DeleteFile(String[] strInputs, ref String strErrMsg, bool bVerbose, bool bDefaultDir)
        {
            const string MESSAGE_TX_DELETE = "del";
            String strCommand = MESSAGE_TX_DELETE;
            if (bConsoleMode == false)
            {
                strErrMsg = "Dyno Application Running. Please revert to Console Mode";
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
            // Exactly two parts are required. The loop below then runs once and appends only
            // strInputs[1].
            if (strInputs.Length != 2)
            {
                strErrMsg = " Invalid No of Arguments";
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
            for (int i = 1; i < strInputs.Length; i++)
            {
                strCommand += " " + strInputs[i];
            }

            SendGeneralString_NoResp(strCommand);
            return true;
        }

        #region PutUnZipFile
        /// <summary>
        /// PutUnZipFile
        /// </summary>
        /// <param name="sInputData"></param>
        /// <param name="sOutputResp"></param>
        /// <param name="strErrMsg"></param>
        /// <param name="bVerbose"></param>
        /// <param name="bDefaultDir"></param>
        /// <returns></returns>
        public bool PutUnZipFile(ref sUserInput sInputData, ref sUserProcessInfo sOutputResp, ref String strErrMsg, bool bVerbose, bool bDefaultDir)
        {
            // Uploads an archive under a fixed temporary name, then has the remote unpack it.
            // Every outcome is reported through the handler.
            bool bState;
            String strMsg1 = "";
            sOutputResp.eUserUpdateType = UserResponses.RESP_PUTZIPFILE;
            if (bConsoleMode == false)
            {
                strErrMsg = "Dyno Application Running. Please revert to Console Mode";
                objLogger.LogToFile(ref strErrMsg);
                sOutputResp.eResponseCode = FtErrReponses.ERR_NOTINCONSOLEMODE;
                // strMsg1 is still empty here, so the status text is blank; the reason is only in
                // strErrMsg.
                sOutputResp.strStatusMsg = strMsg1;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }
            // Exactly two parts are required: the command and the local archive name in the
            // transfer directory.
            if (sInputData.strParts.Length != 2)
            {
                strErrMsg = " Invalid No of Arguments";
                objLogger.LogToFile(ref strErrMsg);
                sOutputResp.eResponseCode = FtErrReponses.ERR_INVALIDSYNTAX;
                sOutputResp.strStatusMsg = strErrMsg;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }
            String strMsgps = "";
            strMsg1 = "Sending Zip File : " + sInputData.strParts[1];
            objLogger.LogToFile(ref strMsg1);
            FtErrReponses eCode = FtErrReponses.ERR_NONE;
            // The shared field is cleared and then passed by ref, so an interrupt during the
            // upload is visible here after PutFile returns.
            bInterrupt = false;
            // A fixed transfer name lifts the 8.3 limit on the local file name for this upload.
            bState = PutFile(sInputData.strParts, ref eCode, ref strMsgps, bVerbose, ref bInterrupt, true, "TempFile.$FT");
            if (bState == false)
            {
                objLogger.LogToFile(ref strMsgps);

                if (bInterrupt == true)
                {
                    sOutputResp.eResponseCode = FtErrReponses.ERR_USERINTERRUPTED;
                }
                else
                {
                    sOutputResp.eResponseCode = eCode;
                }
                sOutputResp.strStatusMsg = strMsgps;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }
            // The unpack command names the same fixed temporary archive given to PutFile above as
            // the transfer name.
            String strAction = "PKUNZIP -o TempFile.$FT";
            // The string overload of PerformRunCommand does not call the handler, so failure is
            // reported from here with ERR_RUNCOMMAND.
            bState = PerformRunCommand(strAction);
            if (bState == false)
            {
                strErrMsg = "Error : Unable to Run Command" + strAction;
                objLogger.LogToFile(ref strErrMsg);
                sOutputResp.eResponseCode = FtErrReponses.ERR_RUNCOMMAND;
                sOutputResp.strStatusMsg = strErrMsg;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }
            // Unlike the firmware upgrade, the temporary archive is left on the remote after
            // unpacking.
            strMsg1 = "Filename " + sInputData.strParts[1] + " has been unzipped successfully";
            objLogger.LogToFile(ref strMsg1);
            sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
            sOutputResp.strStatusMsg = strMsg1;
            sInputData.ClassFunctionHandler.Invoke(sOutputResp);
            return true;
        }
        #endregion

        #region PerformFirmwareUpgrade
        /// <summary>
        /// PerformFirmwareUpgrade
        /// </summary>
        /// <param name="sInputData"></param>
        /// <param name="sOutputResp"></param>
        /// <param name="strErrMsg"></param>
        /// <param name="bVerbose"></param>
        /// <param name="bDefaultDir"></param>
        /// <returns></returns>
        public bool PerformFirmwareUpgrade(ref sUserInput sInputData, ref sUserProcessInfo sOutputResp, ref String strErrMsg, bool bVerbose, bool bDefaultDir)
        {
            bool bState;
            String strMsg1 = "";
            // Same sequence as PutUnZipFile, reported with RESP_PERFORMFIRMWAREUPGRADE, plus
            // removal of the temporary archive afterwards.
            sOutputResp.eUserUpdateType = UserResponses.RESP_PERFORMFIRMWAREUPGRADE;
            if (bConsoleMode == false)
            {
                strErrMsg = "Dyno Application Running. Please revert to Console Mode";
                objLogger.LogToFile(ref strErrMsg);
                sOutputResp.eResponseCode = FtErrReponses.ERR_NOTINCONSOLEMODE;
                sOutputResp.strStatusMsg = strMsg1;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }
            if (sInputData.strParts.Length != 2)
            {
                strErrMsg = " Invalid No of Arguments";
                objLogger.LogToFile(ref strErrMsg);
                sOutputResp.eResponseCode = FtErrReponses.ERR_INVALIDSYNTAX;
                sOutputResp.strStatusMsg = strErrMsg;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }
            String strMsgps = "";
            strMsg1 = "Sending Zip File : " + sInputData.strParts[1];
            objLogger.LogToFile(ref strMsg1);
            FtErrReponses eCode = FtErrReponses.ERR_NONE;
            bInterrupt = false;
            // The fixed transfer name lets a local file whose name is longer than twelve
            // characters be sent.
            bState = PutFile(sInputData.strParts, ref eCode, ref strMsgps, bVerbose, ref bInterrupt, true, "TempFile.$FT");
            if (bState == false)
            {
                objLogger.LogToFile(ref strMsgps);

                if (bInterrupt == true)
                {
                    sOutputResp.eResponseCode = FtErrReponses.ERR_USERINTERRUPTED;
                }
                else
                {
                    sOutputResp.eResponseCode = eCode;
                }
                sOutputResp.strStatusMsg = strMsgps;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }
            String strAction = "PKUNZIP -o TempFile.$FT";
            bState = PerformRunCommand(strAction);
            if (bState == false)
            {
                strErrMsg = "Error : Unable to Run Command" + strAction;
                objLogger.LogToFile(ref strErrMsg);
                sOutputResp.eResponseCode = FtErrReponses.ERR_RUNCOMMAND;
                sOutputResp.strStatusMsg = strErrMsg;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }
            //After Successful Upgrade remove the temporary file on Dyno
            DeleteFile("TempFile.$FT", ref strErrMsg, false, true);
            // The delete's result is not checked, so a failed delete does not change the success
            // report.
            strMsg1 = "Firmware Upgrade Filename " + sInputData.strParts[1] + " has been ungraded successfully";
            objLogger.LogToFile(ref strMsg1);
            sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
            sOutputResp.strStatusMsg = strMsg1;
            sInputData.ClassFunctionHandler.Invoke(sOutputResp);
            return true;
        }
        #endregion

        #region GetLogBackup
        /// <summary>
        /// FUNCTION_GET_LOGFILESONLY
        /// </summary>
        /// <param name="sInputData"></param>
        /// <param name="sOutputResp"></param>
        /// <param name="strErrMsg"></param>
        /// <param name="bVerbose"></param>
        /// <param name="bDefaultDir"></param>
        /// <returns></returns>
        public bool GetLogBackup(ref sUserInput sInputData, ref sUserProcessInfo sOutputResp, ref String strErrMsg, bool bVerbose, bool bDefaultDir)
        {
            // Single-space delimiter used to turn "get NAME" into a two-part argument array.
            char[] delimiter1 = { ' ' };

            bool bState;
            String strMsgCurr = "";
            String strMsg1 = "";

            // One update type for the whole backup; only the status and code change between
            // reports.
            sOutputResp.eUserUpdateType = UserResponses.RESP_GET_LOGFILESONLY;
            if (bConsoleMode == false)
            {
                strErrMsg = "Dyno Application Running. Please revert to Console Mode";
                objLogger.LogToFile(ref strErrMsg);
                sOutputResp.eResponseCode = FtErrReponses.ERR_NOTINCONSOLEMODE;
                sOutputResp.strStatusMsg = strMsgCurr;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }
            // The cd is sent without waiting, so the PKZIP run that follows relies on the remote
            // having handled it first.
            String strAction = "cd C:\\DYNO";
            //Dump the files into the C:\DYNO Directory
            bState = SendGeneralString_NoResp(strAction);
            // Only a failed write of the cd line lands here. Whether the remote accepted the
            // directory change is not checked.
            if (bState == false)
            {
                strMsgCurr = " Arguments have unknown syntax or specification unknown";
                objLogger.LogToFile(ref strMsgCurr);
                sOutputResp.eResponseCode = FtErrReponses.ERR_INVALIDSYNTAX;
                sOutputResp.strStatusMsg = strMsgCurr;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }

            bInterrupt = false;
            // The archive name is used in turn by the zip, get and delete steps.
            String strName = "LogFiles.zip";
            // Builds the zip command that packs all .log files into LogFiles.zip, run in the
            // directory chosen by the cd above.
            strAction = "PKZIP " + strName + " *.log";
            // Waits up to 15 s for the run acknowledgement, so a zip that takes longer than that
            // is reported as failed.
            bState = PerformRunCommand(strAction);
            if (bState == false)
            {
                strErrMsg = "Error : Unable to Run Command ( " + strAction + " )";
                objLogger.LogToFile(ref strErrMsg);
                sOutputResp.eResponseCode = FtErrReponses.ERR_RUNCOMMAND;
                sOutputResp.strStatusMsg = strErrMsg;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }
            strMsgCurr = "Zipped Log Files Successfully";
            objLogger.LogToFile(ref strMsgCurr);

            // Interrupt can be seen here only if another thread set it while PKZIP ran; the zip
            // then is removed on the remote instead of fetched.
            if (bInterrupt == true)
            {
                // The interrupt is reported first and then the remote archive is deleted. Both
                // exits from this block return false.
                sOutputResp.eResponseCode = FtErrReponses.ERR_USERINTERRUPTED;
                sOutputResp.strStatusMsg = "The Selection or Operation has been Interrupted by User.";
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                // Built as "get NAME" only to split into a two-part array; DeleteFile uses just
                // the second part.
                strAction = "get " + strName;
                string[] strDelTemp = strAction.Split(delimiter1, System.StringSplitOptions.RemoveEmptyEntries);
                bState = DeleteFile(strDelTemp, ref strErrMsg, true, true);
                if (bState == false)
                {
                    sOutputResp.eResponseCode = FtErrReponses.ERR_GENERAL;
                    sOutputResp.strStatusMsg = "Failure to Delete File. Check Syntax";
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    return false;
                }
                return false;
            }
            String strRcvData = "";
            strAction = "get " + strName;
            FlushSerialData_UntilEmpty(250, 3000);
            // Waits 1000 ms for the remote to announce the transfer with its Sending line.
            bState = SendGeneralString_WithResp(strAction, ref strRcvData, 1000);
            // A failed get request reports to the handler but does not return; the empty reply
            // then fails the "Sending" check below and returns false.
            if (bState == false)
            {
                // strMsgCurr still holds the zip success text, so this report shows that text
                // together with the failure code.
                sOutputResp.eResponseCode = eFTResp;
                sOutputResp.strStatusMsg = strMsgCurr;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
            }
            if (strRcvData.StartsWith("Sending") != true)
            {
                sOutputResp.eResponseCode = FtErrReponses.ERR_GENERAL;
                if (strRcvData.StartsWith("ERROR!"))
                {
                    sOutputResp.strStatusMsg = strRcvData;
                }
                else
                {
                    sOutputResp.strStatusMsg = "An unexpected Message has been received";
                }
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                FlushSerialData_UntilEmpty(250, 3000);
                return false;
            }

            String strTemp1 = "";
            // Splitting "get LogFiles.zip" gives {"get","LogFiles.zip"}, which is used for GetFile
            // and for the delete below.
            string[] strTemp = strAction.Split(delimiter1, System.StringSplitOptions.RemoveEmptyEntries);
            FtErrReponses eCode = FtErrReponses.ERR_NONE;

            // bVerbose is the caller's flag and bDefaultDir is forced to true, so the archive
            // lands in the transfer directory.
            bState = GetFile(strTemp, ref eCode, ref strTemp1, ref bInterrupt, bVerbose, true);
            if (bState == false)
            {
                if (bInterrupt == true)
                {
                    sOutputResp.eResponseCode = FtErrReponses.ERR_USERINTERRUPTED;
                }
                else
                {
                    sOutputResp.eResponseCode = eCode;
                }
                sOutputResp.strStatusMsg = strTemp1;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }

            //Delete File now
            bState = DeleteFile(strTemp, ref strErrMsg, true, true);
            // The remote archive is removed only after the local copy is in place. DeleteFile
            // checks only console mode and the part count before it sends.
            if (bState == false)
            {
                sOutputResp.eResponseCode = FtErrReponses.ERR_GENERAL;
                sOutputResp.strStatusMsg = "Failure to Delete File. Check Syntax";
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }

            sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
            sOutputResp.strStatusMsg = ClsDownLoadHolder.GlobalProgressMsg;
            sOutputResp.eUserUpdateType = UserResponses.RESP_GET_LOGFILESONLY;
            // strTemp[1] is LogFiles.zip.
            strMsg1 = "Filename " + strTemp[1] + " has been retrieved successfully";
            objLogger.LogToFile(ref strMsg1);
            sInputData.ClassFunctionHandler.Invoke(sOutputResp);
            return true;
        }
        #endregion

        #region GetFullBackup
        /// <summary>
        /// FUNCTION_GET_FULLBACKUP
        /// </summary>
        /// <param name="sInputData"></param>
        /// <param name="sOutputResp"></param>
        /// <param name="strErrMsg"></param>
        /// <param name="bVerbose"></param>
        /// <param name="bDefaultDir"></param>
        /// <returns></returns>
        public bool GetFullBackup(ref sUserInput sInputData, ref sUserProcessInfo sOutputResp, ref String strErrMsg, bool bVerbose, bool bDefaultDir)
        {
            bool bState;
            String strMsg = "";
            String strMsg1 = "";
            char[] delimiter1 = { ' ' };

            // Same steps as GetLogBackup, but every file is zipped and the local archive is
            // renamed with a timestamp at the end.
            sOutputResp.eUserUpdateType = UserResponses.RESP_GET_FULLBACKUP;
            if (bConsoleMode == false)
            {
                strErrMsg = "Dyno Application Running. Please revert to Console Mode";
                objLogger.LogToFile(ref strErrMsg);
                sOutputResp.eResponseCode = FtErrReponses.ERR_NOTINCONSOLEMODE;
                sOutputResp.strStatusMsg = strMsg;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }
            String strAction = "cd C:\\DYNO";
            //Dump the files into the C:\DYNO Directory
            bState = SendGeneralString_NoResp(strAction);
            if (bState == false)
            {
                strMsg = " Arguments have unknown syntax or specification unknown";
                objLogger.LogToFile(ref strMsg);
                sOutputResp.eResponseCode = FtErrReponses.ERR_INVALIDSYNTAX;
                sOutputResp.strStatusMsg = strMsg;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }

            bInterrupt = false;
            string strP = "Fullback";
            string strName = strP + ".zip";
            // Packs every file in the directory into Fullback.zip.
            strAction = "PKZIP " + strName + " *.*";
            bState = PerformRunCommand(strAction);
            if (bState == false)
            {
                strErrMsg = "Error : Unable to Run Command ( " + strAction + " )";
                objLogger.LogToFile(ref strErrMsg);
                sOutputResp.eResponseCode = FtErrReponses.ERR_RUNCOMMAND;
                sOutputResp.strStatusMsg = strErrMsg;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }
            strMsg = "Zipped all Dyno Files Successfully";
            objLogger.LogToFile(ref strMsg);

            // The flag was cleared just before the zip run, so a set value here arrived during
            // that run. The remote archive is then deleted instead of fetched.
            if (bInterrupt == true)
            {
                sOutputResp.eResponseCode = FtErrReponses.ERR_USERINTERRUPTED;
                sOutputResp.strStatusMsg = "The Selection or Operation has been Interrupted by User.";
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                strAction = "get " + strName;
                string[] strDelTemp = strAction.Split(delimiter1, System.StringSplitOptions.RemoveEmptyEntries);
                bState = DeleteFile(strDelTemp, ref strErrMsg, true, true);
                if (bState == false)
                {
                    sOutputResp.eResponseCode = FtErrReponses.ERR_GENERAL;
                    sOutputResp.strStatusMsg = "Failure to Delete File. Check Syntax";
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    return false;
                }
                return false;
            }
            String strRcvData = "";
            strAction = "get " + strName;

            FlushSerialData_UntilEmpty(250, 3000);
            bState = SendGeneralString_WithResp(strAction, ref strRcvData, 1000);
            // Unlike the log backup, a failed get request returns at once here.
            if (bState == false)
            {
                sOutputResp.eResponseCode = eFTResp;
                // strMsg holds the zip success text at this point.
                sOutputResp.strStatusMsg = strMsg;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }
            if (strRcvData.StartsWith("Sending") != true)
            {
                sOutputResp.eResponseCode = FtErrReponses.ERR_GENERAL;
                if (strRcvData.StartsWith("ERROR!"))
                {
                    sOutputResp.strStatusMsg = strRcvData;
                }
                else
                {
                    sOutputResp.strStatusMsg = "An unexpected Message has been received";
                }
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                FlushSerialData_UntilEmpty(250, 3000);
                return false;
            }

            String strTemp1 = "";
            string[] strTemp = strAction.Split(delimiter1, System.StringSplitOptions.RemoveEmptyEntries);
            FtErrReponses eCode = FtErrReponses.ERR_NONE;

            // The archive is received into TransferDirectory\Fullback.zip, and the rename below
            // depends on that location.
            bState = GetFile(strTemp, ref eCode, ref strTemp1, ref bInterrupt, bVerbose, true);
            if (bState == false)
            {
                if (bInterrupt == true)
                {
                    sOutputResp.eResponseCode = FtErrReponses.ERR_USERINTERRUPTED;
                }
                else
                {
                    sOutputResp.eResponseCode = eCode;
                }
                sOutputResp.strStatusMsg = strTemp1;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }

            //Delete File now
            bState = DeleteFile(strTemp, ref strErrMsg, true, true);
            // As in the log backup, the remote archive is deleted only after the local copy
            // exists.
            if (bState == false)
            {
                sOutputResp.eResponseCode = FtErrReponses.ERR_GENERAL;
                sOutputResp.strStatusMsg = "Failure to Delete File. Check Syntax";
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }

            sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
            sOutputResp.strStatusMsg = ClsDownLoadHolder.GlobalProgressMsg;
            sOutputResp.eUserUpdateType = UserResponses.RESP_GET_FULLBACKUP;
            strMsg1 = "Filename " + strTemp[1] + " has been retrieved successfully";
            //RENAME FILE
            string strTempcurdate = System.DateTime.Now.ToString("_yyyyMMdd_HHmmss");
            String strZipWithDate = strP + strTempcurdate + ".zip";
            String strSource = clsConfiguration.GetTransferDirectory() + "\\" + strName;
            // Source and target are both in the transfer directory; only the name changes.
            String strTarget = clsConfiguration.GetTransferDirectory() + "\\" + strZipWithDate;
            // File.Move fails if the target exists, so a file with the same timestamp is deleted
            // first.
            if (System.IO.File.Exists(strTarget))
            {
                System.IO.File.Delete(strTarget);
                System.IO.File.Move(strSource, strTarget);

            }
            else
            {
                System.IO.File.Move(strSource, strTarget);
            }

            // The success message is logged after the rename and uses the plain archive name.
            objLogger.LogToFile(ref strMsg1);
            sInputData.ClassFunctionHandler.Invoke(sOutputResp);
            return true;
        }
        #endregion

        #region PerformRunCommand
        /// <summary>
        /// Runs a remote command and waits up to 15 s for the two-character acknowledgement; long
        /// jobs like zipping depend on that timeout.
        /// </summary>
        private bool PerformRunCommand(String strArgs)
        {
            String strCommand;
            String lpRcvDatab = "";
            String strMsg = "";

            // The run acknowledgement, compared with the first two characters of the reply below.
            String ReceiveData = new String(clsGlobalDefinitions.MESSAGE_RX_RUN_ACK);
            String ReceiveDataerr = new String(clsGlobalDefinitions.MESSAGE_RX_ERROR);

            if (bConsoleMode == false)
            {
                strMsg = "Dyno Application Running. Please revert to Console Mode";
                objLogger.LogToFile(ref strMsg);
                return false;
            }
            strCommand = new String(clsGlobalDefinitions.MESSAGE_TX_RUN);
            strCommand += " " + strArgs;
            // Allows 15 s for the remote to finish the command and answer.
            bool bStatus = SendGeneralString_WithResp(strCommand, ref lpRcvDatab, 15000);

            if (bStatus)
            {
                // Substring(0, 2) throws on a reply shorter than two characters.
                if (lpRcvDatab.Substring(0, 2) == ReceiveData)
                {
                    strMsg = "Run command : <" + strCommand + "> Executed successfully";
                    objLogger.LogToFile(ref strMsg);
                    return true;
                }
                else
                {
                    // An error-prefixed reply is logged with REMOTE in front, and any other
                    // unexpected text is logged as not OK.
                    if (lpRcvDatab.StartsWith(ReceiveDataerr))
                    {
                        // strErrMsg here is the inherited field, because this overload has no
                        // error parameter.
                        strErrMsg = "REMOTE " + lpRcvDatab;
                    }
                    else
                    {
                        strErrMsg = "Remote not Ok :" + lpRcvDatab;
                    }
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }
            }
            // A send or reply failure returns false, with eFTResp set by
            // SendGeneralString_WithResp and nothing logged here.
            return false;
        }

        /// <summary>
        /// PerformRunCommand
        /// </summary>
        /// <param name="sInputData"></param>
        /// <param name="sOutputResp"></param>
        /// <param name="strArgs"></param>
        /// <returns></returns>
        private bool PerformRunCommand(ref sUserInput sInputData, ref sUserProcessInfo sOutputResp, String strArgs)
        {
            String strCommand;
            String lpRcvDatab = "";
            String strMsg = "";

            String ReceiveData = new String(clsGlobalDefinitions.MESSAGE_RX_RUN_ACK);
            String ReceiveDataerr = new String(clsGlobalDefinitions.MESSAGE_RX_ERROR);
            // Handler version used by the FUNCTION_RUN_COMMAND case. Every outcome is reported
            // through the handler.
            sOutputResp.eUserUpdateType = UserResponses.RESP_RUN_COMMAND;
            if (bConsoleMode == false)
            {
                strErrMsg = "Dyno Application Running. Please revert to Console Mode";
                objLogger.LogToFile(ref strErrMsg);
                sOutputResp.eResponseCode = FtErrReponses.ERR_NOTINCONSOLEMODE;
                sOutputResp.strStatusMsg = strErrMsg;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }
            strCommand = new String(clsGlobalDefinitions.MESSAGE_TX_RUN);
            strCommand += " " + strArgs;
            bool bStatus;
            FtErrReponses eCode = FtErrReponses.ERR_NONE;
            bStatus = SendGeneralString_WithResp(strCommand, ref lpRcvDatab, 15000);

            if (bStatus)
            {
                if (lpRcvDatab.Substring(0, 2) == ReceiveData)
                {
                    strMsg = "Run command : <" + strCommand + "> Executed successfully";
                    objLogger.LogToFile(ref strMsg);
                    sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                    // Success calls the handler without changing strStatusMsg, so the record keeps
                    // the status it arrived with.
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    return true;
                }
                if (lpRcvDatab.StartsWith(ReceiveDataerr))
                {
                    strErrMsg = "REMOTE " + lpRcvDatab;
                }
                else
                {
                    strErrMsg = "Remote not Ok :" + lpRcvDatab;
                }
                objLogger.LogToFile(ref strErrMsg);
                // A refused run gives ERR_RUNCOMMAND and the remote's text with its REMOTE or
                // not-OK prefix.
                sOutputResp.eResponseCode = FtErrReponses.ERR_RUNCOMMAND;
                sOutputResp.strStatusMsg = strErrMsg;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;

            }
            // A send or reply failure lands here with a timeout message.
            sOutputResp.strStatusMsg = "Timeout has occured whilst Receiving Data. Check Communication Line.";
            sOutputResp.eResponseCode = eCode;
            sInputData.ClassFunctionHandler.Invoke(sOutputResp);
            return false;
        }
        #endregion


        /// <summary>
        /// ViewFile : Used to view a file from Dyno
        /// </summary>
        /// <param name="strInputs"></param>
        /// <param name="strErrMsg"></param>
        /// <returns></returns>
        private bool ViewFile(ref sUserInput sInputData, ref sUserProcessInfo sOutputResp, String[] strInputs, ref String strErrMsg)
        {
            try
            {
                // Lower-case get command word used to ask the remote for the file.
                const string MESSAGE_TX_YNC = "get";
                String strCommand;
                String lpRcvDatab = "";
                sOutputResp.eUserUpdateType = UserResponses.RESP_FILE_VIEW;

                if (bConsoleMode == false)
                {
                    strErrMsg = "Dyno Application Running. Please revert to Console Mode";
                    objLogger.LogToFile(ref strErrMsg);
                    sOutputResp.eResponseCode = FtErrReponses.ERR_NOTINCONSOLEMODE;
                    sOutputResp.strStatusMsg = strErrMsg;
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    return false;
                }
                if (strInputs.Length != 2)
                {
                    strErrMsg = " Invalid No of Arguments";
                    objLogger.LogToFile(ref strErrMsg);
                    sOutputResp.eResponseCode = FtErrReponses.ERR_INVALIDSYNTAX;
                    sOutputResp.strStatusMsg = strErrMsg;
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    return false;
                }
                // For {"view","A.CFG"} this sends "get A.CFG"; the first part is not used.
                strCommand = MESSAGE_TX_YNC + " " + strInputs[1];

                // The return value is not checked. A timeout leaves the reply empty, and the empty
                // reply then fails the Sending test.
                SendGeneralString_WithResp(strCommand, ref lpRcvDatab, 1000);
                if (lpRcvDatab.StartsWith("Sending") != true)
                {
                    sOutputResp.eResponseCode = FtErrReponses.ERR_GENERAL;
                    if (lpRcvDatab.StartsWith("ERROR!"))
                    {
                        sOutputResp.strStatusMsg = lpRcvDatab;
                    }
                    else
                    {
                        sOutputResp.strStatusMsg = "An unexpected Message has been received";
                    }
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    FlushSerialData_UntilEmpty(250, 3000);
                    return false;
                }

                //Receive the file from Dyno
                bInterrupt = false;
                bool bState;
                bool bVerbose = false;
                FtErrReponses eCode = FtErrReponses.ERR_NONE;
                // bKeepInterim true leaves the real target untouched and writes View_NAME for
                // display.
                bState = GetFile(strInputs, ref eCode, ref strErrMsg, ref bInterrupt, bVerbose, true, true);
                if (bState == false)
                {
                    strErrMsg = "Unable to Get File" + strInputs[1];
                    objLogger.LogToFile(ref strErrMsg);
                    sOutputResp.eResponseCode = eCode;
                    sOutputResp.strStatusMsg = strErrMsg;
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    return false;
                }

                // The path opened is the View_ copy that GetFile made beside the default target in
                // the transfer directory.
                String DataFile = clsConfiguration.GetTransferDirectory() + "\\" + "View_" + strInputs[1];
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.EnableRaisingEvents = false;
                process.StartInfo.FileName = "notepad";
                process.StartInfo.Arguments = "\"" + DataFile + "\"";
                // The path is wrapped in quotes so a name containing spaces stays one argument to
                // notepad.
                process.Start();
                // This blocks the worker thread, so no other command runs until Notepad closes.
                process.WaitForExit();
                // Only the View_ copy is deleted. The interim transfer file and any existing
                // target are left as they were.
                System.IO.File.Delete(DataFile);

                // Re-syncs after the pause, since the remote may have left console mode while the
                // user was viewing.
                if (AreWeInBinaryMode(ref strErrMsg) == false)
                {
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }
                // After a good re-sync, the text AreWeInBinaryMode left in strErrMsg becomes the
                // status.
                sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                sOutputResp.strStatusMsg = strErrMsg;
                // The file name goes into objArrayData so the handler can tell which file was
                // viewed.
                sOutputResp.objArrayData.Add(strInputs[1]);
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return true;

            }
            catch (Exception e)
            {
                strErrMsg = "ViewFile : " + e.Message;
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }

        }

        /// <summary>
        /// EditFile : Used to Edit  a file from Dyno
        /// </summary>
        /// <param name="strInputs"></param>
        /// <param name="strErrMsg"></param>
        /// <returns></returns>
        private bool EditFile(ref sUserInput sInputData, ref sUserProcessInfo sOutputResp, String[] strInputs, ref String strErrMsg)
        {
            try
            {
                const string MESSAGE_TX_YNC = "get";
                String strCommand;
                String lpRcvDatab = "";
                if (bConsoleMode == false)
                {
                    strErrMsg = "Dyno Application Running. Please revert to Console Mode";
                    objLogger.LogToFile(ref strErrMsg);
                    sOutputResp.eResponseCode = FtErrReponses.ERR_NOTINCONSOLEMODE;
                    sOutputResp.strStatusMsg = strErrMsg;
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    return false;
                }
                if (strInputs.Length != 2)
                {
                    strErrMsg = " Invalid No of Arguments";
                    objLogger.LogToFile(ref strErrMsg);
                    sOutputResp.eResponseCode = FtErrReponses.ERR_INVALIDSYNTAX;
                    sOutputResp.strStatusMsg = strErrMsg;
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    return false;
                }
                // For {"edit","A.CFG"} this sends "get A.CFG".
                strCommand = MESSAGE_TX_YNC + " " + strInputs[1];

                SendGeneralString_WithResp(strCommand, ref lpRcvDatab, 1000);
                if (lpRcvDatab.StartsWith("Sending") != true)
                {
                    sOutputResp.eResponseCode = FtErrReponses.ERR_GENERAL;
                    if (lpRcvDatab.StartsWith("ERROR!"))
                    {
                        sOutputResp.strStatusMsg = lpRcvDatab;
                    }
                    else
                    {
                        sOutputResp.strStatusMsg = "An unexpected Message has been received";
                    }
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    FlushSerialData_UntilEmpty(250, 3000);
                    return false;
                }

                //Receive the file from Dyno
                bInterrupt = false;
                bool bState;
                FtErrReponses eCode = FtErrReponses.ERR_NONE;
                bool bVerbose = false;
                // A normal get: the received file replaces TransferDirectory\NAME, and an older
                // local copy becomes NAME.bak.
                bState = GetFile(strInputs, ref eCode, ref strErrMsg, ref bInterrupt, bVerbose, true);
                if (bState == false)
                {
                    strErrMsg = "EditFile : Unable to Get File" + strInputs[1];
                    objLogger.LogToFile(ref strErrMsg);
                    sOutputResp.eResponseCode = eCode;
                    sOutputResp.strStatusMsg = strErrMsg;
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    return false;
                }
                //Open Notepad to Allow Modifications

                String DataFile = clsConfiguration.GetTransferDirectory() + "\\" + strInputs[1];
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.EnableRaisingEvents = false;
                process.StartInfo.FileName = "notepad";
                process.StartInfo.Arguments = "\"" + DataFile + "\"";
                process.Start();
                // WaitForExit blocks the worker until the editor closes.
                process.WaitForExit();

                // The link must be back in console mode before the put, because Notepad may have
                // stayed open a long time.
                if (AreWeInBinaryMode(ref strErrMsg) == false)
                {
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }
                // Reset again so the put starts with a clean code and a clear interrupt flag.
                eCode = FtErrReponses.ERR_NONE;
                bInterrupt = false;
                // The edited file goes back under its own name, so it must still fit the 8.3 limit
                // in PutFile.
                bState = PutFile(strInputs, ref eCode, ref strErrMsg, bVerbose, ref bInterrupt, true, null);

                if (bState == false)
                {
                    strErrMsg = "EditFile : Unable to Put File " + strInputs[1] + " : " + strErrMsg;
                    objLogger.LogToFile(ref strErrMsg);
                    if (bInterrupt)
                    {
                        sOutputResp.eResponseCode = FtErrReponses.ERR_USERINTERRUPTED;
                    }
                    else
                    {
                        // Every put failure other than an interrupt is reported as ERR_EDITFILE
                        // rather than with PutFile's own code.
                        sOutputResp.eResponseCode = FtErrReponses.ERR_EDITFILE;
                    }
                    sOutputResp.strStatusMsg = strErrMsg;
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    return false;
                }
                // The local copy is deleted only after a good upload, so a failed put leaves the
                // edited file in the transfer directory.
                System.IO.File.Delete(DataFile);

                sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                sOutputResp.strStatusMsg = strErrMsg;
                sOutputResp.objArrayData.Add(strInputs[1]);
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return true;

            }
            catch (Exception e)
            {
                strErrMsg = "EditFile : " + e.Message;
                objLogger.LogToFile(ref strErrMsg);
                // Unlike the view path, an exception here is reported through the handler as
                // ERR_GENERAL.
                sOutputResp.eResponseCode = FtErrReponses.ERR_GENERAL;
                sOutputResp.strStatusMsg = strErrMsg;
                sOutputResp.objArrayData.Add(strInputs[1]);
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }

        }

        /// <summary>
        /// ViewFiles: Terminal Functions for Viewing
        /// </summary>
        /// <param name="strInputs"></param>
        /// <param name="strErrMsg"></param>
        /// <returns></returns>
        private bool ViewFile(String[] strInputs, ref String strErrMsg)
        {
            try
            {

                // View without a handler: the get reply is not checked and a normal get is used,
                // so the downloaded file replaces the local copy of the same name.
                const string MESSAGE_TX_YNC = "get";
                String strCommand;
                String lpRcvDatab = "";
                if (bConsoleMode == false)
                {
                    strErrMsg = "Dyno Application Running. Please revert to Console Mode";
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }
                if (strInputs.Length != 2)
                {
                    strErrMsg = " Invalid No of Arguments";
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }
                strCommand = MESSAGE_TX_YNC + " " + strInputs[1];

                SendGeneralString_WithResp(strCommand, ref lpRcvDatab, 1000);
                //Receive the file from Dyno
                bInterrupt = false;
                bool bState;
                bool bVerbose = false;
                FtErrReponses eCode = FtErrReponses.ERR_NONE;
                // bKeepInterim is false through this overload, so an older local file is moved to
                // NAME.bak.
                bState = GetFile(strInputs, ref eCode, ref strErrMsg, ref bInterrupt, bVerbose, true);
                if (bState == false)
                {
                    strErrMsg = "Unable to Get File" + strInputs[1];
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }

                String DataFile = clsConfiguration.GetTransferDirectory() + "\\" + strInputs[1];
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.EnableRaisingEvents = false;
                process.StartInfo.FileName = "notepad";
                process.StartInfo.Arguments = "\"" + DataFile + "\"";
                process.StartInfo.CreateNoWindow = false;
                process.Start();
                process.WaitForExit();
                // Deletes the downloaded copy once the editor closes. A backup made by GetFile
                // remains as NAME.bak.
                System.IO.File.Delete(DataFile);
                return true;

            }
            catch (Exception e)
            {
                strErrMsg = "ViewFile : " + e.Message;
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
        }

        /// <summary>
        /// EditFile: Terminal Functions for file Editing
        /// </summary>
        /// <param name="strInputs"></param>
        /// <param name="strErrMsg"></param>
        /// <returns></returns>
        private bool EditFile(String[] strInputs, ref String strErrMsg)
        {
            // eCode is only passed through GetFile and PutFile. This overload reports through its
            // return value and strErrMsg.
            FtErrReponses eCode = FtErrReponses.ERR_NONE;
            try
            {
                const string MESSAGE_TX_YNC = "get";
                String strCommand;
                String lpRcvDatab = "";
                if (bConsoleMode == false)
                {
                    strErrMsg = "Dyno Application Running. Please revert to Console Mode";
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }
                if (strInputs.Length != 2)
                {
                    strErrMsg = " Invalid No of Arguments";
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }
                strCommand = MESSAGE_TX_YNC + " " + strInputs[1];

                SendGeneralString_WithResp(strCommand, ref lpRcvDatab, 1000);
                //Receive the file from Dyno
                bInterrupt = false;
                bool bState;
                bool bVerbose = false;
                bState = GetFile(strInputs, ref eCode, ref strErrMsg, ref bInterrupt, bVerbose, true);
                if (bState == false)
                {
                    strErrMsg = "EditFile : Unable to Get File" + strInputs[1];
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }
                //Open Notepad to Allow Modifications

                String DataFile = clsConfiguration.GetTransferDirectory() + "\\" + strInputs[1];
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.EnableRaisingEvents = false;
                process.StartInfo.FileName = "notepad";
                process.StartInfo.Arguments = "\"" + DataFile + "\"";
                process.Start();
                process.WaitForExit();

                // Re-syncs after the editor closes and before the upload.
                if (AreWeInBinaryMode(ref strErrMsg) == false)
                {
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }
                eCode = FtErrReponses.ERR_NONE;
                // bInterrupt is the shared field and is not cleared again before this put.
                bState = PutFile(strInputs, ref eCode, ref strErrMsg, bVerbose, ref bInterrupt, true, null);

                if (bState == false)
                {
                    strErrMsg = "EditFile : Unable to Put File " + strInputs[1] + " : " + strErrMsg;
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }
                // The local copy is deleted only after the upload succeeds.
                System.IO.File.Delete(DataFile);

                return true;

            }
            catch (Exception e)
            {
                strErrMsg = "EditFile : " + e.Message;
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }

        }

        /// <summary>
        /// Function to process general User Inputs
        /// </summary>
        /// <param name="objData"></param>
        public void ProcessUserInput(object objData)
        {
            // Receives the result of Monitor.Wait and later that of doParserPhaseTwo; only the
            // Wait result is tested.
            bool bProcessPending = true;
            // Holds the command most recently run. Its bInterruptable decides whether an interrupt
            // request sets bInterrupt directly.
            sUserInput UserInput = new sUserInput();
            string strLogMsg = "";
            // The argument is this instance, as passed by startUIServiceThread.
            if (objData == null)
            {
                strLogMsg = "ProcessUserInput : Null Pointer Passed";
                objLogger.LogToFile(ref strLogMsg);
                return;
            }
            clsWinSerialManager tSerialMgrThread = (clsWinSerialManager)objData;
            while (bContinueUIThread == true)
            {
                // Monitor.Wait releases this lock while waiting and takes it back before
                // returning. A pulse sent when the worker is not waiting is not remembered, so a
                // command posted during another command runs only after a later pulse.
                lock (objUIInputSignal)
                {
                    //Wait returns false if the wait timed out without a pulse
                    bProcessPending = Monitor.Wait(objUIInputSignal, 10000);
                    //Timed Out
                    if (bProcessPending == false)
                    {
                        // continue goes back to the loop test, so a cleared bContinueUIThread is
                        // noticed within 10 s even without a pulse.
                        continue;
                    }
                }
                // A stop request pulses the signal, so it is checked again after waking, before
                // any command runs.
                if (bContinueUIThread == false)
                {
                    break;
                }
                // FUNCTION_UNKNOWN marks an empty command slot, which is skipped.
                if (dataUserInput.eFunctNo == WinConsoleFunctions.FUNCTION_UNKNOWN)
                {
                    continue;
                }
                // An interrupt only sets the flag when the last command run allowed interrupts;
                // UserInput holds that last command.
                if (
                    (dataUserInput.eFunctNo == WinConsoleFunctions.FUNCTION_INTERRUPT) &&
                    (UserInput.bInterruptable)
                    )
                {
                    // The log names the command being stopped, taken from the last command run.
                    strLogMsg = "About Interrupt Current Function (" + UserInput.eFunctNo + ") .... ";
                    objLogger.LogToFile(ref strLogMsg);
                    // The running helpers read this flag, and commands clear it again when they
                    // start.
                    bInterrupt = true;
                }
                else
                {
                    // Commands run one at a time under mProcessRunning, so they never overlap on
                    // the serial line.
                    lock (mProcessRunning)
                    {
                        // An interrupt also reaches this branch when the last command was not
                        // interruptable. doParserPhaseTwo's FUNCTION_INTERRUPT case then sets the
                        // flag, and UserInput becomes the interrupt command.
                        UserInput = dataUserInput;
                        string strErrMsg = "";
                        // strErrMsg is local to this call, so doParserPhaseTwo's message is
                        // dropped once it returns.
                        bProcessPending = doParserPhaseTwo(ref UserInput, ref strErrMsg);
                    }
                }
            }
            // Logged once the loop ends, either through the stop check or through the loop
            // condition.
            strLogMsg = "Stopping User Interface Thread ...";
            objLogger.LogToFile(ref strLogMsg);
        }

        /// <summary>
        /// GetAllSerialNumbers_NoReturn, called internally by Initialisation only
        /// </summary>
        /// <param name="sInputData"></param>
        /// <param name="sOutputResp"></param>
        /// <param name="eFunct"></param>
        /// <param name="strErrMsg"></param>
        /// <returns></returns>
        private bool GetAllSerialNumbers_NoReturn(ref sUserInput sInputData, ref sUserProcessInfo sOutputResp, WinConsoleFunctions eFunct, ref String strErrMsg)
        {
            // Serial-number query with no revert first; start and version initialisation use it.
            String strCommand = new String(clsGlobalDefinitions.MESSAGE_TX_GETPC104SERIALNO);
            String strRcvDatab = "";
            // The update type and function number are set first, so every report below carries
            // them.
            sOutputResp.eUserUpdateType = UserResponses.RESP_SERIALNO;
            sOutputResp.eFunctNo = eFunct;
            // Waits one second for the reply.
            bool bStatus = SendGeneralString_WithResp(strCommand, ref strRcvDatab, 1000);
            if (bStatus == false)
            {
                sOutputResp.eResponseCode = eFTResp;
                // A failed query is reported with the code from eFTResp and a placeholder status
                // text.
                sOutputResp.strStatusMsg = "** Need to determine **";
                objLogger.LogToFile(ref sOutputResp.strStatusMsg);
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }

            // Any reply starting with ERROR! is handled here rather than parsed as a serial
            // number.
            if (strRcvDatab.StartsWith("ERROR!") == true)
            {
                // An older remote without this command is not an error; the stored serial number
                // then stays as it was.
                if (strRcvDatab.StartsWith("ERROR! :unknown command") == true)
                {
                    sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                    sOutputResp.strStatusMsg = "Version of FTHOST does not support the function";
                    strErrMsg = "Serial Number : <Old FTHOST Version Detected>";
                    objLogger.LogToFile(ref strErrMsg);
                    return true;
                }
                // Other remote errors report eFTResp, which is ERR_NONE after a received reply,
                // with the remote's text as the status.
                sOutputResp.eResponseCode = eFTResp;
                sOutputResp.strStatusMsg = strRcvDatab;
                objLogger.LogToFile(ref strRcvDatab);
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }

            char[] delimiter = { ' ' };
            // The reply is expected as "label value", two words split on spaces; the value is the
            // serial number.
            String[] strTemp = strRcvDatab.Split(delimiter, System.StringSplitOptions.RemoveEmptyEntries);
            // For example, "Serial X1" gives {"Serial","X1"} and stores X1. A reply of one word or
            // three words is reported as a syntax error.
            if (strTemp.Length != 2)
            {
                sOutputResp.eResponseCode = eFTResp;
                sOutputResp.strStatusMsg = "Serial Number Syntax Error :" + strRcvDatab;
                objLogger.LogToFile(ref sOutputResp.strStatusMsg);
                strRcvDatab = "";
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                // The syntax error is reported to the handler but still returns true, and
                // strPC104SerialNumber keeps its old value.
                return true;
            }

            // Only this path stores the serial number that DetermineIfTheCustomerGetsFromRemote
            // later reads.
            strPC104SerialNumber = strTemp[1];
            strErrMsg = "Serial Number : " + strTemp[1];
            objLogger.LogToFile(ref strErrMsg);
            return true;
        }

        /// <summary>
        /// GetAllSerialNumbers
        /// </summary>
        /// <param name="sInputData"></param>
        /// <param name="sOutputResp"></param>
        /// <param name="eFunct"></param>
        /// <param name="strErrMsg"></param>
        /// <returns></returns>
        private bool GetAllSerialNumbers(ref sUserInput sInputData, ref sUserProcessInfo sOutputResp, WinConsoleFunctions eFunct, ref String strErrMsg)
        {
            String strCommand = new String(clsGlobalDefinitions.MESSAGE_TX_GETPC104SERIALNO);
            String strRcvDatab = "";
            string strLogMsg = "";
            sOutputResp.eUserUpdateType = UserResponses.RESP_SERIALNO;
            sOutputResp.eFunctNo = eFunct;
            // Unlike the _NoReturn variant, this one first runs a full revert with
            // nVerifyIterations sync attempts and reports ERR_CONNECT if that fails.
            if (SendRevertToConsoleMode(ref strErrMsg, clsGlobalDefinitions.nVerifyIterations) == false)
            {
                sOutputResp.objArrayData.Add(strErrMsg);
                sOutputResp.eFunctNo = eFunct;
                sOutputResp.eResponseCode = FtErrReponses.ERR_CONNECT;
                sOutputResp.strStatusMsg = strErrMsg;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }

            // Waits 1000 ms for the reply after the revert.
            bool bStatus = SendGeneralString_WithResp(strCommand, ref strRcvDatab, 1000);
            if (bStatus == false)
            {
                sOutputResp.eResponseCode = eFTResp;
                sOutputResp.strStatusMsg = "** Need to determine **";
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }

            if (strRcvDatab.StartsWith("ERROR!") == true)
            {

                if (strRcvDatab.StartsWith("ERROR! :unknown command"))
                {
                    sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                    sOutputResp.strStatusMsg = "Version of FTHOST does not support the function";
                    strLogMsg = "Serial Number : <Old FTHOST Version Detected>";
                    objLogger.LogToFile(ref strLogMsg);
                    strRcvDatab = "";
                    // An empty entry is still added so the caller always finds one item for the
                    // serial number.
                    sOutputResp.objArrayData.Add(strRcvDatab);
                    // The old-version case reports ERR_NONE with an empty serial entry.
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    return true;
                }
                //Real error
                sOutputResp.eResponseCode = eFTResp;
                // As in _NoReturn, the remote's text becomes the status and the code is eFTResp.
                sOutputResp.strStatusMsg = strRcvDatab;
                objLogger.LogToFile(ref strRcvDatab);
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }

            char[] delimiter = { ' ' };
            String[] strTemp = strRcvDatab.Split(delimiter, System.StringSplitOptions.RemoveEmptyEntries);
            // Same two-word rule as the _NoReturn variant.
            if (strTemp.Length != 2)
            {
                sOutputResp.eResponseCode = eFTResp;
                sOutputResp.strStatusMsg = "Serial Number Syntax Error :" + strRcvDatab;
                objLogger.LogToFile(ref sOutputResp.strStatusMsg);
                strRcvDatab = "";
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return true;
            }
            // Only the value after the label goes to the handler. Unlike the _NoReturn variant,
            // strPC104SerialNumber is not updated.
            sOutputResp.objArrayData.Add(strTemp[1]);
            sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
            sInputData.ClassFunctionHandler.Invoke(sOutputResp);

            strLogMsg = strRcvDatab;
            objLogger.LogToFile(ref strLogMsg);
            return true;
        }

        /// <summary>
        /// Function to do Init of Serial Control Mgr, by Going to Console and Obtaining Version No of Dyno-FTHOST
        /// </summary>
        /// <param name="sInputData"></param>
        /// <param name="sOutputResp"></param>
        /// <param name="eFunct"></param>
        /// <param name="strErrMsg"></param>
        /// <returns></returns>
        private bool GeneralInitialization_VersionNumber(ref sUserInput sInputData, ref sUserProcessInfo sOutputResp, WinConsoleFunctions eFunct, ref String strErrMsg)
        {
            // Both version commands are built up front. The FILEVERSION reply is reported first,
            // then the DYNOVERSION reply.
            String strCommandFTVersionNo = new String(clsGlobalDefinitions.MESSAGE_TX_FILEVERSION);
            String strCommandDynoVersionNo = new String(clsGlobalDefinitions.MESSAGE_TX_DYNOVERSION);
            String lpRcvDatabVerFT = "";
            String lpRcvDatabVerFDyno = "";

            // START and RESTART revert the remote before querying. Any other function, such as
            // FUNCTION_ALLVERSIONNO, re-syncs only when bConsoleMode is false.
            if (
                (eFunct == WinConsoleFunctions.FUNCTION_START) ||
                (eFunct == WinConsoleFunctions.FUNCTION_RESTART)
                )
            {
                if (eFunct == WinConsoleFunctions.FUNCTION_START)
                {
                    sOutputResp.eUserUpdateType = UserResponses.RESP_START;
                    //To see prompt state at beginning and revert
                    if (SendRevertToConsoleMode(ref strErrMsg, clsGlobalDefinitions.nVerifyIterations) == false)
                    {
                        // A failed start revert reports ERR_CONNECT, with the port message from
                        // strErrMsg in both the list and the status.
                        sOutputResp.objArrayData.Add(strErrMsg);
                        sOutputResp.eFunctNo = eFunct;
                        sOutputResp.eResponseCode = FtErrReponses.ERR_CONNECT;
                        sOutputResp.strStatusMsg = strErrMsg;
                        sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                        return false;
                    }
                    // Short pause after sync before the first real command.
                    Thread.Sleep(500);
                    // The serial-number step's result is ignored. On some of its failure paths it
                    // calls the handler itself, before the version reports.
                    GetAllSerialNumbers_NoReturn(ref sInputData, ref sOutputResp, WinConsoleFunctions.FUNCTION_PC104_SERIALNO, ref strErrMsg);
                    // Restored because GetAllSerialNumbers_NoReturn set the type to RESP_SERIALNO.
                    sOutputResp.eUserUpdateType = UserResponses.RESP_START;
                }
                else
                {
                    sOutputResp.eUserUpdateType = UserResponses.RESP_START;
                    //Retry reverting to console mode a few times before giving up
                    int nTimeOutCount = 4;
                    int nTimeOuts = 0;
                    while (true)
                    {
                        if (SendRevertToConsoleMode(ref strErrMsg, clsGlobalDefinitions.nVerifyIterations) == true)
                        {
                            break;
                        }
                        nTimeOuts += 1;
                        objLogger.LogToFileNew("Restart Attempt No " + nTimeOuts.ToString());
                        // nTimeOuts counts from 1 to 5 and the fifth failure exceeds 4, so there
                        // are up to five revert calls with a 1000 ms pause between each pair.
                        if (nTimeOuts > nTimeOutCount)
                        {
                            sOutputResp.objArrayData.Add(strErrMsg);
                            sOutputResp.eFunctNo = eFunct;
                            sOutputResp.eResponseCode = FtErrReponses.ERR_CONNECT;
                            sOutputResp.strStatusMsg = strErrMsg;
                            sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                            return false;
                        }
                        Thread.Sleep(1000);
                    }
                    GetAllSerialNumbers_NoReturn(ref sInputData, ref sOutputResp, WinConsoleFunctions.FUNCTION_PC104_SERIALNO, ref strErrMsg);
                    sOutputResp.eUserUpdateType = UserResponses.RESP_START;
                }
            }
            else
            {
                sOutputResp.eUserUpdateType = UserResponses.RESP_VERSION;
                // All-versions only resyncs when the mode is unknown, since AreWeInBinaryMode also
                // tries a full revert.
                bool bInBinI = false;
                //Check if this has been done before
                if (bConsoleMode == false)
                {
                    // AreWeInBinaryMode first tries one sync and then a full revert. False means
                    // the remote could not be brought to the console.
                    bInBinI = AreWeInBinaryMode(ref strErrMsg);
                    if (bInBinI == false)
                    {
                        strErrMsg = "Dyno Application Running. Please revert to Console Mode";
                        objLogger.LogToFile(ref strErrMsg);
                        sOutputResp.objArrayData.Add(strErrMsg);
                        sOutputResp.eFunctNo = eFunct;
                        sOutputResp.eResponseCode = FtErrReponses.ERR_CONNECT;
                        sOutputResp.strStatusMsg = strErrMsg;
                        sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                        return false;
                    }
                }
                GetAllSerialNumbers_NoReturn(ref sInputData, ref sOutputResp, WinConsoleFunctions.FUNCTION_PC104_SERIALNO, ref strErrMsg);
                sOutputResp.eUserUpdateType = UserResponses.RESP_VERSION;
            }
            // Waits 2000 ms for the FILEVERSION reply.
            bool bStatus1 = SendGeneralString_WithResp(strCommandFTVersionNo, ref lpRcvDatabVerFT, 2000);

            // A failed version read reports eFTResp and returns false, so the DYNOVERSION query is
            // not sent.
            if (bStatus1 == false)
            {
                sOutputResp.eFunctNo = eFunct;
                sOutputResp.eResponseCode = eFTResp;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }
            // Drops the first word of the reply, e.g. "Version 2.1" gives "2.1"; with no space
            // IndexOf is -1 and the whole reply is kept.
            int nSkipIndex = lpRcvDatabVerFT.IndexOf(' ');
            lpRcvDatabVerFT = lpRcvDatabVerFT.Substring(nSkipIndex + 1);
            lpRcvDatabVerFT = lpRcvDatabVerFT.Trim();
            strCommandFTVersionNo = lpRcvDatabVerFT;
            // The trimmed FILEVERSION text is the first entry added here, and the DYNOVERSION text
            // follows it, so the handler reads them by position.
            sOutputResp.objArrayData.Add(strCommandFTVersionNo);
            objLogger.LogToFile(ref strCommandFTVersionNo);

            // Waits 1000 ms for the DYNOVERSION reply.
            bool bStatus2 = SendGeneralString_WithResp(strCommandDynoVersionNo, ref lpRcvDatabVerFDyno, 1000);
            if (bStatus2 == false)
            {
                sOutputResp.eFunctNo = eFunct;
                sOutputResp.eResponseCode = eFTResp;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }

            nSkipIndex = lpRcvDatabVerFDyno.IndexOf(' ');
            lpRcvDatabVerFDyno = lpRcvDatabVerFDyno.Substring(nSkipIndex + 1);
            lpRcvDatabVerFDyno = lpRcvDatabVerFDyno.Trim();
            strCommandFTVersionNo = lpRcvDatabVerFDyno;
            sOutputResp.objArrayData.Add(strCommandFTVersionNo);
            objLogger.LogToFile(ref strCommandFTVersionNo);
            FtErrReponses eResultCode = FtErrReponses.ERR_NONE;
            // Both version reads returned above on failure, so eResultCode is always ERR_NONE by
            // this point.
            if ((bStatus1 == false) && (bStatus2 == false))
            {
                eResultCode = FtErrReponses.ERR_ALLVERSIONSUNKNOWN;
            }
            else
            {
                if (bStatus1 && (bStatus2 == false))
                {
                    eResultCode = FtErrReponses.ERR_DYNOVERSIONUNKNOWN;
                }
                if (bStatus2 && (bStatus1 == false))
                {
                    eResultCode = FtErrReponses.ERR_FTVERSIONUNKNOWN;
                }
            }
            sOutputResp.eFunctNo = eFunct;
            sOutputResp.eResponseCode = eResultCode;
            // The final type is RESP_START even for FUNCTION_ALLVERSIONNO, which used RESP_VERSION
            // in the earlier steps.
            sOutputResp.eUserUpdateType = UserResponses.RESP_START;
            sInputData.ClassFunctionHandler.Invoke(sOutputResp);
            return true;
        }

        /// <summary>
        /// Function to check if we are in binary mode or not
        /// </summary>
        /// <param name="strErrMsg"></param>
        /// <returns></returns>
        public bool AreWeInBinaryMode(ref String strErrMsg)
        {
            //Check if in console mode
            bool bStatus = SendSyncString(2000);
            // A sync answered on the first try means the remote is already at the console, and no
            // exit frame is sent.
            if (bStatus == true)
            {
                bConsoleMode = true;
                return (true);
            }
            //Detected in Binary Mode
            bStatus = SendRevertToConsoleMode(ref strErrMsg, clsGlobalDefinitions.nVerifyIterations);
            // Only when that fails is the full exit-and-resync sequence run, with
            // nVerifyIterations attempts and its failure text left in strErrMsg.
            if (bStatus == true)
            {
                bConsoleMode = true;
            }
            // True means the console sync succeeded by either route.
            return (bStatus);
        }

        /// <summary>
        /// Function to Verify if a port is really open.
        /// </summary>
        /// <param name="strMsg"></param>
        /// <param name="nMaxIterations"></param>
        /// <returns></returns>
        public bool VerifyConsoleMode(ref String strMsg, int nMaxIterations)
        {
            // Local message variable; the caller's strMsg receives only progress text.
            String strErrMsg = "";
            int nIterations = 0;

            // The exit frame goes first. If it cannot be written, the method returns false without
            // changing strMsg.
            if (SendToCom_ExitDynoMessage() == false)
            {
                strErrMsg = "Tx : Exit Dyno Message Failure";
                objLogger.LogToFile(ref strErrMsg);
                return (false);
            }
            strMsg = "Tx : Sent Dyno Application Exit Command";
            objLogger.LogToFile(ref strMsg);

            // There is no interrupt check here, so all nMaxIterations attempts run unless one
            // succeeds.
            do
            {
                FlushSerialData_UntilEmpty(250, 3000);
                bool bStatus = SendSyncString(2000);
                if (bStatus == true)
                {
                    return (true);
                }

                strMsg = "Waiting ..";
                objLogger.LogToFile(ref strMsg);
                nIterations++;
            } while (nMaxIterations != nIterations);

            // This error text goes only to the log; strMsg keeps the last "Waiting .." text.
            strErrMsg = "Dyno Interface is not communicating through " + objPort.GetPortName() + ". Check connection and power to interface box";
            objLogger.LogToFile(ref strErrMsg);

            return false;
        }

        /// <summary>
        /// Function to put Dyno into Raw Sensor Mode
        /// </summary>
        /// <param name="sInputData"></param>
        /// <param name="sOutputResp"></param>
        /// <param name="strErrMsg"></param>
        /// <param name="bVerbose"></param>
        /// <param name="bInterrupt"></param>
        /// <param name="bDefaultDir"></param>
        /// <returns></returns>
        private bool PerformRawModeCommand(ref sUserInput sInputData, ref sUserProcessInfo sOutputResp, ref String strErrMsg, bool bVerbose, ref bool bInterrupt, bool bDefaultDir)
        {
            // The raw-data command; its acknowledge must match exactly before any data is read.
            String strCommand = new String(clsGlobalDefinitions.MESSAGE_TX_RAWDATA);
            String lpRcvDatab = "";
            sOutputResp.eFunctNo = WinConsoleFunctions.FUNCTION_RAWINPUT;
            // Any failure before the header is reported with RESP_RAWINPUTSTART.
            sOutputResp.eUserUpdateType = UserResponses.RESP_RAWINPUTSTART;
            if (bConsoleMode == false)
            {
                strErrMsg = "Dyno Application Running. Please revert to Console Mode";
                objLogger.LogToFile(ref strErrMsg);
                sOutputResp.eResponseCode = FtErrReponses.ERR_NOTINCONSOLEMODE;
                sOutputResp.strStatusMsg = strErrMsg;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }
            // Clears pending input so the reply read next belongs to this command.
            objPort.SerialFlushData();
            bool bStatus = SendGeneralString_WithResp(strCommand, ref lpRcvDatab, 1000);
            if (bStatus == false)
            {
                strErrMsg = "No Response has been received. Check Communication Line.";
                objLogger.LogToFile(ref strErrMsg);
                sOutputResp.eResponseCode = eFTResp;
                sOutputResp.strStatusMsg = strErrMsg;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }
            String ReceiveData = new String(clsGlobalDefinitions.MESSAGE_RX_RAWDATA_ACK);

            // Exact match with the raw-data acknowledge. Any other line, such as an error reply,
            // is passed to the user as the status text.
            if (lpRcvDatab != ReceiveData)
            {
                strErrMsg = lpRcvDatab;
                objLogger.LogToFile(ref strErrMsg);
                sOutputResp.eResponseCode = FtErrReponses.ERR_GENERAL;
                sOutputResp.strStatusMsg = strErrMsg;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }
            strErrMsg = "";
            //Read and Dump the data until user interrupted
            bInterrupt = false;
            // pData collects lines from SerialComm_RecvData. The loop below takes them from the
            // front and removes each one after reporting it.
            List<string> pData = new List<string>();
            int currDataCount = 0;

            // The first line after the ack is a header of four comma-separated fields; fields 1
            // and 3 are the analog and digital line counts.
            lpRcvDatab = "";
            // The header line must arrive within 2000 ms and must not be empty.
            bStatus = SerialComm_RecvData(ref lpRcvDatab, 2000);
            if (bStatus == false || lpRcvDatab.Length == 0)
            {
                strErrMsg = "Timeout has occured whilst Receiving Data. Check Communication Line.";
                sOutputResp.eResponseCode = FtErrReponses.ERR_RCVTIMEOUT;
                objLogger.LogToFile(ref strErrMsg);
                sOutputResp.strStatusMsg = strErrMsg;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }
            char[] delimiter = { ',' };
            String[] strTemp = lpRcvDatab.Split(delimiter, System.StringSplitOptions.RemoveEmptyEntries);
            // For example, the header "H,8,D,4" gives 8 analog lines and 4 digital lines; fields 0
            // and 2 are not used.
            if (strTemp.Length == 0 || strTemp.Length != 4)
            {
                strErrMsg = "Data Error ,Invalid No of Analog/Digital Control Arguement Received";
                sOutputResp.eResponseCode = FtErrReponses.ERR_GENERAL;
                objLogger.LogToFile(ref strErrMsg);
                sOutputResp.strStatusMsg = strErrMsg;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }

            // Convert.ToInt32 throws on a non-numeric field, and this method has no try block.
            int nAnalogLines = Convert.ToInt32(strTemp[1]);

            int nDigitalLines = Convert.ToInt32(strTemp[3]);
            strErrMsg = "Raw Control Parameters : Analog " + nAnalogLines + " Lines , Digital " + nDigitalLines + " Lines";
            objLogger.LogToFile(ref strErrMsg);
            // The control report carries the analog and digital counts as its first two list
            // entries.
            sOutputResp.eUserUpdateType = UserResponses.RESP_RAWINPUTCONTROL;
            sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
            sOutputResp.strStatusMsg = strErrMsg;
            sOutputResp.objArrayData.Add(strTemp[1]);
            sOutputResp.objArrayData.Add(strTemp[3]);
            sInputData.ClassFunctionHandler.Invoke(sOutputResp);
            // Loop flag, cleared by the timeout and interrupt branches together with their break.
            bool bNoReplyRevert = true;
            System.DateTime O_timerStart = System.DateTime.Now;
            // The arguments are hours, minutes and seconds, so TIMEOUT_RAW_DATA_TIMEOUT counts
            // seconds.
            TimeSpan TS_TimeWait = new TimeSpan(0, 0, clsGlobalDefinitions.TIMEOUT_RAW_DATA_TIMEOUT);
            while (bNoReplyRevert)
            {
                // Waits up to 2000 ms. currDataCount is then used as the number of lines to take
                // from the front of pData.
                bStatus = SerialComm_RecvData(ref pData, 2000, ref currDataCount);
                if (bStatus == false)
                {
                    // The idle timer restarts only when data arrives, so the limit counts silence,
                    // not total run time.
                    if (System.DateTime.Now.Ticks > (O_timerStart.Ticks + TS_TimeWait.Ticks))
                    {
                        // With a 10 s limit, the timeout report comes at the first empty read that
                        // ends more than 10 s after the last received data.
                        sOutputResp.eUserUpdateType = UserResponses.RESP_RAWINPUTDATA;
                        sOutputResp.eResponseCode = FtErrReponses.ERR_RCVTIMEOUT;
                        sOutputResp.strStatusMsg = strErrMsg;
                        sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                        bNoReplyRevert = false;
                        break;
                    }
                    // The interrupt is checked on empty reads as well as after each reported line,
                    // so an idle stream still stops on request.
                    if (bInterrupt == true)
                    {
                        // The escape tells the remote to leave raw mode; the flush drops data
                        // still in flight.
                        WriteLine(clsGlobalDefinitions.MESSAGE_TX_ESCAPE);
                        this.FlushSerialData_UntilEmpty(250, 3000);
                        sOutputResp.eUserUpdateType = UserResponses.RESP_RAWINPUTCOMPLETE;
                        sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                        sOutputResp.strStatusMsg = strErrMsg;
                        sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                        bNoReplyRevert = false;
                        break;
                    }
                    // Neither timeout nor interrupt, so the loop reads again.
                    continue;
                }
                // Lines are taken from the front of pData, so currDataCount must not exceed its
                // count.
                int nProcess = currDataCount;
                // Receiving data restarts the idle timer.
                O_timerStart = System.DateTime.Now;
                while (nProcess > 0)
                {
                    String strInputString = pData[0];
                    pData.RemoveAt(0);
                    String[] strTemp1 = strInputString.Split(delimiter, System.StringSplitOptions.RemoveEmptyEntries);
                    sOutputResp.eUserUpdateType = UserResponses.RESP_RAWINPUTDATA;
                    sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                    sOutputResp.strStatusMsg = strErrMsg;
                    // The list is cleared before each line, so every data report holds exactly one
                    // raw line.
                    sOutputResp.objArrayData.Clear();
                    sOutputResp.objArrayData.Add(strInputString);
                    sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                    nProcess--;
                    // Checked after each line, so an interrupt stops the session part way through
                    // a batch and the unreported lines stay in pData.
                    if (bInterrupt == true)
                    {
                        WriteLine(clsGlobalDefinitions.MESSAGE_TX_ESCAPE);
                        this.FlushSerialData_UntilEmpty(250, 3000);
                        sOutputResp.eUserUpdateType = UserResponses.RESP_RAWINPUTCOMPLETE;
                        sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                        sOutputResp.strStatusMsg = strErrMsg;
                        sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                        bNoReplyRevert = false;
                        break;
                    }
                }
            }
            // Returns true for both endings, interrupt and idle timeout; only the code in the last
            // report tells them apart.
            return true;
        }

        /// <summary>
        /// Same raw-data session as PerformRawModeCommand, reported with the calibration response
        /// types and tagged with eInitCommand.
        /// </summary>
        private bool PerformCalibrationCommand(ref sUserInput sInputData, ref sUserProcessInfo sOutputResp, ref String strErrMsg, bool bVerbose, ref bool bInterrupt, bool bDefaultDir, WinConsoleFunctions eInitCommand)
        {
            // Uses the same raw-data command and acknowledge as PerformRawModeCommand.
            String strCommand = new String(clsGlobalDefinitions.MESSAGE_TX_RAWDATA);
            String lpRcvDatab = "";
            sOutputResp.eFunctNo = eInitCommand;
            // Calibration update types take the place of the raw-input types in every report.
            sOutputResp.eUserUpdateType = UserResponses.RESP_CALIBRATEINPUTSTART;
            if (bConsoleMode == false)
            {
                strErrMsg = "Dyno Application Running. Please revert to Console Mode";
                objLogger.LogToFile(ref strErrMsg);
                sOutputResp.eResponseCode = FtErrReponses.ERR_NOTINCONSOLEMODE;
                sOutputResp.strStatusMsg = strErrMsg;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }
            // Clears pending input so the acknowledge read next belongs to this command.
            objPort.SerialFlushData();
            bool bStatus = SendGeneralString_WithResp(strCommand, ref lpRcvDatab, 1000);
            if (bStatus == false)
            {
                strErrMsg = "No Response has been received. Check Communication Line.";
                objLogger.LogToFile(ref strErrMsg);
                sOutputResp.eResponseCode = eFTResp;
                sOutputResp.strStatusMsg = strErrMsg;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }
            String ReceiveData = new String(clsGlobalDefinitions.MESSAGE_RX_RAWDATA_ACK);

            if (lpRcvDatab != ReceiveData)
            {
                strErrMsg = lpRcvDatab;
                objLogger.LogToFile(ref strErrMsg);
                sOutputResp.eResponseCode = FtErrReponses.ERR_GENERAL;
                sOutputResp.strStatusMsg = strErrMsg;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }
            strErrMsg = "";
            //Read and Dump the data until user interrupted
            bInterrupt = false;

            List<string> pData = new List<string>();
            int currDataCount = 0;

            lpRcvDatab = "";
            // Same header rule as the raw session: one non-empty line within 2000 ms.
            bStatus = SerialComm_RecvData(ref lpRcvDatab, 2000);
            if (bStatus == false || lpRcvDatab.Length == 0)
            {
                strErrMsg = "Timeout has occured whilst Receiving Data. Check Communication Line.";
                sOutputResp.eResponseCode = FtErrReponses.ERR_RCVTIMEOUT;
                objLogger.LogToFile(ref strErrMsg);
                sOutputResp.strStatusMsg = strErrMsg;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }
            char[] delimiter = { ',' };
            String[] strTemp = lpRcvDatab.Split(delimiter, System.StringSplitOptions.RemoveEmptyEntries);
            // The same four-field header, with fields 1 and 3 giving the analog and digital
            // counts.
            if (strTemp.Length == 0 || strTemp.Length != 4)
            {
                strErrMsg = "Data Error ,Invalid No of Analog/Digital Control Arguement Received";
                sOutputResp.eResponseCode = FtErrReponses.ERR_GENERAL;
                objLogger.LogToFile(ref strErrMsg);
                sOutputResp.strStatusMsg = strErrMsg;
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }

            int nAnalogLines = Convert.ToInt32(strTemp[1]);
            int nDigitalLines = Convert.ToInt32(strTemp[3]);
            strErrMsg = "Raw Control Parameters : Analog " + nAnalogLines + " Lines , Digital " + nDigitalLines + " Lines";
            objLogger.LogToFile(ref strErrMsg);
            // Control report type for calibration, again with the counts as the first two list
            // entries.
            sOutputResp.eUserUpdateType = UserResponses.RESP_CALIBRATEINPUTCONTROL;
            sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
            sOutputResp.strStatusMsg = strErrMsg;
            sOutputResp.objArrayData.Add(strTemp[1]);
            sOutputResp.objArrayData.Add(strTemp[3]);
            sInputData.ClassFunctionHandler.Invoke(sOutputResp);
            bool bNoReplyRevert = true;
            System.DateTime O_timerStart = System.DateTime.Now;
            TimeSpan TS_TimeWait = new TimeSpan(0, 0, clsGlobalDefinitions.TIMEOUT_RAW_DATA_TIMEOUT);
            while (bNoReplyRevert)
            {
                // The same 2000 ms read and front-of-list processing as the raw session.
                bStatus = SerialComm_RecvData(ref pData, 2000, ref currDataCount);
                if (bStatus == false)
                {
                    if (System.DateTime.Now.Ticks > (O_timerStart.Ticks + TS_TimeWait.Ticks))
                    {
                        sOutputResp.eUserUpdateType = UserResponses.RESP_CALIBRATEINPUTDATA;
                        sOutputResp.eResponseCode = FtErrReponses.ERR_RCVTIMEOUT;
                        sOutputResp.strStatusMsg = strErrMsg;
                        sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                        bNoReplyRevert = false;
                        break;
                    }
                    // On an empty read with the interrupt set, the escape is sent and the session
                    // ends with RESP_CALIBRATEINPUTCOMPLETE.
                    if (bInterrupt == true)
                    {
                        WriteLine(clsGlobalDefinitions.MESSAGE_TX_ESCAPE);
                        this.FlushSerialData_UntilEmpty(250, 3000);
                        sOutputResp.eUserUpdateType = UserResponses.RESP_CALIBRATEINPUTCOMPLETE;
                        sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                        sOutputResp.strStatusMsg = strErrMsg;
                        sInputData.ClassFunctionHandler.Invoke(sOutputResp);

                        // Unlike the data branch, this does not break; the loop then ends on
                        // bNoReplyRevert at the next check.
                        bNoReplyRevert = false;
                    }
                    continue;
                }
                else
                {
                    int nProcess = currDataCount;
                    while (nProcess > 0)
                    {
                        String strInputString = pData[0];
                        pData.RemoveAt(0);
                        String[] strTemp1 = strInputString.Split(delimiter, System.StringSplitOptions.RemoveEmptyEntries);
                        // Each line is reported on its own with RESP_CALIBRATEINPUTDATA.
                        sOutputResp.eUserUpdateType = UserResponses.RESP_CALIBRATEINPUTDATA;
                        sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                        sOutputResp.strStatusMsg = strErrMsg;
                        sOutputResp.objArrayData.Clear();
                        sOutputResp.objArrayData.Add(strInputString);
                        sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                        nProcess--;
                        if (bInterrupt == true)
                        {
                            WriteLine(clsGlobalDefinitions.MESSAGE_TX_ESCAPE);
                            this.FlushSerialData_UntilEmpty(250, 3000);
                            sOutputResp.eUserUpdateType = UserResponses.RESP_CALIBRATEINPUTCOMPLETE;
                            sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                            sOutputResp.strStatusMsg = strErrMsg;
                            sInputData.ClassFunctionHandler.Invoke(sOutputResp);

                            bNoReplyRevert = false;
                            break;
                        }
                    }
                }
            }
            // Returns true for every way the session can end after the header.
            return true;
        }
        #region GetCRCForAllConfigurationFiles
        /// <summary>
        /// GetCRCForAllConfigurationFiles
        /// </summary>
        /// <param name="strRemoteConfigFilesCRC"></param>
        /// <param name="strErrMsg"></param>
        /// <returns></returns>
        public bool GetCRCForAllConfigurationFiles(ref String strRemoteConfigFilesCRC, ref String strErrMsg)
        {
            // The CRC command from the definitions, followed below by the file list.
            String strCommand = new String(clsGlobalDefinitions.MESSAGE_TX_GETCRCS);
            String strRcvDatab = "";
            String strMsg = "";
            // For example, the names A, B and C give the command word followed by " A,B,C". The
            // loop stops one short so the last name gets no trailing comma.
            strCommand += " ";
            for (int nFileEnum = 0; nFileEnum < (clsGlobalDefinitions.strCRCConfigFiles.Length - 1); nFileEnum++)
            {
                strCommand += clsGlobalDefinitions.strCRCConfigFiles[nFileEnum] + ",";
            }
            // The last name is added without a trailing comma; an empty strCRCConfigFiles would
            // throw here.
            strCommand += clsGlobalDefinitions.strCRCConfigFiles[clsGlobalDefinitions.strCRCConfigFiles.Length - 1];
            // Waits 1000 ms for the CRC reply.
            bool bStatus = SendGeneralString_WithResp(strCommand, ref strRcvDatab, 1000);
            if (bStatus == false)
            {
                // Only a timeout gets a message in strErrMsg; other failures return false and
                // leave it unchanged.
                if (eFTResp == FtErrReponses.ERR_RCVTIMEOUT)
                {
                    strErrMsg = "Timeout has occured whilst Receiving Data. Check Communication Line.";
                    objLogger.LogToFile(ref strErrMsg);
                }
                return false;
            }

            // An error reply ends the call here.
            if (strRcvDatab.StartsWith("ERROR!") == true)
            {
                if (strRcvDatab.StartsWith("ERROR! :unknown command") == true)
                {
                    strMsg = "CRCs Numbers : <Old FTHOST Version Detected>";
                    objLogger.LogToFile(ref strMsg);
                    // An older remote without CRC support leaves strRemoteConfigFilesCRC unchanged
                    // and counts as success.
                    return (true);//treat as implicitly correct
                }
                //Real Problem
                objLogger.LogToFile(ref strRcvDatab);
                return false;
            }

            // The whole reply is returned, and DetermineIfTheCustomerGetsFromRemote splits it.
            strRemoteConfigFilesCRC = strRcvDatab;
            strMsg = "CRC Data is as Follows : " + strRemoteConfigFilesCRC;
            objLogger.LogToFile(ref strMsg);
            return true;
        }
        #endregion
        #region GetCRCForAllConfigurationFile
        /// <summary>
        /// GetCRCForAllConfigurationFiles
        /// </summary>
        /// <param name="sInputData"></param>
        /// <param name="sOutputResp"></param>
        /// <param name="eFunct"></param>
        /// <param name="strErrMsg"></param>
        /// <returns></returns>
        public bool GetCRCForAllConfigurationFiles(ref sUserInput sInputData, ref sUserProcessInfo sOutputResp, WinConsoleFunctions eFunct, ref String strErrMsg)
        {
            String strCommand = new String(clsGlobalDefinitions.MESSAGE_TX_GETCRCS);
            String strRcvDatab = "";
            String strMsg = "";
            // The update type and function number are set before any report.
            sOutputResp.eUserUpdateType = UserResponses.RESP_GETCRCS;
            sOutputResp.eFunctNo = eFunct;
            // Sends the bare CRC command with no file list.
            bool bStatus = SendGeneralString_WithResp(strCommand, ref strRcvDatab, 1000);
            if (bStatus == false)
            {
                sOutputResp.eResponseCode = eFTResp;
                sOutputResp.strStatusMsg = "** Need to determine **";
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }

            if (strRcvDatab.StartsWith("ERROR!") == true)
            {
                // This pattern ends in a stray quote, so it differs from the one used in the other
                // overload.
                if (strRcvDatab.StartsWith("ERROR! :unknown command'"))
                {
                    // The old-version branch reports ERR_NONE but still returns false below.
                    sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
                    sOutputResp.strStatusMsg = "Version of FTHOST does not support the function";
                    strMsg = "CRCs Numbers : <Old FTHOST Version Detected>";
                    objLogger.LogToFile(ref strMsg);
                }
                else
                {
                    //Real Problem
                    sOutputResp.eResponseCode = eFTResp;
                    // Other error replies pass the remote's text as the status, with eFTResp as
                    // the code.
                    sOutputResp.strStatusMsg = strRcvDatab;
                    objLogger.LogToFile(ref strRcvDatab);
                }
                sInputData.ClassFunctionHandler.Invoke(sOutputResp);
                return false;
            }

            // The raw CRC reply is the single list entry.
            sOutputResp.objArrayData.Add(strRcvDatab);
            sOutputResp.eResponseCode = FtErrReponses.ERR_NONE;
            sInputData.ClassFunctionHandler.Invoke(sOutputResp);

            strMsg = "CRC Data is as Follows : " + strRcvDatab;
            objLogger.LogToFile(ref strMsg);
            return true;
        }
        #endregion

        /// <summary>
        /// Function to Check if the Source Customer Site is Local or Remote
        /// </summary>
        /// <returns></returns>
        public bool DetermineIfTheCustomerGetsFromRemote(ref bool bIsitFromRemote, ref bool bSaveRegistryKey, ref String strSerialNoFromRemote, ref bool bRevertToDifferentMode, ref bool bSyncRequired, ref String strErrMsg)
        {
            // Filled by Registry_GetSerialId when a serial number is stored.
            String strRegistrySerialNo = "";
            // The five local files whose presence decides whether the local data is usable.
            String strPart1 = clsConfiguration.GetTransferDirectory() + "\\dyno.anl";
            String strPart2 = clsConfiguration.GetTransferDirectory() + "\\dyno.cal";
            String strPart3 = clsConfiguration.GetTransferDirectory() + "\\dyno.mec";
            String strPart4 = clsConfiguration.GetTransferDirectory() + "\\dyno.dig";
            String strPart5 = clsConfiguration.GetTransferDirectory() + "\\dyno.opt";
            // Each flag is true only if that file exists in the transfer directory at this moment.
            bool bFilesPresent1 = System.IO.File.Exists(strPart1);
            bool bFilesPresent2 = System.IO.File.Exists(strPart2);
            bool bFilesPresent3 = System.IO.File.Exists(strPart3);
            bool bFilesPresent4 = System.IO.File.Exists(strPart4);
            bool bFilesPresent5 = System.IO.File.Exists(strPart5);
            // Copied from strPC104SerialNumber, so it is empty unless a serial-number query stored
            // one earlier.
            strSerialNoFromRemote = strPC104SerialNumber;
            // Defaults for the output flags; the branches below turn them on as needed.
            bSaveRegistryKey = false;
            bRevertToDifferentMode = false;
            bSyncRequired = false;

            //Trivial Checks follows
            if (strSerialNoFromRemote.Length == 0)
            {//Could not get Serial No from source
                // If any one of the five files is missing, the data must come from the remote.
                if ((bFilesPresent1 == false) || (bFilesPresent4 == false) || (bFilesPresent3 == false) || (bFilesPresent2 == false) || (bFilesPresent5 == false))
                {
                    // If Files are not Local No Valid Serial No then Files are from Remote
                    bIsitFromRemote = true;
                    bSyncRequired = true;
                }
                else
                {
                    //If Files are Local No Valid Serial No then Files are from Local
                    bIsitFromRemote = false;
                }
                // With no remote serial number, the decision rests on the local files alone and no
                // registry key is saved.
                return (true);
            }

            //Cannot Obtain Serial No
            if (!clsUtilities.Registry_GetSerialId(ref strRegistrySerialNo))
            {
                //Assume, Serial from Remote, Save Serial No, Sync to Remote
                bIsitFromRemote = true;
                // With no stored serial, the remote data is used, and the remote serial is to be
                // saved because it is non-empty at this point.
                bSyncRequired = true;
                if (strSerialNoFromRemote.Length != 0)
                {
                    bSaveRegistryKey = true;
                }
                return (true);
            }

            //At this point Registry Serial No ,Remote SerialNo are Valid
            if ((bFilesPresent1 == false) || (bFilesPresent4 == false) || (bFilesPresent3 == false) || (bFilesPresent2 == false) || (bFilesPresent5 == false))
            {
                // If Files are not Local then Files can only be at Remote
                bIsitFromRemote = true;
                // With serial numbers on both sides but local files missing, the remote is the
                // source, and the registry is updated if the serials differ.
                bSyncRequired = true;
                if (strRegistrySerialNo != strSerialNoFromRemote)
                {
                    bSaveRegistryKey = true;
                }
                return (true); //Check Over
            }

            //If the Registry Serial No is NOT EQUAL To Remote, ask the user how to proceed
            if (strRegistrySerialNo != strSerialNoFromRemote)
            {
                // The serials differ and all local files are present, so a modal dialog asks the
                // user which case applies.
                FrmCustSyncQuestions objQuery = new FrmCustSyncQuestions();
                objQuery.ShowDialog();

                // Cancelling the dialog logs a message and returns false.
                if (objQuery.bProceed == false)
                {
                    strErrMsg = "System found to be out of Synchronisation. Exiting System due to User cancellation";
                    objLogger.LogToFile(ref strErrMsg);
                    return (false);
                }
                // Interface box choice: local files are used, a sync is flagged and the new remote
                // serial is to be saved.
                if (objQuery.eSyncSelect == eSyncCheckBox.CHK_INTERFACEBOX)
                {
                    bIsitFromRemote = false;
                    strErrMsg = "System found to be out of Synchronisation. Interface box change Detected. Use Local files.";
                    objLogger.LogToFile(ref strErrMsg);
                    bSyncRequired = true;
                    if (strSerialNoFromRemote.Length != 0)
                    {
                        bSaveRegistryKey = true;
                    }
                    return (true); //Check Over
                }

                // Laptop-to-laptop choice: remote files are used and the remote serial is to be
                // saved.
                if (objQuery.eSyncSelect == eSyncCheckBox.CHK_LAPTOLAP)
                {
                    bIsitFromRemote = true;
                    bSyncRequired = true;
                    strErrMsg = "System found to be out of Synchronisation. Lap Top to Lap top Detected. Use Remote files.";
                    objLogger.LogToFile(ref strErrMsg);
                    if (strSerialNoFromRemote.Length != 0)
                    {
                        bSaveRegistryKey = true;
                    }
                    return (true); //Check Over
                }

                if (objQuery.eSyncSelect == eSyncCheckBox.CHK_IGNORE_AND_CHANGEMODE)
                {
                    // Keeping local files despite a mismatch needs a service or super login; any
                    // other login ends the program.
                    FrmLogin UserLog = new FrmLogin();
                    UserLog.bFinalScreenDisplay = true;
                    UserLog.ShowDialog();

                    // Only service or super mode lets the local files be kept. The chosen mode is
                    // recorded and bRevertToDifferentMode is set.
                    if ((UserLog.eUserMode == eMode.MODE_SERVICE) ||
                        (UserLog.eUserMode == eMode.MODE_SUPER))
                    {
                        bRevertToDifferentMode = true;
                        clsGlobalDefinitions.eCurrentUserMode = UserLog.eUserMode;
                    }
                    else
                    {
                        strErrMsg = "System found to be out of Synchronisation. Must revert to Service or Super Mode. Exiting System.";
                        // Any other login sets the global terminate flag and returns false.
                        clsGlobalVariable.TerminateProgram = true;
                        objLogger.LogToFile(ref strErrMsg);
                        return (false);
                    }
                    bIsitFromRemote = false;
                    strErrMsg = "System found to be out of Synchronisation. Allowing user to revert to service mode. Use Local files.";
                    objLogger.LogToFile(ref strErrMsg);
                    return (true); //Check Over
                }
            }

            //Now check out the Config Files
            strErrMsg = "";
            // Local CRCs for the same file list in the same order. A non-empty strErrMsg is the
            // failure signal, not the array.
            long[] lpRetCRCValues = clsUtilities.GetLocalConfigCRCs(clsGlobalDefinitions.strCRCConfigFiles, ref strErrMsg);
            if (strErrMsg.Length != 0)
            {
                objLogger.LogToFile(ref strErrMsg);
                return (false);
            }
            String lpRemoteCRCValues = "";
            // An older remote without the CRC command returns true with lpRemoteCRCValues still
            // empty. Nothing is then parsed, and the comparison uses the values already in
            // nRemoteCRCFileNumbers.
            bool bStatus = GetCRCForAllConfigurationFiles(ref lpRemoteCRCValues, ref strErrMsg);
            if (bStatus == false)
            {
                objLogger.LogToFile(ref strErrMsg);
                return (false);
            }
            char[] delimiter = { ',', ' ' };
            // Splits on commas and spaces, so "CRC 11,22,33" gives {"CRC","11","22","33"} and
            // fills slots 0 to 2.
            String[] strTemp = lpRemoteCRCValues.Split(delimiter, System.StringSplitOptions.RemoveEmptyEntries);
            // The first token of the CRC reply is skipped as a label; more than 8 values would
            // overflow nRemoteCRCFileNumbers.
            for (int nPart = 1; nPart < strTemp.Length; nPart++)
            {
                nRemoteCRCFileNumbers[nPart - 1] = System.Convert.ToInt32(strTemp[nPart]);
            }
            bool bIsValidCompare = false;
            // bIsValidCompare is true when a CRC differs, so true means out of sync.
            for (int nCRCEnum = 0; nCRCEnum < lpRetCRCValues.Length; nCRCEnum++)
            {
                // Compared by index, so the remote order must match strCRCConfigFiles. The first
                // difference stops the loop.
                if (lpRetCRCValues[nCRCEnum] != nRemoteCRCFileNumbers[nCRCEnum])
                {
                    //if difference
                    bIsValidCompare = true;
                    break;
                }
            }
            // Local files are used only when every CRC matches and at least one was compared.
            if (bIsValidCompare == false && lpRetCRCValues.Length != 0)
            {
                // Local data is used, and bSyncRequired stays false.
                bIsitFromRemote = false;
                strErrMsg = "System found to be in Synchronisation. CRC Config Files Validation was Ok. Use Local files.";
                objLogger.LogToFile(ref strErrMsg);
            }
            else
            {
                // Any mismatch, or an empty local CRC list, selects the remote files and flags a
                // sync.
                bIsitFromRemote = true;
                bSyncRequired = true;
                strErrMsg = "System found to be out of Synchronisation. CRCs Config Files Validation had Failed. Use Remote files.";
                objLogger.LogToFile(ref strErrMsg);

            }
            // Returns true on every path that reaches a decision. False means a cancel, a refused
            // login or a failed CRC step.
            return (true);
        }
    }
}
