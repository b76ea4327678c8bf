/*
 * Runs the main window's startup, port-list setup and shutdown, and hands typed console commands
 * to a UI service thread. frmMain_Load works through a fixed order: it stops the DynoClientSerial
 * service, starts the UI service thread, shows the port dialog, fills the port lists, opens serial
 * comms, sends "start", runs customer calibration, fills the grids and only then enables the
 * timer. ProcessUserFunctionType turns the first word of a command into a WinConsoleFunctions
 * value and checks permission. It then writes the request into objManager.dataUserInput under a
 * lock on objManager.objUIInputSignal and pulses it so the waiting thread picks the request up.
 * Any close, whether from a failed startup step or from the user, raises FormClosing, which calls
 * PerformShutdown to stop comms, the UI thread and the logger in that order.
 */
using System.Diagnostics.CodeAnalysis;
using MiriTor;
using MiriTor.Serial;
using System;
using System.Windows.Forms;
using System.IO.Ports;
using Parity = System.IO.Ports.Parity;
using StopBits = System.IO.Ports.StopBits;

namespace DynoConfigurator
{
    public partial class frmMain : Form 
    {
        #region FrmMain Routines

        private void lblPortConfig_Click(object sender, EventArgs e)
        {

        }

        private void splitPortSubContainer_Panel1_Paint(object sender, PaintEventArgs e)
        {

        }
        /// <summary>
        /// Fills lstPortName with the COM ports found and selects the one saved in the dyno serial
        /// config file. It fills the baud, parity and stop-bit lists with fixed choices locked at
        /// 19200, NONE and 1. Returns true only when a saved port was read and at least one port
        /// exists. Any exception returns false with no message or log. It runs at startup and again
        /// from btnPortScan_Click.
        /// </summary>
        private bool LoadPortConfiguration()
        {
            string sErr;
            
            // GetAllAvailableComPorts receives this array by ref. The array's Length after that
            // call decides both the no-port branch and how many entries go into lstPortName.
            string[] strAvailablePorts = new string[50];

            try
            {
                var objPConfig = new clsPortConfiguration(clsConfiguration.GetDynoSerialConfigPathName());

                string strFriendly = "";
                lblReturnData.Text = "";

                // First clear all items
                lstPortName.Items.Clear();
                // Each call appends fresh items, so without these clears a second call from the
                // port-scan button would leave duplicate entries in every list.
                lstStopBits.Items.Clear();
                lstBaudRate.Items.Clear();
                lstParity.Items.Clear();

                // strFriendly receives the value stored under "SERIAL_PORT". A false result skips
                // all list filling and goes to the message in the else branch.
                bool bResult = objPConfig.ReadSerialPortConfig("SERIAL_PORT", ref strFriendly);
                if (bResult) 
                {
                    // An empty saved value returns before the port list is filled, so lstPortName
                    // stays empty and the rescan button is the way to fill it.
                    if (strFriendly == "")
                    {
                        FrmErrorMsg fErrMsg = new FrmErrorMsg();
                        fErrMsg.strErrorMsg = "No Dyno Default Port Configuration Available. Select from the list";
                        fErrMsg.ShowDialog();
                        return false;
                    }
                    else if (strFriendly == "FTDI,DESCRIPTION=DD Serial Dyno")
                    {
                        // A saved value that names the FTDI device by its description is turned
                        // into a COM name. The device is opened, its COM number is read, and the
                        // device is disposed; a number of 5 gives "COM5", which is then looked up
                        // in the list like any saved name.
                        INativeSerialPort nPort = FTDI_SerialPort.OpenByDescription ("DD Serial Dyno", true);
                        long nPort1 = ((FTDI_SerialPort) nPort).GetComPortNumber();
                        ((FTDI_SerialPort)nPort).Dispose();
                        strFriendly = string.Format("COM{0}", nPort1);
                    }

                    // Check available comports
                    bResult = clsPortConfiguration.GetAllAvailableComPorts(ref strAvailablePorts);
                    // With no ports, the port object is marked unavailable, "Unavailable" becomes
                    // the only list entry and false is returned, so the caller gets no real port
                    // to select.
                    if (strAvailablePorts.Length == 0)
                    {
                        FrmErrorMsg fErrMsg = new FrmErrorMsg();
                        fErrMsg.strErrorMsg = "No Com Ports are Available.";
                        fErrMsg.ShowDialog();
                        objManager.objPort.SetSerialCOMPortAvailable (false);      //This will stop any communication anyway                               
                        sErr = "Unavailable";
                        lstPortName.Items.Add(sErr); 

                        return false;
                    }

                    // Reaching here means at least one port exists, so the port object is marked
                    // available again; a previous scan that found none may have cleared this flag.
                    objManager.objPort.SetSerialCOMPortAvailable (true);

                    for (int i = 0; i < strAvailablePorts.Length; i++)
                    {
                        lstPortName.Items.Add(strAvailablePorts[i]);
                    }
                    
                    // ListBox.FindString matches the first item that starts with the given text,
                    // ignoring case. For example, "COM1" matches "COM10" if "COM10" is listed
                    // before "COM1".
                    int iFoundIndex = lstPortName.FindString(strFriendly);

                    // The fallback to index 0 cannot go out of range, because the empty-list case
                    // has already returned.
                    if (iFoundIndex == -1)              // Not Found 
                    {
                        sErr = "The Current Dyno Serial Com Port [" + strFriendly + "] is not available. Select from the available port list." ;
                        FrmErrorMsg fErrMsg = new FrmErrorMsg();
                        fErrMsg.strErrorMsg = sErr;
                        fErrMsg.ShowDialog();
                        objLogger.LogToFile(ref sErr);
                        lstPortName.SelectedIndex = 0;
                    }
                    else
                    {
                        lstPortName.SetSelected(iFoundIndex, true);
                    }

                    // sErr serves here only as a temporary string. The three lists are preset and
                    // then disabled, so the user cannot change them, and readers of their Text get
                    // 19200, NONE and 1.
                    sErr = "4800";
                    lstBaudRate.Items.Add(sErr);
                    sErr = "9600";
                    lstBaudRate.Items.Add(sErr);
                    sErr = "19200";
                    lstBaudRate.Items.Add(sErr);
                    lstBaudRate.Text = "19200";
                    lstBaudRate.Enabled = false;

                    sErr = "NONE";
                    lstParity.Items.Add(sErr);
                    sErr = "ODD";
                    lstParity.Items.Add(sErr);
                    sErr = "EVEN";
                    lstParity.Items.Add(sErr);
                    lstParity.Text = "NONE";
                    lstParity.Enabled = false;

                    sErr = "1";
                    lstStopBits.Items.Add(sErr);
                    sErr = "2";
                    lstStopBits.Items.Add(sErr);
                    lstStopBits.Text = "1";
                    lstStopBits.Enabled = false;

                    return true;
                }
                else
                {
                    FrmErrorMsg fErrMsg = new FrmErrorMsg();
                    fErrMsg.strErrorMsg = "No Dyno Default Port Configuration Available. Select from the list";
                    fErrMsg.ShowDialog();
                }
                
                // Reached only when ReadSerialPortConfig returned false.
                return false;
            }
            catch (System.Exception)
            {
                // Exceptions from the FTDI open, the cast or the config read all end here, and the
                // caller sees the same false as for a missing configuration.
                return false;
            }
        }

        /// <summary>
        /// Copies the form's current list selections into the caller's sSerialConfig. Parity text
        /// maps NONE/EVEN/ODD and stop-bit text maps 1/2; any other text falls back to Parity.None
        /// and StopBits.One. Because the baud rate is parsed first, a parse failure leaves
        /// objSerial untouched, writes the message to the console and returns false.
        /// </summary>
        private bool GetPortConfiguration (ref sSerialConfig objSerial)
        {
            bool bReturn;

            try
            {
                // Non-numeric text, such as the empty Text of a list with nothing selected, makes
                // Convert.ToInt32 throw, which sends control to the catch below.
                objSerial.nSerialBaudRate = Convert.ToInt32(lstBaudRate.Text);
                switch (lstParity.Text)
                {
                    case ("NONE"):
                        objSerial.eParity = Parity.None;
                        break;
                    case ("EVEN"):
                        objSerial.eParity = Parity.Even;
                        break;
                    case ("ODD"):
                        objSerial.eParity = Parity.Odd;
                        break;
                    default:
                        objSerial.eParity = Parity.None;
                        break;
                }

                switch (lstStopBits.Text)
                {
                    case ("1"):
                        objSerial.eStopBits = StopBits.One;
                        break;
                    case ("2"):
                        objSerial.eStopBits = StopBits.Two;
                        break;
                    default:
                        objSerial.eStopBits = StopBits.One;
                        break;
                }
                // The port name is copied as shown; with the "Unavailable" entry selected that
                // text becomes the port name.
                objSerial.strPortName = lstPortName.Text;
                bReturn = true;
            }
            catch (System.Exception e)
            {
                Console.WriteLine("Exception received : " + e.Message);
                bReturn = false;
            }
            return bReturn;
        }

        private void splitPortSubContainer_Panel2_Paint(object sender, PaintEventArgs e)
        {

        }

        /// <summary>
        /// Startup sequence; each failed step logs, restores the cursor and closes the form, which
        /// runs PerformShutdown through FormClosing. The order matters. The service must be stopped
        /// before the port is used. The UI service thread must run before the port dialog (which
        /// receives objManager) and before any command. startSerialComms must succeed before
        /// "start", because ProcessUserFunctionType refuses commands until the serial thread is
        /// running.
        /// </summary>
        private void frmMain_Load(object sender, EventArgs e)
        {
            try
            {
                // The timer stays off for the whole load and is switched on only as the last step
                // of a successful start, so it never runs on any early return.
                tmrMain.Enabled = false;
                bool bResult;
                string strErr = "";
             
                // Application.DoEvents lets the logo come to the front and paint before the
                // blocking steps below run on the UI thread.
                frmDynoLogo.BringToFront();
                Application.DoEvents();
                objLogger.startLogger();
                System.Threading.Thread.Sleep(50);

                strErr = "**************** Starting Application ********************";
                objLogger.LogToFile(ref strErr);
              
                ServiceTestStatus eResult = ServiceTestStatus.eNone;
                string strErrMsg = "";
                // A false result from PerformStop ends the program. A true result can still carry
                // eNotInstalled in eResult, which is checked in the else branch.
                clsServiceController nd = new clsServiceController("DynoClientSerial");
                bResult = nd.PerformStop (ref eResult, ref strErrMsg);
                if (bResult == false)
                {
                    Cursor = CurValue;

                    string sErrX = "The Dyno Client Serial Service failed to stop. Exiting program" + strErrMsg;
                    FrmErrorMsg fErrMsg = new FrmErrorMsg();
                    fErrMsg.StartPosition = FormStartPosition.CenterScreen;
                    fErrMsg.strErrorMsg = sErrX;
                    fErrMsg.ShowDialog();

                    sErrX = "The Dyno Client Serial Service failed to stop. Exiting program: Exception [" + strErrMsg +"]";
                   
                    objLogger.LogToFile(ref sErrX);

                    frmDynoLogo.Close();
                    Close();
                    return;
                }
                else
                {
                    // With the service not installed, the restart option is unchecked and
                    // disabled; its Checked value is passed into FrmPortConfig below.
                    if (eResult == ServiceTestStatus.eNotInstalled)
                    {
                        chkServiceRestart.Checked = false;
                        chkServiceRestart.Enabled = false;
                    }
                }
                  
                bool bCustConsoleMode1 = false;

                tabMain.SelectedIndex = 0;
                strCurrentTabValue = tabMain.SelectedTab.Tag.ToString();
                strCurrentTabValue.Trim();
             
                strErr = "Starting UI Service thread ...";
                objLogger.LogToFile(ref strErr);
                // Starts the thread that waits on objUIInputSignal for the requests that
                // ProcessUserFunctionType publishes; "start" below would sit unserved without it.
                objManager.startUIServiceThread();
                
                System.Threading.Thread.Sleep(50);
                frmMain frmMessage = this;

                // The dialog gets the form, manager and logger by ref together with the restart
                // flag. Its bProceedMain after ShowDialog returns decides whether startup goes on.
                FrmPortConfig frmPConfig = new FrmPortConfig(ref frmMessage, 
                                                            ref objManager, ref objLogger, chkServiceRestart.Checked);
                frmPConfig.ShowDialog();
                if (frmPConfig.bProceedMain == false)
                {
                    string strErr2 = "Error Occured. The Program will not proceed";
                    objLogger.LogToFileNew(strErr2);

                    objManager.stopUIServiceThread();
                    Cursor = CurValue;
                    frmDynoLogo.Close();
                    Close();
                    return;
                }

                this.Cursor = Cursors.WaitCursor;
                // Sets the mode label, its font and the help button from the global user mode.
                // Only customer mode calls UpdateTabControl, and only super mode shows btnHelp.
                // SetupMainPermissionWindow runs after the switch for every mode.
                switch (clsGlobalDefinitions.eCurrentUserMode)
                {
                    case (eMode.MODE_CUSTOMER):         
                        lblCurrentUserMode.Text = " - CUSTOMER MODE";
                        lblCurrentUserMode.Font = new System.Drawing.Font("Arial", 14, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                        UpdateTabControl();
                        btnHelp.Visible = false;
                        break;
                    case (eMode.MODE_SERVICE):
                        lblCurrentUserMode.Text = " - SERVICE MODE";
                        lblCurrentUserMode.Font = new System.Drawing.Font("Arial", 14, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                        btnHelp.Visible = false;
                        break;
                    case (eMode.MODE_SUPER):
                        lblCurrentUserMode.Text = " - SERVICE MODE";
                        lblCurrentUserMode.Font = new System.Drawing.Font("Arial", 14, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                        btnHelp.Visible = true;       // Make the Comms help visible
                        break;
                    default:
                        break;
                }
                SetupMainPermissionWindow();

                if (bCustConsoleMode1)
                {
                    btnRawStartStop.Text = "Stop - Raw Data Display";
                }
                else
                {
                    btnRawStartStop.Text = "Start - Raw Data Display";
                }

                // Sets the next dyno check deadline to TIMEOUTDYNOCHECK seconds after the current
                // time.
                clsGlobalDefinitions.dtCheckTime = DateTime.Now;
                clsGlobalDefinitions.dtCheckTime = clsGlobalDefinitions.dtCheckTime.AddSeconds(clsGlobalDefinitions.TIMEOUTDYNOCHECK);

                tabCalibrate.SelectedIndex = 0;
                // Setting SelectedIndex to a value it already has raises no SelectedIndexChanged
                // event. Calling the handler directly makes the calibrate tab's setup run for
                // index 0 in every case.
                tabCalibrate_SelectedIndexChanged(tabCalibrate, EventArgs.Empty);

                txtCommandEntry.Focus();
                this.Enabled = false;
                System.Threading.Thread.Sleep(50);

                strErr = "Loading Current Port Configuration ...";
                objLogger.LogToFile(ref strErr);
                // The return value is ignored, so the port lists can be left empty. The settings
                // actually used for comms come from the config file through
                // objPConfig.GetPortConfiguration into objPSerial, not from the list selections.
                LoadPortConfiguration();
                
                var objPConfig = new clsPortConfiguration(clsConfiguration.GetDynoSerialConfigPathName());
                bResult = objPConfig.GetPortConfiguration(ref objPSerial);
             
                strErr = "*** Got Here 1****[" + bResult + "]";
                objLogger.LogToFile(ref strErr);
                // objPSerial is passed by ref into startSerialComms. On failure the form closes
                // before any command is sent.
                bResult = objManager.startSerialComms (ref objPSerial);
                if (!bResult)
                {
                    strErr = "*** Error In Starting Serial Comms ****";
                    objLogger.LogToFile(ref strErr);
                    frmDynoLogo.Close();
                    Cursor = CurValue;
                    Close();
                    return;
                }

                System.Threading.Thread.Sleep(1500);
                strErr = "";
                bool bPerFailed = false; 

                // "start" goes through the same path as a typed command, including the
                // serial-thread and permission checks. A true return only means the request was
                // handed to the UI service thread.
                bResult = ProcessUserFunctionType("start", ref strErr, ref bPerFailed);
                if (!bResult)
                {
                    strErr = "*** Error In executing 'Start' Command ****";
                    objLogger.LogToFile(ref strErr);
                    frmDynoLogo.Close();
                    objManager.stopUIServiceThread();
                    Cursor = CurValue;
                    Close();
                    return;
                }
                // Waits (letting the start reply through to MessageHandler) until the controller
                // has finished its start sequence, which reads the serial number, before
                // calibration data is requested; at most 20 s.
                for (int nWait = 0; nWait < 200 && strlblFtVersionNo == ""; nWait++)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(100);
                }
                string strActCalibrationFileName = "";
                bool bDriveUnitFake = false;
                // PerformCustomerCalibration fills strActCalibrationFileName, which is shown in
                // two labels, and bDriveUnitFake, which decides whether the mode labels and
                // permissions are set up again.
                objCali = new clsCalibration(objManager, objLogger);
                bool bDriveUnit = false;

                bResult = objCali.PerformCustomerCalibration(ref frmDynoLogo, ref strErr, ref strActCalibrationFileName, ref bDriveUnitFake);

                if (!bResult)
                {
                    FrmErrorMsg fErrMsg = new FrmErrorMsg();
                    fErrMsg.strErrorMsg = "Contact MiriTor Service Department : " + strErr;
                    fErrMsg.ShowDialog();

                    strErr = "*** Error In Starting Serial Comms ****";
                    objLogger.LogToFile(ref strErr);
                    objManager.stopUIServiceThread();
                    Cursor = CurValue;
                    Close();
                    return;
                }
                PopulateDynoData();
                lblCustCalFileInfo.Text = strActCalibrationFileName;

                
                // When the calibration sets bDriveUnitFake, the mode label and help button are set
                // again and permissions are reapplied after calibration. In this block super mode
                // is labelled " - SUPER MODE".
                if (bDriveUnitFake)
                {
                    switch (clsGlobalDefinitions.eCurrentUserMode)
                    {
                        case (eMode.MODE_CUSTOMER):
                            lblCurrentUserMode.Text = " - CUSTOMER MODE";
                            lblCurrentUserMode.Font = new System.Drawing.Font("Arial", 14, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                            btnHelp.Visible = false;
                            break;
                        case (eMode.MODE_SERVICE):
                            lblCurrentUserMode.Text = " - SERVICE MODE";
                            lblCurrentUserMode.Font = new System.Drawing.Font("Arial", 14, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                            btnHelp.Visible = false;
                            break;
                        case (eMode.MODE_SUPER):
                            lblCurrentUserMode.Text = " - SUPER MODE";
                            lblCurrentUserMode.Font = new System.Drawing.Font("Arial", 14, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                            btnHelp.Visible = true;       // Make the Comms help visible
                            break;
                        default:
                            break;
                    }
                    SetupMainPermissionWindow();
                }

                if (bDriveUnit == false)
                {

                    DrivingRoutine(16, 48);
                    lblCalFileInfo.Text = strActCalibrationFileName;
                    
                    // The analog calibration grid is filled with selection turned off and a
                    // maximum selection value of 2. Its selection is cleared after filling so no
                    // cell starts highlighted. The customer analog grid is filled with false as
                    // the last argument.
                    dataGridCalAnalog.bSelectionDisabled = true;
                    dataGridCalAnalog.nMaxSelectionVal = 2;
                    dataGridCalAnalog.SelectionMode = DataGridViewSelectionMode.CellSelect;
                    PopulateAnalogGridWithValues(dataGridCalAnalog, bShowall, true);
                    dataGridCalAnalog.ClearSelection();
                    PopulateAnalogGridWithValues(dataGridCustCalAnalog, bShowall, false);
                    btnSaveCal.Enabled = false;
                    

                    dataGridCalMech.bSelectionDisabled = true;
                    dataGridCalMech.nMaxSelectionVal = 2;
                    PopulateMechGridWithValues(dataGridCalMech, bShowall);
                    dataGridCalMech.ClearSelection();
                    
                    dataGridCalMisc.bSelectionDisabled = true;
                    dataGridCalMisc.nMaxSelectionVal = 2;
                    PopulateMiscGridWithValues(dataGridCalMisc, bShowall);
                    dataGridCalMisc.ClearSelection();
                    PopulateMiscGridCustWithValues(dataGridCustCalMisc, bShowall);

                    PopulateDigitalGridCustWithValues(dataGridCustCalDigital, bShowall);
                    PopulateDigitalGridCustWithValues(dataGridCalDigital, bShowall);

                    // The serial number label is overwritten only when the manager already holds a
                    // non-empty serial number; otherwise it keeps its designer text.
                    if (objManager.strPC104SerialNumber != "")
                    {
                        lblDynoSerialNo.Text = objManager.strPC104SerialNumber;
                    }
                    bRefreshDigitalGrid = true;
                }
                Cursor = CurValue;

              
              
                // Global state is reset just before the timer starts: the main window is marked
                // open, console mode is off, and the invalid-data and buffer-exceeded counts start
                // from 0.
                clsGlobalDefinitions.eWinState = clsGlobalDefinitions.sWindowOpen.eMain;
                clsGlobalDefinitions.bPutDynoInConsoleMode = false;
                clsGlobalDefinitions.nInValidDataCount = 0;
                clsGlobalDefinitions.nBufferExceeded = 0;

                frmDynoLogo.Close();
                tmrMain.Enabled = true;
              
            }
            catch (System.Exception ex2)
            {
                // Any exception during startup is logged with its message, and the form closes,
                // which still runs PerformShutdown. The null check covers a failure before the
                // logo exists.
                objLogger.LogToFileNew("Exception : Main Frm occured: " + ex2.Message);
                Cursor = CurValue;

                if (frmDynoLogo != null)
                { 
                    frmDynoLogo.Close();
                }
                Close();
            }
            
            return;
        }

        /// <summary>
        /// Tears down in dependency order. If console mode is on, "exit" is sent through the UI
        /// service thread, which must happen before that thread is stopped. Then console serial
        /// comms stop, then the UI service thread stops. The logger stops last so every earlier
        /// step can still log. Always returns true; a failed "exit" is only logged.
        /// </summary>
        public bool PerformShutdown()
        {
            string strErrMsg = "";

            if (objManager.bConsoleMode)
            {
                bool bPerFailed = false;
                bool bResult = ProcessUserFunctionType("exit", ref strErrMsg, ref bPerFailed);       
                if (!bResult)
                {
                    strErrMsg = "*** Error In Stopping Serial Comms ****";
                    objLogger.LogToFile(ref strErrMsg);
                }
                // The 100 ms pause gives the UI service thread time to take the "exit" request
                // before comms and the thread are stopped.
                System.Threading.Thread.Sleep(100);
            }

            objManager.StopConsoleSerialComms();

            objManager.stopUIServiceThread();

            strErrMsg = "**************** Ending Application ********************";
            objLogger.LogToFile(ref strErrMsg);

            // The 500 ms pause before stopLogging lets the closing line be written before the
            // logger stops.
            System.Threading.Thread.Sleep(500);
            objLogger.stopLogging();
            return true;
        }

        /// <summary>
        /// Raised by every close path, including failed startup steps and btnClose. The cursor is
        /// saved in CurValue and the wait cursor shown, and bFrmClosing is set. The closing logo is
        /// shown when it exists. After a 1.5 s pause the handler calls PerformShutdown. The close
        /// is never cancelled here.
        /// </summary>
        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            objLogger.LogToFileNew(" Main Form is Closing");

            CurValue = Cursor;

            this.Cursor = Cursors.WaitCursor;
            bFrmClosing = true;

            if (frmDynoLogoClose != null)
            {
                // Application.DoEvents after Show lets the closing message paint before the UI
                // thread blocks in the sleep and shutdown.
                frmDynoLogoClose.SetMessage("The Application is Closing. Please Wait");
                frmDynoLogoClose.Show();
                Application.DoEvents();
            }

            System.Threading.Thread.Sleep(1500);
            Application.DoEvents();
            PerformShutdown();
 
        }

        /// <summary>
        /// Startup disables the form while the port is opened, and Mono ignores a close of a
        /// disabled window, so the form is enabled first: a failed start then ends the program
        /// as under .NET.
        /// </summary>
        private new void Close()
        {
            Enabled = true;
            base.Close();
        }

        /// <summary>
        /// Goes through the Close override, so the form is enabled first and FormClosing then runs
        /// PerformShutdown.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void frmMain_Enter(object sender, EventArgs e)
        {
            
        }

        private void btnTestComms_Click(object sender, EventArgs e)
        {

 
        }

        /// <summary>
        /// Rescans and refills all port lists and reselects the saved port. It also resets the port
        /// object's availability flag from the scan result.
        /// </summary>
        private void btnPortScan_Click(object sender, EventArgs e)
        {
            LoadPortConfiguration();
        }

        #endregion
        /// <summary>
        /// Dispatches one command line. The text is split on spaces and the serial thread and port
        /// state are checked. The first word, lowercased, picks the function; an unknown word
        /// returns false. If PermissionCheck fails, bPermFailure is set and the reason shown.
        /// Otherwise the request is written to objManager.dataUserInput and the waiting thread is
        /// pulsed. True only means the request was queued; results come back through
        /// FrmMainMessageHandler.
        /// </summary>
        public bool ProcessUserFunctionType(string strData, ref string strErrMsg, ref bool bPermFailure)
        {

            WinConsoleFunctions eUserFunction = WinConsoleFunctions.FUNCTION_UNKNOWN;
            bool bInterruptable = false;

            string strParam = strData;
            string strErr = "";

            // Reset on entry so that the caller sees true only when this call failed the
            // permission check.
            bPermFailure = false;

            char[] delimiterChars = { ' ' };
            // Empty entries are removed, so "get  cfg.txt" gives ["get", "cfg.txt"], and blank
            // input gives no parts.
            string[] strParts = strParam.Split(delimiterChars,
                                          System.StringSplitOptions.RemoveEmptyEntries);

            // Both serial checks come before the command is parsed, so even unknown or blank input
            // gets this serial error when comms are down.
            if (!objManager.objPort.IsSerialThreadStarted ())        
            {
                strErrMsg = " Error: Need to Start Serial Comms Process";
                objLogger.LogToFile (ref strErrMsg);
                return false;
            }

            if (!objManager.DoesPortNeedTobeOpenOnly())
            {
                strErrMsg = " Error: Need to Start Serial Comms Process";
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
            
            // Blank input maps to "", which matches no case and returns false as an unknown
            // function.
            string strParam11 = strParts.Length > 0 ? strParts[0].ToLower() : "";
            switch (strParam11)
            {
                case ("cd"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_CD;
                    break;
                case ("dir"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_DIR;
                    break;
                case ("del"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_FILE_DELETE;
                    break;
                case ("edit"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_FILE_EDIT;
                    // bInterruptable is set only for edit, view, get, put, putconfig, getlogfiles,
                    // getfullbackup, getconfig and putzip, and travels with the request to the UI
                    // thread.
                    bInterruptable = true;
                    break;
                case ("view"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_FILE_VIEW;
                    bInterruptable = true;
                    break;
                case ("run"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_RUN_COMMAND;
                    break;
                case ("ren"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_FILE_RENAME;
                    break;
                case ("get"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_GETFILE;
                    bInterruptable = true;
                    break;
                case ("put"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_PUTFILE;
                    bInterruptable = true;
                    break;
                case ("putconfig"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_PUT_CONFIGFILESONLY;
                    bInterruptable = true;
                    break;
                case ("getlogfiles"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_GET_LOGFILESONLY;
                    bInterruptable = true;
                    break;
                case ("getfullbackup"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_GET_FULLBACKUP;
                    bInterruptable = true;
                    break;
                case ("getconfig"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_GET_CONFIGFILESONLY;
                    bInterruptable = true;
                    break;
                case ("putzip"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_PUTZIPFILE;
                    bInterruptable = true;
                    break;
                case ("rawdata"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_RAWINPUT;
                    break;
                case ("performfirmwareupgrade"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_PERFORMFIRMWAREUPGRADE;
                    break;
                case ("calibrate"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_CALIBRATE_COMMAND;
                    break;
                case ("custcalibrate"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_CUSTOMERDATAVIEW;
                    break;
                case ("sync"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_SYNC_REMOTE;
                    break;
                case ("connect"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_CONNECT;
                    break;
                case ("ftver"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_VERSIONNO;
                    break;
                case ("dynover"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_DYNOVERSIONNO;
                    break;
                case ("exit"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_EXIT_CONSOLE;
                    break;
                case ("interrupt"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_INTERRUPT;
                    strErr = "About to Interrupt Current Function .... ";
                    objLogger.LogToFile(ref strErr);
                    // bInterrupt is set at once on the calling thread, before the permission
                    // check. A user who fails the permission check still leaves this flag set.
                    objManager.bInterrupt = true;

                    break;
                case ("getbatch"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_BATCHTEST;
                    strErr = "About to Start Batch Test .... ";
                    objLogger.LogToFile(ref strErr);
                    break;
                case ("start"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_START;
                    strErr = "About to Start Initiation .... ";
                    objLogger.LogToFile(ref strErr);
                    break;
                case ("restart"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_RESTART;
                    strErr = "About to Start Initiation .... ";
                    objLogger.LogToFile(ref strErr);
                    break;
                case ("allversionnos"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_ALLVERSIONNO;
                    strErr = "Get All Peripheral Version No .... ";
                    objLogger.LogToFile(ref strErr);
                    break;
                case ("startcomms"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_STARTCOMMS;
                    strErr = "About to Start Comms .... ";
                    objLogger.LogToFile(ref strErr);
                    break;
                case ("stopcomms"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_STOPCOMMS;
                    strErr = "About to Stop Comms .... ";
                    objLogger.LogToFile(ref strErr);
                    break;
                case ("verify"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_VERIFY;
                    strErr = "About to verify Comms .... ";
                    objLogger.LogToFile(ref strErr);
                    break;
                case ("getserialno"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_PC104_SERIALNO;
                    strErr = "About to Get Serial Nos .... ";
                    objLogger.LogToFile(ref strErr);
                    break;
                case ("getcrcs"):
                    eUserFunction = WinConsoleFunctions.FUNCTION_GETCRCS;
                    strErr = "About Get Configuration CRCs .... ";
                    objLogger.LogToFile(ref strErr);
                    break;
                default:
                    break;

            }

            if (eUserFunction == WinConsoleFunctions.FUNCTION_UNKNOWN)
            {
                strErr = "User Function Type unknown ************";
                objLogger.LogToFile(ref strErr);
                return false;
            }

            // bPermFailure lets the caller tell a permission refusal apart from the other false
            // returns.
            if (PermissionCheck(eUserFunction) == false)
            {
                bPermFailure = true;
                lblReturnData.Text = "User does not have the appropriate permission for this function";
                return false;
            }

            // The request fields are written while holding the lock so the waiting thread reads
            // one consistent request. dataUserInput holds a single request, so a call made before
            // the thread has taken the previous one replaces it.
            lock (objManager.objUIInputSignal)
            {
                objManager.dataUserInput.eFunctNo = eUserFunction;
                objManager.dataUserInput.strData = strData;
                objManager.dataUserInput.strParts = strParts;
                objManager.dataUserInput.bInterruptable = bInterruptable;
                // FrmMainMessageHandler is passed with each request as the callback for its
                // replies.
                objManager.dataUserInput.ClassFunctionHandler = FrmMainMessageHandler;
                
                // Monitor.Pulse must be called while holding the lock. It wakes one thread waiting
                // on objUIInputSignal, and that thread runs once this block releases the lock.
                System.Threading.Monitor.Pulse(objManager.objUIInputSignal);
            }

            return true;
        }
    }
}
