/*
 * Runs one batch command against the serial device from start to finish: stop the DynoClientSerial
 * service, open logging and serial comms, connect, send a single command, then shut down and
 * restart the service. Each command is a word handed to ProcessUserFunctionType, which posts it to
 * the manager's UI thread and blocks on objReturnSignal. PerformMessageBatchHandling, called back
 * through BatchMessageHandler, records its result in eHandlerRetCode and pulses that lock to wake
 * the waiter. The public PerformBatch* methods report their outcome through an eExitCodes ref
 * parameter as well as a bool. Version checks read the device versions that the "start" reply
 * leaves in strFtVersion and strDynoVersion.
 */
using System;
using System.Threading;
using System.IO;

// This class will be used for "Console" level support for the Manager
// There needs to be wait functionality built in since the button for continue will not be there

namespace DynoConfigurator
{
    class clsBatchProcessing
    {
        // member variables
        private readonly clsLogger objLogger;
        private readonly clsWinSerialManager objManager;
        private readonly clsConfiguration objConfig;
        /// <summary>
        /// Handed to the UI thread with every command, so that replies come back into
        /// PerformMessageBatchHandling.
        /// </summary>
        public DelegateMethod BatchMessageHandler;

        // lock variable
        private object objReturnSignal = new object();

        // Input Variables from PC104
        private string strFtVersion = "";
        /// <summary>
        /// Filled from the second item of a RESP_START reply. It stays empty until a "start"
        /// command succeeds.
        /// </summary>
        private string strDynoVersion = "";
        /// <summary>
        /// Set by the message handler and read by the waiting thread once it is pulsed. It is not
        /// cleared between commands, so it keeps the value from the last message that was handled.
        /// </summary>
        private eExitCodes eHandlerRetCode;
        
        // constructor
        public clsBatchProcessing(clsWinSerialManager pManager, clsConfiguration pConfig,clsLogger pLogger)
        {
            objLogger = pLogger;
            objManager = pManager; 
            objConfig = pConfig;
            BatchMessageHandler = new DelegateMethod(PerformMessageBatchHandling);
        }

        /// <summary>
        /// Writes the SERIAL_PORT entry to the serial config file and nothing more. It logs nothing
        /// and does not report whether the write succeeded.
        /// </summary>
        public void SetComPortName( string strComPort)
        {
            // Set up Entries in Config File
            clsPortConfiguration objPortConfig = new clsPortConfiguration(clsConfiguration.GetDynoSerialConfigPathName());
            bool bFlag = objPortConfig.WriteSerialPortConfig("SERIAL_PORT", strComPort);
            if (!bFlag)
                return;
            string strLog = "Written to File Successfully [SERIALPORT = " + strComPort + "]";
        }

        #region "Batch Control Commands"

        /// <summary>
        /// Brings comms up for one batch command, in this order: stop the service, start the
        /// logger, start the UI thread, load the port config, open the serial port, then connect.
        /// bWithVersionDetails picks "start", whose reply carries the version numbers, over
        /// "batchconnect". On failure it returns false with EXIT_PROGRAM_START_FAILURE, or
        /// EXIT_GENERAL_FAILURE if an exception was thrown.
        /// </summary>
        private bool PerformBatchStart(bool bWithVersionDetails,ref eExitCodes eRetCode)
        {
            sSerialConfig sSerialConfigInfo = new sSerialConfig();
            
            try
            {
                bool bFlag;

                // Stop the Dyno Client Service
                clsServiceController objServices = new clsServiceController(
                    "DynoClientSerial");
                // The service is stopped before the port is opened here, and PerformBatchStop
                // starts it again afterwards.
                objServices.PerformStop();
                Thread.Sleep(1000);
                
                String strLog = "";

                // Start the logging Service
                objLogger.startLogger();
                Thread.Sleep(50);

                strLog = "**************** Starting Application ********************";
                objLogger.LogToFile(ref strLog);

                // Start Up the Serial port Users Interface.
                strLog = "Starting UI Service thread ...";
                objLogger.LogToFile(ref strLog);
                // The UI thread must be running before any command is posted, because
                // ProcessUserFunctionType hands its work to that thread.
                objManager.startUIServiceThread();
                Thread.Sleep(50);

                // Take port details and Try and Open Serial Comms.
                strLog = "Loading Current Port Configuration ...";
                objLogger.LogToFile(ref strLog);
                clsPortConfiguration pPortConfig = new clsPortConfiguration(clsConfiguration.GetDynoSerialConfigPathName());
                bFlag = pPortConfig.GetPortConfiguration(ref sSerialConfigInfo);

                if (bFlag)
                {
                    // The port is marked available only once its configuration has loaded.
                    objManager.objPort.SetSerialCOMPortAvailable(true);

                    // A failed config load skips this call, and the check below then fails
                    // start-up.
                    bFlag = bFlag && objManager.startSerialComms(ref sSerialConfigInfo);
                }


                if (!bFlag)
                {
                    strLog = "*** Error In Starting Serial Comms ****";
                    objLogger.LogToFile(ref strLog);
                    eRetCode = eExitCodes.EXIT_PROGRAM_START_FAILURE;
                    return false;
                }

                // A pause after the serial port opens and before the first command is sent.
                Thread.Sleep(1500);

                // Now try and do a batch connect or start
                strLog = "";
                bool bPermFailure = false;
                // Both commands go through the same wait and reply path. Only the "start" reply
                // stores the version strings.
                if (!bWithVersionDetails)
                    bFlag = ProcessUserFunctionType("batchconnect", ref strLog, ref bPermFailure);
                else
                    bFlag = ProcessUserFunctionType("start", ref strLog, ref bPermFailure);
            
                if (!bFlag)
                {
                    if (bWithVersionDetails)
                        strLog = "*** Error In executing 'Start' Command ****";
                    else
                        strLog = "*** Error In executing 'Connect' Command ****";
                    objLogger.LogToFile(ref strLog);
                    eRetCode = eExitCodes.EXIT_PROGRAM_START_FAILURE;
                    return false;
                }

                Thread.Sleep(1000);

                return true;
            }
            catch (System.Exception ex)
            {
                string strException = ex.Message;
                // The exception message is not logged, and any exception becomes a general
                // failure.
                eRetCode = eExitCodes.EXIT_GENERAL_FAILURE;
                return false;
            }
        }

        #endregion

        #region "BatchProcess Functions"

        /// <summary>
        /// Follows the same pattern as the other batch commands: start, send one command word,
        /// stop. On a failed start, eRetCode becomes EXIT_CONNECTIONFAILURE only if the handler
        /// last recorded a connection failure, and EXIT_GENERAL_FAILURE otherwise. PerformBatchStop
        /// never writes eRetCode, so that code survives the stop.
        /// </summary>
        public bool PerformBatchGetConfig(ref eExitCodes eRetCode)
        {
            string strUserInput = "getconfig";
            string strInput = "";
            bool bFlag;
            bool bPermFailure = false;

            bFlag = PerformBatchStart(false, ref eRetCode);
            if (!bFlag)
            {
                if (eHandlerRetCode == eExitCodes.EXIT_CONNECTIONFAILURE)
                    eRetCode = eExitCodes.EXIT_CONNECTIONFAILURE;
                else
                    eRetCode = eExitCodes.EXIT_GENERAL_FAILURE;

                // this is to ensure that serial comms and logging are teminated before app termination                
                PerformBatchStop(ref eRetCode);

                return false;
            }

            // For "getconfig" the handler returns early on each successful per-file reply and
            // pulses only on a failure or another reply type. The wait below therefore ends only
            // on such a message.
            bFlag = ProcessUserFunctionType(strUserInput, ref strInput,ref bPermFailure);
            if (!bFlag)
            {
                objLogger.LogToFile(ref strInput);
                // The stop runs first and the failure code is assigned after it, so a stop that
                // succeeds cannot hide the command failure.
                PerformBatchStop(ref eRetCode);
                eRetCode = eExitCodes.EXIT_GENERAL_FAILURE;
                return false;
            }

            bFlag = PerformBatchStop(ref eRetCode);
            if (!bFlag)
            {
                eRetCode = eExitCodes.EXIT_GENERAL_FAILURE;
                return false;
            }

            eRetCode = eExitCodes.EXIT_SUCCESS;

            return true;
        }
        
        /// <summary>
        /// Same start, command, stop sequence as PerformBatchGetConfig, using the "getlogfiles"
        /// command.
        /// </summary>
        public bool PerformBatchGetLogs(ref eExitCodes eRetCode)
        {
            string strUserInput = "getlogfiles";
            string strInput = "";
            bool bFlag;
            bool bPermFailure = false;

            bFlag = PerformBatchStart(false,ref eRetCode);
            if (!bFlag)
            {
                if (eHandlerRetCode == eExitCodes.EXIT_CONNECTIONFAILURE)
                    eRetCode = eExitCodes.EXIT_CONNECTIONFAILURE;
                else
                    eRetCode = eExitCodes.EXIT_GENERAL_FAILURE;

                // this is to ensure that serial comms and logging are teminated before app termination                
                PerformBatchStop(ref eRetCode);

                return false;
            }

            bFlag = ProcessUserFunctionType(strUserInput, ref strInput,ref bPermFailure);
            if (!bFlag)
            {
                objLogger.LogToFile(ref strInput);
                PerformBatchStop(ref eRetCode);
                eRetCode = eExitCodes.EXIT_GENERAL_FAILURE;
                return false;
            }

            bFlag = PerformBatchStop(ref eRetCode);
            if (!bFlag)
            {
                eRetCode = eExitCodes.EXIT_GENERAL_FAILURE;
                return false;
            }

            eRetCode = eExitCodes.EXIT_SUCCESS;
            
            return true;
        }

        /// <summary>
        /// Same start, command, stop sequence, using "getfullbackup". A successful backup reply and
        /// the later file-complete reply both set EXIT_SUCCESS in the handler.
        /// </summary>
        public bool PerformBatchGetFullBackup(ref eExitCodes eRetCode)
        {
            string strUserInput = "getfullbackup";
            string strInput = "";
            bool bFlag;
            bool bPermFailure = false;

            bFlag = PerformBatchStart(false, ref eRetCode);
            if (!bFlag)
            {
                if (eHandlerRetCode == eExitCodes.EXIT_CONNECTIONFAILURE)
                    eRetCode = eExitCodes.EXIT_CONNECTIONFAILURE;
                else
                    eRetCode = eExitCodes.EXIT_GENERAL_FAILURE;

                // this is to ensure that serial comms and logging are teminated before app termination                
                PerformBatchStop(ref eRetCode);
                
                return false;
            }

            bFlag = ProcessUserFunctionType(strUserInput, ref strInput, ref bPermFailure);
            if (!bFlag)
            {
                objLogger.LogToFile(ref strInput);
                PerformBatchStop(ref eRetCode);
                eRetCode = eExitCodes.EXIT_GENERAL_FAILURE;
                return false;
            }

            bFlag = PerformBatchStop(ref eRetCode);
            if (!bFlag)
            {
                eRetCode = eExitCodes.EXIT_GENERAL_FAILURE;
                return false;
            }
            
            eRetCode = eExitCodes.EXIT_SUCCESS;

            return true;
        }

        /// <summary>
        /// Only connects and disconnects. A true return means the sequence ran to the end, and
        /// eRetCode then carries the comms result taken from eHandlerRetCode as the handler last
        /// set it.
        /// </summary>
        public bool PerformBatchTestComms(ref eExitCodes eRetCode)
        {
            bool bFlag;

            bFlag = PerformBatchStart(false, ref eRetCode);
            if (!bFlag)
            {
                if (eHandlerRetCode == eExitCodes.EXIT_CONNECTIONFAILURE)
                    eRetCode = eExitCodes.EXIT_CONNECTIONFAILURE;
                else
                    eRetCode = eExitCodes.EXIT_GENERAL_FAILURE;

                // this is to ensure that serial comms and logging are teminated before app termination                
                PerformBatchStop(ref eRetCode);

                return false;
            }

            // After a successful connect, a failed stop still turns into EXIT_GENERAL_FAILURE.
            bFlag = PerformBatchStop(ref eRetCode);
            if (!bFlag)
            {
                eRetCode = eExitCodes.EXIT_GENERAL_FAILURE;
                return false;
            }

            // if serial comms fails, this value will change 
            if (eHandlerRetCode != eExitCodes.EXIT_SUCCESS)
                eRetCode = eExitCodes.EXIT_CONNECTIONFAILURE;
            else
                eRetCode = eExitCodes.EXIT_SUCCESS;

            return true;
        }
      

        /// <summary>
        /// Does not touch the serial port. It checks whether the name appears in the list of
        /// available COM ports and returns true either way, with EXIT_SUCCESS or
        /// EXIT_COM_PORT_UNAVAILABLE in eRetCode.
        /// </summary>
        public bool PerformBatchTestPort(string strPortName, ref eExitCodes eRetCode)
        {
            // The list is preallocated with 50 slots for GetAllAvailableComPorts to fill through
            // the ref parameter. Unfilled slots stay null, which no non-null name equals.
            string[] arrPorts = new string[50];
            clsPortConfiguration.GetAllAvailableComPorts(ref arrPorts);

            // The comparison is ordinal and case-sensitive, so "com3" does not match "COM3".
            for (int i = 0; i < arrPorts.Length; i++)
            {
                if (arrPorts[i] == strPortName)
                {
                    eRetCode = eExitCodes.EXIT_SUCCESS;
                    return true;
                }
            }

            eRetCode = eExitCodes.EXIT_COM_PORT_UNAVAILABLE;
            return true;
        }

        /// <summary>
        /// Sends a firmware zip. It first copies the named file from the firmware directory into
        /// the transfer directory as DynoFirmware.zip, then sends "putzip" with that fixed name.
        /// </summary>
        public bool PerformBatchFirmPutZip(string strFileName, ref eExitCodes eRetCode)
        {
            string strUserInput = "";
            string strInput = "";
            bool bFlag;
            bool bPermFailure = false;
            string strNewFileName = "DynoFirmware.zip";

                        
            string strOrigin = clsConfiguration.GetFirmwareTransferDirectory() + "\\" + strFileName;
            string strDestination = clsConfiguration.GetTransferDirectory() + "\\" + strNewFileName;

            // Overwrites any earlier DynoFirmware.zip. File.Copy is not wrapped in a try, so a
            // missing source file throws to the caller before comms are started.
            File.Copy(strOrigin, strDestination, true );

            bFlag = PerformBatchStart(false, ref eRetCode);
            if (!bFlag)
            {
                if (eHandlerRetCode == eExitCodes.EXIT_CONNECTIONFAILURE)
                    eRetCode = eExitCodes.EXIT_CONNECTIONFAILURE;
                else
                    eRetCode = eExitCodes.EXIT_GENERAL_FAILURE;

                // this is to ensure that serial comms and logging are teminated before app termination                
                PerformBatchStop(ref eRetCode);

                return false;
            }

            // The device is always sent the fixed copy name, never the caller's file name.
            strUserInput = "putzip " + strNewFileName; // DynoFirmware.zip

            bFlag = ProcessUserFunctionType(strUserInput, ref strInput, ref bPermFailure);
            if (!bFlag)
            {
                objLogger.LogToFile(ref strInput);
                PerformBatchStop(ref eRetCode);
                eRetCode = eExitCodes.EXIT_GENERAL_FAILURE;
                return false;
            }

            bFlag = PerformBatchStop(ref eRetCode);
            if (!bFlag)
            {
                eRetCode = eExitCodes.EXIT_GENERAL_FAILURE;
                return false;
            }

            eRetCode = eExitCodes.EXIT_SUCCESS;
            
            return true;
        }

        /// <summary>
        /// strFileName is resolved against the transfer directory, and the existence check runs
        /// before any comms start. A missing file therefore returns EXIT_PUTZIP_FILEDOESNOTEXIST
        /// without stopping or restarting the service.
        /// </summary>
        public bool PerformBatchPutZip(string strFileName, ref eExitCodes eRetCode)
        {
            string strUserInput = "putzip " + strFileName;
            string strInput = "";
            bool bFlag;
            bool bPermFailure = false;
            string strLog;

            // Check file exists
            string strPathName = clsConfiguration.GetTransferDirectory() + "\\" + strFileName;
            if (!File.Exists(strPathName))
            {
                strLog = strFileName + " does not exist. Aborting Transfer";
                objLogger.LogToFile(ref strLog);
                eRetCode = eExitCodes.EXIT_PUTZIP_FILEDOESNOTEXIST;
                return false;
            }

            bFlag = PerformBatchStart(false, ref eRetCode);
            if (!bFlag)
            {
                if (eHandlerRetCode == eExitCodes.EXIT_CONNECTIONFAILURE)
                    eRetCode = eExitCodes.EXIT_CONNECTIONFAILURE;
                else
                    eRetCode = eExitCodes.EXIT_GENERAL_FAILURE;

                // this is to ensure that serial comms and logging are teminated before app termination                
                PerformBatchStop(ref eRetCode);

                return false;
            }

            bFlag = ProcessUserFunctionType(strUserInput, ref strInput,ref bPermFailure);
            if (!bFlag)
            {
                objLogger.LogToFile(ref strInput);
                PerformBatchStop(ref eRetCode);
                eRetCode = eExitCodes.EXIT_GENERAL_FAILURE;
                return false;
            }

            bFlag = PerformBatchStop(ref eRetCode);
            if (!bFlag)
            {
                eRetCode = eExitCodes.EXIT_GENERAL_FAILURE;
                return false;
            }

            eRetCode = eExitCodes.EXIT_SUCCESS;


            return true;
        }

        /// <summary>
        /// Writes the SERIAL_PORT config entry without opening comms. It returns false with
        /// EXIT_GENERAL_FAILURE if WriteSerialPortConfig reports a failure.
        /// </summary>
        public bool PerformBatchSetComPortName(string strPortName, ref eExitCodes eRetCode)
        {
            String strLog = "";
           
            clsPortConfiguration objPortConfig = new clsPortConfiguration(clsConfiguration.GetDynoSerialConfigPathName());
            bool bFlag = objPortConfig.WriteSerialPortConfig("SERIAL_PORT", strPortName);
            if (!bFlag)
            {
                strLog = "Unable to Write to Configuration File";
                objLogger.LogToFile(ref strLog);
                eRetCode = eExitCodes.EXIT_GENERAL_FAILURE;
                return false;
            }

            strLog = "Written to File Successfully [SERIALPORT = " + strPortName + "]";
            objLogger.LogToFile(ref strLog);

            eRetCode = eExitCodes.EXIT_SUCCESS;
            return true;
        }

        /// <summary>
        /// Compares a version given by the caller with the device's FT version, which the "start"
        /// reply delivers. A true return means the check ran, and the comparison result is in
        /// eRetCode.
        /// </summary>
        public bool PerformBatchTestFtVersionNo(string strVersionToCheck, ref eExitCodes eRetCode)
        {
            // Check the input (must be of the form 1.5.2 etc.)
            char[] delimiterChars = {'.'};
            // With RemoveEmptyEntries, "1..5.2" still yields three parts. "1.5" yields two and is
            // rejected before any comms start.
            string[] strParts = strVersionToCheck.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);

            if (strParts.Length != 3)
            {
                eRetCode = eExitCodes.EXIT_FT_VERSION_INPUTSYNTAX;
                return false;
            }

            bool bFlag; 

            bFlag = PerformBatchStart(true, ref eRetCode);
            if (!bFlag)
            {
                if (eHandlerRetCode == eExitCodes.EXIT_CONNECTIONFAILURE)
                    eRetCode = eExitCodes.EXIT_CONNECTIONFAILURE;
                else
                    eRetCode = eExitCodes.EXIT_GENERAL_FAILURE;

                // this is to ensure that serial comms and logging are teminated before app termination                
                PerformBatchStop(ref eRetCode);

                return false;
            }

            // strFtVersion is only filled when the handler accepted a RESP_START reply. If it is
            // still empty, this yields zero parts and an invalid-version result.
            string[] strDeviceParts = strFtVersion.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries); 
            if ( strDeviceParts.Length != 3) // some problem with version number ?
            {
                eRetCode = eExitCodes.EXIT_FT_VERSION_DEVICE_INVALIDVERSIONNO;
            }
            else
            {
                // The parts are compared numerically from left to right, and the first difference
                // decides. Input 1.5.2 against device 1.6.0: equal at 1, then 5 < 6 gives
                // EXIT_FT_VERSION_LATER, meaning the device is later. Input 2.0.0 against device
                // 1.9.9 gives EXIT_FT_VERSION_EARLIER. EQUAL is set only when the third part also
                // matches.
                try
                {
                    // Perform version check
                    for (int i = 0; i < strDeviceParts.Length; i++)
                    {
                        // strParts has exactly three entries here, because of the check above, so
                        // the index cannot run past the end.
                        int nInputParts = Convert.ToInt32(strParts[i]);
                        int nDeviceParts = Convert.ToInt32(strDeviceParts[i]);

                        if (nInputParts > nDeviceParts)
                        {
                            eRetCode = eExitCodes.EXIT_FT_VERSION_EARLIER;
                            break;
                        }
                            
                        else if (nInputParts < nDeviceParts)
                        {
                            eRetCode = eExitCodes.EXIT_FT_VERSION_LATER;
                            break;
                        }
                        else if (i == strDeviceParts.Length - 1)
                            eRetCode = eExitCodes.EXIT_FT_VERSION_EQUAL;

                    }
                }
                catch (Exception ex)
                {
                    string strEx = ex.Message;
                    // A non-numeric or out-of-range part on either side throws during conversion,
                    // and the result becomes an input syntax error.
                    eRetCode = eExitCodes.EXIT_FT_VERSION_INPUTSYNTAX;
                }
            }

            // Stop runs whatever the comparison found. Only a failed stop replaces the version
            // result with EXIT_GENERAL_FAILURE.
            bFlag = PerformBatchStop(ref eRetCode);
            if (!bFlag)
            {
                eRetCode = eExitCodes.EXIT_GENERAL_FAILURE;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Works like PerformBatchTestFtVersionNo, but compares against the Dyno version, the
        /// second item of the "start" reply, and uses the DYNO exit codes.
        /// </summary>
        public bool PerformBatchTestDynoVersionNo(string strVersionToCheck, ref eExitCodes eRetCode)
        {
            // Check the input (must be of the form 1.5.2 etc.)
            char[] delimiterChars = { '.' };
            string[] strParts = strVersionToCheck.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);

            if (strParts.Length != 3)
            {
                eRetCode = eExitCodes.EXIT_DYNO_VERSION_INPUTSYNTAX;
                return false;
            }

            bool bFlag;

            bFlag = PerformBatchStart(true, ref eRetCode);
            if (!bFlag)
            {
                if (eHandlerRetCode == eExitCodes.EXIT_CONNECTIONFAILURE)
                    eRetCode = eExitCodes.EXIT_CONNECTIONFAILURE;
                else
                    eRetCode = eExitCodes.EXIT_GENERAL_FAILURE;

                // this is to ensure that serial comms and logging are teminated before app termination                
                PerformBatchStop(ref eRetCode);

                return false;
            }

            // strDynoVersion is only filled by an accepted RESP_START reply.
            string[] strDeviceParts = strDynoVersion.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);
            if (strDeviceParts.Length != 3) // some problem with version number ?
            {
                eRetCode = eExitCodes.EXIT_DYNO_VERSION_DEVICE_INVALIDVERSIONNO;
            }
            else
            {
                try
                {
                    // Perform version check
                    for (int i = 0; i < strDeviceParts.Length; i++)
                    {
                        int nInputParts = Convert.ToInt32(strParts[i]);
                        int nDeviceParts = Convert.ToInt32(strDeviceParts[i]);

                        if (nInputParts > nDeviceParts)
                        {
                            eRetCode = eExitCodes.EXIT_DYNO_VERSION_EARLIER;
                            break;
                        }

                        else if (nInputParts < nDeviceParts)
                        {
                            eRetCode = eExitCodes.EXIT_DYNO_VERSION_LATER;
                            break;
                        }
                        else if (i == strDeviceParts.Length - 1)
                            eRetCode = eExitCodes.EXIT_DYNO_VERSION_EQUAL;

                    }
                }
                catch (Exception ex)
                {
                    string strEx = ex.Message;
                    eRetCode = eExitCodes.EXIT_DYNO_VERSION_INPUTSYNTAX;
                }
            }

            bFlag = PerformBatchStop(ref eRetCode);
            if (!bFlag)
            {
                eRetCode = eExitCodes.EXIT_GENERAL_FAILURE;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tears down in the reverse order of PerformBatchStart and then restarts the
        /// DynoClientSerial service. The return value reflects only the "exit" command, so outside
        /// console mode it is always true. eRetCode is passed in but never assigned here.
        /// </summary>
        private bool PerformBatchStop(ref eExitCodes eRetCode)
        {
            string strLog = "";
            bool bFlag = true;
            bool bPermFailure = false;
            
            // The "exit" command is sent only in console mode, and it is not waited on. If it
            // fails, comms, logging and the service are still stopped and restarted below.
            if (objManager.bConsoleMode)
            {
                // ProcessUserFunctionType returns straight after posting "exit" and does not wait
                // for its reply.
                bFlag = ProcessUserFunctionType("exit", ref strLog, ref bPermFailure);
                if (!bFlag)
                {
                    strLog = "*** Error In Stopping Serial Comms ****";
                    objLogger.LogToFile(ref strLog);
                }
                Thread.Sleep(100);
            }

            // Comms and the UI thread are stopped even if the exit command failed.
            objManager.StopConsoleSerialComms();

            objManager.stopUIServiceThread();

            strLog = "**************** Ending Application ********************";
            objLogger.LogToFile(ref strLog);

            // A pause after the closing log line and before the logger stops.
            Thread.Sleep(500);

            objLogger.stopLogging();

            // restart the Dyno Client Service
            clsServiceController objServices = new clsServiceController(
                "DynoClientSerial");
            // The service is restarted on every path through this method, including after a failed
            // batch command.
            objServices.PerformStart();

            // Only false when the console-mode exit command could not be posted.
            return bFlag;
        }
       
        #endregion
        
        /// <summary>
        /// Runs as the callback for replies to posted commands. It turns the reply into an
        /// eExitCodes value in eHandlerRetCode and then, unless the reply is for the exit command,
        /// pulses objReturnSignal so that the blocked ProcessUserFunctionType call resumes. Every
        /// case that returns early leaves the waiter blocked until a later message arrives.
        /// </summary>
        private void PerformMessageBatchHandling(sUserProcessInfo objMsg)
        {
            string strLog;
            
            //<< Obtain response code from Message
            FtErrReponses eResponseCode = objMsg.eResponseCode;

            // Check for Serial Comms failure
            if ( eResponseCode == FtErrReponses.ERR_CONNECT)
            {
                // A connection error overrides the reply type and still reaches the pulse below.
                eHandlerRetCode = eExitCodes.EXIT_CONNECTIONFAILURE;
            }
            else
            {
                UserResponses eResponseType = objMsg.eUserUpdateType;

                switch (eResponseType)
                {
                    // Falls through to the pulse without changing eHandlerRetCode, so the waiter
                    // sees whatever value was stored before.
                    case UserResponses.RESP_NONE:
                        break;

                    // Progress and test messages end here without a pulse, and the command keeps
                    // waiting.
                    case UserResponses.RESP_TEST:
                    case UserResponses.RESP_STATUSUPDATE:
                        return;

                    case UserResponses.RESP_START:
                        if (eResponseCode != FtErrReponses.ERR_NONE)
                        {
                            eHandlerRetCode = eExitCodes.EXIT_GENERAL_FAILURE;
                            break;
                        }
                        // The reply carries the FT version at index 0 and the Dyno version at
                        // index 1. These are read by the version tests after PerformBatchStart
                        // returns.
                        strFtVersion = objMsg.objArrayData[0].ToString();
                        strDynoVersion = objMsg.objArrayData[1].ToString();
                        eHandlerRetCode = eExitCodes.EXIT_SUCCESS;
                        break;
                    case UserResponses.RESP_EXIT_CONSOLE:
                        if (eResponseCode != FtErrReponses.ERR_NONE)
                        {
                            eHandlerRetCode = eExitCodes.EXIT_GENERAL_FAILURE;
                            break;
                        }
                        eHandlerRetCode = eExitCodes.EXIT_SUCCESS;
                        break;
                    case UserResponses.RESP_CONNECT:
                        // << do nothing ... Expect a resp start in future ..
                        if (eResponseCode != FtErrReponses.ERR_NONE)
                        {
                            eHandlerRetCode = eExitCodes.EXIT_GENERAL_FAILURE;
                            break;
                        }
                        eHandlerRetCode = eExitCodes.EXIT_SUCCESS;
                        break;
                    case UserResponses.RESP_SYNC_REMOTE:
                        // << do nothing ... Expect a resp start in future ..
                        if (eResponseCode != FtErrReponses.ERR_NONE)
                        {
                            eHandlerRetCode = eExitCodes.EXIT_GENERAL_FAILURE;
                            break;
                        }
                        eHandlerRetCode = eExitCodes.EXIT_SUCCESS;
                        break;
                    case UserResponses.RESP_SERIALNO:
                        if (eResponseCode != FtErrReponses.ERR_NONE)
                        {
                            eHandlerRetCode = eExitCodes.EXIT_GENERAL_FAILURE;
                            break;
                        }
                        // An empty data list still counts as success, but the serial number is
                        // then neither logged nor stored.
                        if (objMsg.objArrayData.Count != 0)
                        {
                            strLog = "Serial Number Obtained :" + objMsg.objArrayData[0].ToString();
                            objLogger.LogToFile(ref strLog);
                            objManager.strPC104SerialNumber = objMsg.objArrayData[0].ToString();
                        }
                        eHandlerRetCode = eExitCodes.EXIT_SUCCESS;
                        break;
                    case UserResponses.RESP_GET_LOGFILESONLY:
                        if (eResponseCode != FtErrReponses.ERR_NONE)
                        {
                            eHandlerRetCode = eExitCodes.EXIT_GENERAL_FAILURE;
                            break;
                        }
                        // The progress text is published through a static field on
                        // ClsDownLoadHolder.
                        ClsDownLoadHolder.GlobalProgressMsg = "All Log Files have Transferred Successfully";
                        eHandlerRetCode = eExitCodes.EXIT_SUCCESS;
                        break;
                    case UserResponses.RESP_GET_CONFIGFILESONLY:
                        // Sent after each file; only a failure ends the command.
                        if (eResponseCode == FtErrReponses.ERR_NONE)
                            return;
                        // Only a failed per-file reply gets here, and it ends the wait with a
                        // general failure.
                        eHandlerRetCode = eExitCodes.EXIT_GENERAL_FAILURE;
                        break;
                    // Success on this reply and on the file-complete reply both wake the waiter.
                    case UserResponses.RESP_GET_FULLBACKUP:
                        if (eResponseCode != FtErrReponses.ERR_NONE)
                        {
                            eHandlerRetCode = eExitCodes.EXIT_GENERAL_FAILURE;
                            break;
                        }
                        // Do Nothing - Expect a file complete message
                        eHandlerRetCode = eExitCodes.EXIT_SUCCESS;
                        break;

                    case UserResponses.RESP_FILEDOWNLOADCOMPLETE:
                        if (eResponseCode != FtErrReponses.ERR_NONE)
                        {
                            eHandlerRetCode = eExitCodes.EXIT_GENERAL_FAILURE;
                            break;
                        }
                        // Done
                        eHandlerRetCode = eExitCodes.EXIT_SUCCESS;
                        break;

                    case UserResponses.RESP_PUTZIPFILE:
                        if (eResponseCode != FtErrReponses.ERR_NONE)
                        {
                            eHandlerRetCode = eExitCodes.EXIT_GENERAL_FAILURE;
                            break;
                        }
                        ClsDownLoadHolder.GlobalProgressMsg = "File Transfer & UnZipped Completed Successfully";
                        eHandlerRetCode = eExitCodes.EXIT_SUCCESS;
                        break;
                    default:
                        return;
                }
            }

            // Signal Return code for the thread

            if ( objMsg.eFunctNo != WinConsoleFunctions.FUNCTION_EXIT_CONSOLE)
                lock (objReturnSignal) 
                {
                    // Taking the lock here blocks until the waiter in ProcessUserFunctionType has
                    // released it inside Monitor.Wait, so the pulse lands on a waiting thread.
                    Monitor.Pulse(objReturnSignal); 
                }

 
        }

        /// <summary>
        /// Maps the first word of strData, ignoring case, to a console function, posts it to the UI
        /// thread and, except for "exit", blocks until the reply handler pulses. It returns true
        /// only if eHandlerRetCode is EXIT_SUCCESS after the wait. strData must contain at least
        /// one non-space word, because the first split part is read without a length check.
        /// </summary>
        public bool ProcessUserFunctionType(string strData, ref string strErrMsg, ref bool bPermFailure)
        {
            WinConsoleFunctions eFunctType = WinConsoleFunctions.FUNCTION_UNKNOWN;
            bool bInterruptable = false;
            string strUserBuffer = strData;
            string strLog;
            bool bWaitFlag = true;
            // bPermFailure is reset at entry and is not set anywhere else in this method.
            bPermFailure = false;

            char[] delimiterChars = { ' ' };
            // The whole string, together with its space-separated words, is forwarded to the UI
            // thread, so arguments such as the file name after "putzip" travel in strParts.
            string[] strWordParts = strUserBuffer.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);

            // Check for port availability -
            if (!objManager.objPort.IsSerialThreadStarted())
            {
                // Fails when comms have not been started, as PerformBatchStart does for every
                // batch command. The error text goes back through strErrMsg as well as into the
                // log.
                strErrMsg = " Error: Need to Start Serial Comms Process";
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }

            // A second readiness check on the manager, with the same error text as the one above.
            if(!objManager.DoesPortNeedTobeOpenOnly())
            {
                strErrMsg = " Error: Need to Start Serial Comms Process";
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }

            // Lower-casing the word makes "GetConfig" and "getconfig" select the same function.
            string strData1 = strWordParts[0].ToLower();
            switch (strData1)
            {
                case "putconfig":
                    eFunctType = WinConsoleFunctions.FUNCTION_PUT_CONFIGFILESONLY;
                    break;
                case "getlogfiles":
                    eFunctType = WinConsoleFunctions.FUNCTION_GET_LOGFILESONLY;
                    break;
                case "getfullbackup":
                    eFunctType = WinConsoleFunctions.FUNCTION_GET_FULLBACKUP;
                    break;
                case "getconfig":
                    eFunctType = WinConsoleFunctions.FUNCTION_GET_CONFIGFILESONLY;
                    break;
                case "putzip":
                    eFunctType = WinConsoleFunctions.FUNCTION_PUTZIPFILE;
                    break;
                case "sync":
                    eFunctType = WinConsoleFunctions.FUNCTION_SYNC_REMOTE;
                    break;
                case "connect":
                    eFunctType = WinConsoleFunctions.FUNCTION_CONNECT;
                    break;
                case "batchconnect":
                    eFunctType = WinConsoleFunctions.FUNCTION_BATCHCONNECT;
                    break;
                case "ftver":
                    eFunctType = WinConsoleFunctions.FUNCTION_VERSIONNO;
                    break;
                case "dynover":
                    eFunctType = WinConsoleFunctions.FUNCTION_DYNOVERSIONNO;
                    break;
                case "exit":
                    eFunctType = WinConsoleFunctions.FUNCTION_EXIT_CONSOLE;
                    break;
                case "start":
                    eFunctType = WinConsoleFunctions.FUNCTION_START;
                    strLog = "About Start Initiation .... ";
                    objLogger.LogToFile(ref strLog);
                    break;
                case "allversionnos":
                    eFunctType = WinConsoleFunctions.FUNCTION_ALLVERSIONNO;
                    strLog = "Get All Peripheral Version No .... ";
                    objLogger.LogToFile(ref strLog);
                    break;
                case "getserialnumber":
                    eFunctType = WinConsoleFunctions.FUNCTION_PC104_SERIALNO;
                    strLog = "About Get Serial Nos .... ";
                    objLogger.LogToFile(ref strLog);
                    break;

                default: // << Not needed really as less often used console functions
                    break;
            }

            // Any word not listed above stays FUNCTION_UNKNOWN and is rejected before anything is
            // posted to the UI thread.
            if (eFunctType == WinConsoleFunctions.FUNCTION_UNKNOWN)
            {
                strLog = "User Function Type unknown ************";
                objLogger.LogToFile(ref strLog);
                return false;
            }


            // Now setup the message for the UI Thread here...
            // The return lock is taken first, so the handler's pulse cannot come before the wait.
            lock (objReturnSignal)
            {
                lock (objManager.objUIInputSignal)
                {
                    // dataUserInput is shared with the UI thread, so every field is written while
                    // holding objUIInputSignal, and the pulse comes only after all of them are
                    // set.
                    objManager.dataUserInput.eFunctNo = eFunctType;
                    objManager.dataUserInput.strData = strData;
                    objManager.dataUserInput.strParts = strWordParts;
                    // Batch commands are always posted as not interruptable.
                    objManager.dataUserInput.bInterruptable = bInterruptable;
                    objManager.dataUserInput.ClassFunctionHandler = BatchMessageHandler;

                    // Wakes the UI thread that is waiting on objUIInputSignal. The inner lock is
                    // released before this thread waits for the reply.
                    Monitor.Pulse(objManager.objUIInputSignal);
                }

                // No wait for "exit", and the handler does not pulse for it either. A wait here
                // would never end.
                if (eFunctType != WinConsoleFunctions.FUNCTION_EXIT_CONSOLE)
                {
                    // Wait releases objReturnSignal so that the handler can take it and pulse,
                    // then takes it back before returning.
                    bWaitFlag = Monitor.Wait(objReturnSignal);
                    if ( ! bWaitFlag) 
                    {
                        eHandlerRetCode = eExitCodes.EXIT_CONNECTIONFAILURE;
                        return false;
                    }

                    if (eHandlerRetCode == eExitCodes.EXIT_SUCCESS)
                        return true;
                    else
                        return false;
                }
            }
            // Reached only by "exit", which counts as a success once it has been posted.
            return true;
        }

        #region "OTHER CONFIG FUNCTIONS USED BY COMMS"

        /// <summary>
        /// Chooses the "Dyno*.zip" file with the greatest ordinal name. Any file after the first
        /// whose name without extension does not split into exactly three parts on spaces and dots
        /// makes it return false.
        /// </summary>
        public bool GetLatestAndSetUpFirmwareFile(ref string strLatestFirmwareFile)
        {
            // Searches the firmware transfer directory for names matching Dyno*.zip. GetFiles
            // returns full paths, so the chosen value is a full path.
            string strFirmDir = clsConfiguration.GetFirmwareTransferDirectory();
            string[] arrFiles = System.IO.Directory .GetFiles(strFirmDir, "Dyno*.zip");
            
            // No matching files means there is nothing to choose, and strLatestFirmwareFile is
            // left unchanged.
            if (arrFiles.Length == 0)
            {
                return false;
            }
            else if (arrFiles.Length == 1)
            {
                // A single match is returned as it is, without the three-part name check.
                strLatestFirmwareFile = arrFiles [0];
                return true;
            }
            else
            {
                // The first file is taken as the current best. The loop starts at 1, so the first
                // file's name is never checked.
                int nIndex = 0;
                string strHold = arrFiles [0];

                for (int i = 1; i < arrFiles.Length; i++)
                {
                    char[] delimiterChars = { ' ', '.' };
                    // The name is split on spaces and dots after the .zip is removed. "Dyno FT 1"
                    // gives three parts, while "Dyno 1.3.5" gives four and makes the whole call
                    // return false.
                    string[] strWordParts = Path.GetFileNameWithoutExtension(arrFiles[i]).Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);
                    if (strWordParts.Length != 3)
                    {
                        return false;
                    }

                    // The comparison is ordinal on the full path, character by character. "Dyno
                    // 1.10.zip" sorts before "Dyno 1.9.zip" because '1' < '9', so "Dyno 1.9.zip"
                    // would be chosen.
                    int nCompare = String.CompareOrdinal(arrFiles[i], strHold);
                    // Valid comparison depends on Version. Dyno_FT_1.3.5.zip
                    if (nCompare > 0)
                    {
                        strHold = arrFiles[i];
                        nIndex = i;
                    }

                }

                // nIndex tracks strHold, so this returns the greatest name found. Ties keep the
                // earlier file.
                strLatestFirmwareFile = arrFiles[nIndex];
                return true;
            }
        }

        #endregion


    }
}
