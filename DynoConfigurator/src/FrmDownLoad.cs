/*
 * Runs one file-transfer command against the dyno over a serial link and shows its progress in a
 * small dialog. The caller builds the form, calls Init with the serial manager, logger and command
 * line, and then shows it. Start, or Load in auto mode, passes the command to ProcessUserInput.
 * That method splits and checks the command, maps its verb to a WinConsoleFunctions value and
 * hands the request to a worker through pData.dataUserInput and a Monitor pulse. Responses come
 * back through MessageHandler, which updates controls through the Invoke-based Set helpers and
 * raises flags. The 500 ms timer reads those flags on the UI thread to report interrupts, refresh
 * progress and close the form.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace DynoConfigurator
{
    public partial class FrmDownLoad : Form
    {
        /// <summary>
        /// WndProc tests for this pair, which is the system command for closing the window from the
        /// title bar or the system menu.
        /// </summary>
        public const int WM_SYSCOMMAND = 0x0112;
        public const int SC_CLOSE      = 0xF060;
        /// <summary>
        /// Static, so it is shared by every instance of this form. Only MessageHandler sets it, and
        /// FrmDownLoad_FormClosing resets it and then waits on it.
        /// </summary>
        private static ManualResetEvent AbortScreenSignal = new ManualResetEvent(false);
        private static ManualResetEvent Mre = new ManualResetEvent(false);

        /// <summary>
        /// Serial manager given by Init. ProcessUserInput checks its port state and writes requests
        /// into it, so Init must run before Start, or before Load in auto mode.
        /// </summary>
        clsWinSerialManager pData;
        /// <summary>
        /// The command exactly as given, such as "get name.txt". It is split on spaces and the
        /// first token is the verb.
        /// </summary>
        string strCommandLine;
        clsLogger objLogger;
        /// <summary>
        /// Set by MessageHandler when an interrupt response arrives while the form is not closing.
        /// The timer clears it on the UI thread, shows the interrupt message and re-enables Start
        /// and Close.
        /// </summary>
        bool bInterrupted;
        /// <summary>
        /// Delegate to MessageHandler that goes with every request, both as
        /// dataUserInput.ClassFunctionHandler and as ClsDownLoadHolder.pFrm.
        /// </summary>
        DelegateMethod FrmMainMessageHandler;
        /// <summary>
        /// True once a request has been accepted. It decides whether the timer refreshes progress
        /// and whether closing must first interrupt the transfer and wait.
        /// </summary>
        bool bDownloadStarted;
        /// <summary>
        /// Set only by FrmDownLoad_FormClosing and read by MessageHandler when an interrupt
        /// response arrives.
        /// </summary>
        bool bAbortScreen;
        /// <summary>
        /// When true, success and failure responses ask for the form to close itself. The
        /// constructors force it on whenever auto download is on.
        /// </summary>
        bool bCloseOnExit;
        /// <summary>
        /// When true, Load sends the command at once instead of waiting for Start.
        /// </summary>
        bool bAutoDownload;
        /// <summary>
        /// Raised by MessageHandler and acted on by the next timer tick, which closes the form on
        /// the UI thread.
        /// </summary>
        bool bTerminateForm;
        /// <summary>
        /// Chooses how ProcessUserInput joins a file name that was split on spaces; it takes
        /// precedence over bHandleQuotes.
        /// </summary>
        bool bHandleFileSpaces;
        bool bHandleQuotes;
        bool bRebootDyno;
        
        /// <summary>
        /// When not empty, this text replaces the second command token in lblFileName. The command
        /// that is sent is unchanged.
        /// </summary>
        string strDisplayFileName = "";
        /// <summary>
        /// Shown in lblDirectory. One Init overload reads it from clsConfiguration and the other
        /// takes it as a parameter.
        /// </summary>
        string strTransferDirectory = "";


        /// <summary>
        /// Outcome for the caller to read after the dialog closes. MessageHandler sets it to
        /// SUCCESS, FAILURE or INTERRUPTED.
        /// </summary>
        public DownLoadStatus eCompletionStatus;
        /// <summary>
        /// Closed and cleared by CloseFrmDynoLogo, but only when it is not null.
        /// </summary>
        frmDyno frmDynoLogoClose;
        public bool bFirmWareDownLoaded;

        /// <summary>
        /// Points at btnAbort_Click. CloseDownLoad and the timer call it with null arguments to
        /// send an interrupt.
        /// </summary>
        public EventMethod FrmDwnLoadEventHandler;

        /// <summary>
        /// Manual mode: the user presses Start and the form does not close itself when the transfer
        /// ends.
        /// </summary>
        public FrmDownLoad()
        {
            bCloseOnExit = false;
            bAutoDownload = false;
            bRebootDyno = false;
            bFirmWareDownLoaded = false;
            InitializeComponent();
            FrmMainMessageHandler = new DelegateMethod(MessageHandler);
            FrmDwnLoadEventHandler = new EventMethod(btnAbort_Click);
        }


        /// <summary>
        /// Auto download always turns on close-on-exit. For example (true, false) still gives
        /// bCloseOnExit true, while (false, true) gives manual start with self-close.
        /// </summary>
        public FrmDownLoad(bool bTempAutoDownLoad, bool bTempCloseOnExit)
        {
            bAutoDownload = bTempAutoDownLoad;
            if (bAutoDownload)
            {
                bCloseOnExit = true;
            }
            else
            {
                bCloseOnExit = bTempCloseOnExit;
            }
            bRebootDyno = false;
            bFirmWareDownLoaded = false;
            InitializeComponent();
            FrmMainMessageHandler = new DelegateMethod(MessageHandler);
            FrmDwnLoadEventHandler = new EventMethod(btnAbort_Click);

        }


        /// <summary>
        /// Same as the two-flag constructor plus the reboot flag. It also records in
        /// clsGlobalDefinitions.eWinState that the download window is open.
        /// </summary>
        public FrmDownLoad(bool bTempAutoDownLoad, bool bTempCloseOnExit, bool bRbtDyno)
        {
            bAutoDownload = bTempAutoDownLoad;
            if (bAutoDownload)
            {
                bCloseOnExit = true;
            }
            else
            {
                bCloseOnExit = bTempCloseOnExit;
            }
            bRebootDyno = bRbtDyno ;
            bFirmWareDownLoaded = false;
            InitializeComponent();
            FrmMainMessageHandler = new DelegateMethod(MessageHandler);
            FrmDwnLoadEventHandler = new EventMethod(btnAbort_Click);
            clsGlobalDefinitions.eWinState = clsGlobalDefinitions.sWindowOpen.eDownLoad;


        }

        /// <summary>
        /// Stores the objects and command that Load and ProcessUserInput use, so it must run before
        /// the form is shown. It clears the display name, takes the transfer directory from
        /// clsConfiguration and always returns true.
        /// </summary>
        public bool Init(ref clsWinSerialManager obj, ref clsLogger Log, ref string strData, bool bTempHandleFileSpaces, bool bTempHandleQuotes)
        {
            pData = obj;
            strCommandLine = strData;
            objLogger = Log;
            bHandleFileSpaces = bTempHandleFileSpaces;
            bHandleQuotes = bTempHandleQuotes;
            strDisplayFileName = "";
            strTransferDirectory = clsConfiguration.GetTransferDirectory();
            clsGlobalDefinitions.eWinState = clsGlobalDefinitions.sWindowOpen.eDownLoad;
            return (true);
        }
        /// <summary>
        /// Same as the shorter overload, but the caller gives the display name and the directory
        /// shown in lblDirectory.
        /// </summary>
        public bool Init(ref clsWinSerialManager obj, ref clsLogger Log, ref string strData, bool bTempHandleFileSpaces, bool bTempHandleQuotes, string strTempDisplayFileName, string strPath)
        {
            pData = obj;
            strCommandLine = strData;
            objLogger = Log;
            bHandleFileSpaces = bTempHandleFileSpaces;
            bHandleQuotes = bTempHandleQuotes;
            strDisplayFileName = strTempDisplayFileName;
            strTransferDirectory = strPath;
            clsGlobalDefinitions.eWinState = clsGlobalDefinitions.sWindowOpen.eDownLoad;
            return (true);
        }

        /// <summary>
        /// A title-bar or system-menu close runs CloseDownLoad before the message is passed on to
        /// the base handler.
        /// </summary>
        protected override  void WndProc(ref Message m)
        {
            if (m.Msg == WM_SYSCOMMAND && (int)m.WParam == SC_CLOSE)
            {
                CloseDownLoad();
            }

            base.WndProc(ref m);
        }
        /// <summary>
        /// If a transfer is running, sends an interrupt through btnAbort_Click and then pumps
        /// messages for about one second (10 × 100 ms), so worker callbacks made through Invoke can
        /// run. It clears bDownloadStarted before closing, so FormClosing takes its path with no
        /// interrupt and no wait.
        /// </summary>
        void CloseDownLoad()
        {
            if (bDownloadStarted)
            {
                FrmDwnLoadEventHandler(null, null);

                for (int i = 0; i < 10; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(100);
                }
                bDownloadStarted = false;

            }
            SetControlClose(this);
        }

        private void FrmDownLoad_Load(object sender, EventArgs e)
        {

            TopLevel = true;
            lblErrorMsg.Text = "";
            lblProgress.Text = "";
            lblFileSize.Text = "";
            lblDirectory.Text = strTransferDirectory;

            // Shows the raw command in angle brackets, for example "<get data.csv>".
            lblCommand.Text = "<" + strCommandLine + ">";

            // Empty entries are dropped, so "get   data.csv" gives ["get", "data.csv"].
            string[] parts = strCommandLine.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);

            // A non-empty display name replaces the second token, when there is one, for display
            // only. The command that is sent is unchanged.
            if (strDisplayFileName != "" && parts.Length > 1)
            {
                parts[1] = strDisplayFileName;
            }
            // Only the second token is shown, so "get my file.txt" shows "my" unless a display
            // name was given.
            if (parts.Length > 1)
            {
                lblFileName.Text = parts[1];
            }
            else
            {
                // One-token commands get descriptive text. Any other single verb leaves the
                // label's text from the designer.
                switch (parts[0])
                {
                    case "putconfig":
                    case "getconfig":
                        lblFileName.Text = "All Configuration Files";
                        break;
                    case "getlogfiles":
                        lblFileName.Text = "All Remote Log Files";
                        break;
                    case "getfullbackup":
                        lblFileName.Text = "All Dyno Files";
                        break;
                }
            }
            // Clears the shared progress text so the timer does not show text from an earlier
            // transfer.
            ClsDownLoadHolder.GlobalProgressMsg = "";
            // Abort stays off until a request has been accepted. The timer starts now so it can
            // act on bTerminateForm and the console-mode flag even before a transfer begins.
            btnAbort.Enabled = false;
            tmrDownLoad.Enabled = true;
            // Auto mode does what Start does, except that Abort is enabled only after
            // ProcessUserInput accepts the command.
            if (bAutoDownload)
            {
                string strTempDwn;
                strTempDwn = "";
                lblErrorMsg.Text = "";
                lblProgress.Text = "";
                lblFileSize.Text = "";
                bInterrupted = false;
                btnClose.Enabled = false;
                btnStart.Enabled = false;
                ClsDownLoadHolder.GlobalProgressMsg = "";
                ClsDownLoadHolder.GlobalErrMsg = "";

                // Serial-state errors come back in strTempDwn. Argument errors are written
                // straight to lblErrorMsg by ProcessUserInput.
                bool bResp = ProcessUserInput(strCommandLine, ref strTempDwn);
                if (!bResp)
                {
                    btnClose.Enabled = true;
                    btnAbort.Enabled = false;
                }
                else
                {
                    bDownloadStarted = true;
                    this.Cursor = Cursors.WaitCursor;
                    btnAbort.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Resets the labels and the shared messages, locks Close and Start and submits the stored
        /// command. Start stays disabled whether or not the request is accepted.
        /// </summary>
        private void btnStart_Click(object sender, EventArgs e)
        {
            string strTempDwn;
            strTempDwn = "";
            lblErrorMsg.Text = "";
            lblProgress.Text = "";
            lblFileSize.Text = "";
            bInterrupted = false;
            btnClose.Enabled = false;
            btnAbort.Enabled = true;
            btnStart.Enabled = false;
            ClsDownLoadHolder.GlobalProgressMsg = "";
            ClsDownLoadHolder.GlobalErrMsg = "";

            bool bResp = ProcessUserInput(strCommandLine, ref strTempDwn);
            if (!bResp)
            {
                btnClose.Enabled = true;
                btnAbort.Enabled = false;
            }
            else
            {
                bDownloadStarted = true;
                // Turned on again because a previous completion, interrupt or failure turned the
                // timer off.
                tmrDownLoad.Enabled = true;
                this.Cursor = Cursors.WaitCursor;
            }
        }

        /// <summary>
        /// Goes through FrmDownLoad_FormClosing, which interrupts a running transfer and waits for
        /// it to stop.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Disables itself so that a second click cannot send a second interrupt. It is re-enabled
        /// only if the interrupt could not be queued. The result arrives later through
        /// MessageHandler.
        /// </summary>
        private void btnAbort_Click(object sender, EventArgs e)
        {
            string strtemp;
            btnAbort.Enabled = false;
            strtemp = "";
            bool bResp = ProcessUserInput("interrupt", ref strtemp);
            if (!bResp)
            {
                btnAbort.Enabled = true;
            }
        }

        /// <summary>
        /// Splits and checks the command, maps its verb to a function code and queues it for the
        /// serial worker. It returns false if the arguments are bad (message in lblErrorMsg), if
        /// the serial process is not ready (message in strErrMsg, also logged) or if the verb is
        /// unknown (logged only).
        /// </summary>
        private bool ProcessUserInput(string strData, ref string strErrMsg)
        {
            WinConsoleFunctions eFunctNo = WinConsoleFunctions.FUNCTION_UNKNOWN;
            bool bInterruptable = false;

            string strLocalOps = strData;
            string strUserMsg = "";
            char[] delimiterChars = { ' ' };

            string[] strParts = null;
            string[] parts1 = strLocalOps.Split(delimiterChars, System.StringSplitOptions.RemoveEmptyEntries);
            // File-space mode accepts up to three tokens and joins the last two with one space.
            // For example "put my file.txt" gives ["put", "my file.txt"]. Four or more tokens are
            // rejected.
            if (bHandleFileSpaces)
            {
                strParts = new string[2];
                switch (parts1.Length)
                {
                    case 1:
                        strParts = new string[1];
                        strParts[0] = parts1[0];
                        break;
                    case 2:
                        strParts = new string[2];
                        strParts[0] = parts1[0];
                        strParts[1] = parts1[1];
                        break;
                    case 3:
                        strParts = new string[2];
                        strParts[0] = parts1[0];
                        strParts[1] = parts1[1] + " " + parts1[2];
                        break;
                    default:
                        lblErrorMsg.Text = "Invalid no of Arguments ";
                        return (false);
                }
            }
            else
            {
                // Quote mode applies only when there are not exactly two tokens. A two-token
                // command such as put "a.txt" goes to the plain copy below with its quotes kept.
                if ((bHandleQuotes == true) && (parts1.Length != 2))
                {
                    switch (parts1.Length)
                    {
                        case 3:
                            // The quoted name must close at the very end of the string. For put
                            // "my file.txt" (17 chars) the quotes are at 4 and 16, 17 − 17 = 0,
                            // and Substring(5, 11) gives "my file.txt".
                            int i1 = strData.IndexOf("\"");
                            if (i1 != -1)
                            {
                                int ivel = strData.IndexOf("\"", i1 + 1);
                                if ((ivel == -1) || ((strData.Length - (ivel + 1)) != 0))
                                {
                                    lblErrorMsg.Text = "Invalid no of Arguments ";
                                    return (false);
                                }
                                string strt = strData.Substring(i1 + 1, ivel - (i1 + 1));
                                strParts = new string[2];
                                strParts[0] = parts1[0];
                                strParts[1] = strt;
                            }
                            else
                            {
                                lblErrorMsg.Text = "Invalid no of Arguments ";
                                return (false);
                            }
                            break;

                        case 1:
                            // The only one-token command accepted in quote mode is "interrupt",
                            // matched case-insensitively.
                            if (parts1[0].ToLower() == "interrupt")
                            {
                                strParts = new string[1];
                                strParts[0] = parts1[0];
                            }
                            break;
                        default:
                            lblErrorMsg.Text = "Invalid no of Arguments ";
                            return (false);
                    }
                }
                else
                {
                    // Plain mode keeps every token as it is, so the verb checks below decide
                    // whether the count is valid.
                    strParts = new string[parts1.Length];
                    for (int i = 0; i < parts1.Length; i++)
                    {
                        strParts[i] = parts1[i];
                    }
                }
            }

            // Both serial checks must pass before anything is queued. Both failures give the same
            // message and log it.
            if (pData.objPort.IsSerialThreadStarted() == false)
            {
                strErrMsg = " Error: Need to Start Serial Comms Process";
                objLogger.LogToFile(ref strErrMsg);
                return (false);
            }
            if (pData.DoesPortNeedTobeOpenOnly() == false)
            {
                strErrMsg = " Error: Need to Start Serial Comms Process";
                objLogger.LogToFile(ref strErrMsg);
                return (false);
            }
            // The verb is matched case-insensitively, while strData is queued exactly as typed.
            string str1 = strParts[0].ToLower();

            switch (str1)
            {
                // get, put, putzip and performfirmwareupgrade need exactly two parts. The bulk
                // verbs accept any count and ignore the extra parts.
                case "get":
                    eFunctNo = WinConsoleFunctions.FUNCTION_GETFILE;
                    if (strParts.Length != 2)
                    {
                        lblErrorMsg.Text = "Invalid no of Arguments in " + str1;
                        return (false);
                    }
                    else
                        bInterruptable = true;
                    break;

                case "put":
                    eFunctNo = WinConsoleFunctions.FUNCTION_PUTFILE;
                    if (strParts.Length != 2)
                    {
                        lblErrorMsg.Text = "Invalid no of Arguments in " + str1;
                        return (false);
                    }
                    else
                        bInterruptable = true;
                    break;

                case "putconfig":
                    eFunctNo = WinConsoleFunctions.FUNCTION_PUT_CONFIGFILESONLY;
                    bInterruptable = true;
                    break;

                case "getconfig":
                    eFunctNo = WinConsoleFunctions.FUNCTION_GET_CONFIGFILESONLY;
                    bInterruptable = true;
                    break;

                case "getlogfiles":
                    eFunctNo = WinConsoleFunctions.FUNCTION_GET_LOGFILESONLY;
                    bInterruptable = true;
                    break;

                case "getfullbackup":
                    eFunctNo = WinConsoleFunctions.FUNCTION_GET_FULLBACKUP;
                    bInterruptable = true;
                    break;

                case "putzip":
                    eFunctNo = WinConsoleFunctions.FUNCTION_PUTZIPFILE;
                    if (strParts.Length != 2)
                    {
                        lblErrorMsg.Text = "Invalid no of Arguments in " + str1;
                        return (false);
                    }
                    else
                        bInterruptable = true;
                    break;

                case "performfirmwareupgrade":
                    eFunctNo = WinConsoleFunctions.FUNCTION_PERFORMFIRMWAREUPGRADE;
                    if (strParts.Length != 2)
                    {
                        lblErrorMsg.Text = "Invalid no of Arguments in " + str1;
                        return (false);
                    }
                    else
                        bInterruptable = true;
                    break;

                // An interrupt sets pData.bInterrupt at once, before it is queued, and is itself
                // not marked interruptable.
                case "interrupt":
                    eFunctNo = WinConsoleFunctions.FUNCTION_INTERRUPT;
                    strUserMsg = "About Interrupt Current Function .... ";
                    objLogger.LogToFile(ref strUserMsg);
                    pData.bInterrupt = true;
                    break;

                case "exit":
                    eFunctNo = WinConsoleFunctions.FUNCTION_EXIT_CONSOLE;
                    bInterruptable = true;
                    break;

                case "restart":
                    eFunctNo = WinConsoleFunctions.FUNCTION_RESTART;
                    bInterruptable = true;
                    break;
            }

            // An unrecognised verb is only logged. Nothing is queued and no message is shown on
            // the form.
            if (eFunctNo == WinConsoleFunctions.FUNCTION_UNKNOWN)
            {
                strUserMsg = "User Function Type unknown ************";
                objLogger.LogToFile(ref strUserMsg);
                return (false);
            }

            // All request fields are written while holding the lock on objUIInputSignal. Pulse
            // then wakes one thread waiting on that object, which sees the complete request once
            // it takes the lock again.
            lock (pData.objUIInputSignal)
            {
                ClsDownLoadHolder.pFrm = FrmMainMessageHandler;
                pData.dataUserInput.eFunctNo = eFunctNo;
                pData.dataUserInput.strData = strData;
                pData.dataUserInput.strParts = strParts;
                pData.dataUserInput.bInterruptable = bInterruptable;
                pData.dataUserInput.ClassFunctionHandler = FrmMainMessageHandler;
                Monitor.Pulse(pData.objUIInputSignal);
            }
            return (true);
        }

        /// <summary>
        /// Does the same checks and queueing as the string overload, but starts from parts that are
        /// already split, so no space or quote handling is done.
        /// </summary>
        private bool ProcessUserInput(string[] strParts, ref string strErrMsg)
        {
            WinConsoleFunctions eFunctNo = WinConsoleFunctions.FUNCTION_UNKNOWN;
            bool bInterruptable = false;

            string strUserMsg = "";
            string strLocalOps = "";
            // The parts are joined with no separator, so ["get", "a.txt"] queues strData
            // "geta.txt".
            for (int i = 0; i < strParts.Length; i++)
                strLocalOps += strParts[i];

            if (pData.objPort.IsSerialThreadStarted() == false)
            {
                strErrMsg = " Error: Need to Start Serial Comms Process";
                objLogger.LogToFile(ref strErrMsg);
                return (false);
            }
            if (pData.DoesPortNeedTobeOpenOnly() == false)
            {
                strErrMsg = " Error: Need to Start Serial Comms Process";
                objLogger.LogToFile(ref strErrMsg);
                return (false);
            }
            string str1 = strParts[0].ToLower();

            switch (str1)
            {
                case "get":
                    eFunctNo = WinConsoleFunctions.FUNCTION_GETFILE;
                    if (strParts.Length != 2)
                    {
                        lblErrorMsg.Text = "Invalid no of Arguments in " + str1;
                        return (false);
                    }
                    else
                        bInterruptable = true;
                    break;

                case "put":
                    eFunctNo = WinConsoleFunctions.FUNCTION_PUTFILE;
                    if (strParts.Length != 2)
                    {
                        lblErrorMsg.Text = "Invalid no of Arguments in " + str1;
                        return (false);
                    }
                    else
                        bInterruptable = true;
                    break;

                case "putconfig":
                    eFunctNo = WinConsoleFunctions.FUNCTION_PUT_CONFIGFILESONLY;
                    bInterruptable = true;
                    break;

                case "getconfig":
                    eFunctNo = WinConsoleFunctions.FUNCTION_GET_CONFIGFILESONLY;
                    bInterruptable = true;
                    break;

                case "getlogfiles":
                    eFunctNo = WinConsoleFunctions.FUNCTION_GET_LOGFILESONLY;
                    bInterruptable = true;
                    break;

                case "getfullbackup":
                    eFunctNo = WinConsoleFunctions.FUNCTION_GET_FULLBACKUP;
                    bInterruptable = true;
                    break;

                case "putzip":
                    eFunctNo = WinConsoleFunctions.FUNCTION_PUTZIPFILE;
                    if (strParts.Length != 2)
                    {
                        lblErrorMsg.Text = "Invalid no of Arguments in " + str1;
                        return (false);
                    }
                    else
                        bInterruptable = true;
                    break;

                case "performfirmwareupgrade":
                    eFunctNo = WinConsoleFunctions.FUNCTION_PERFORMFIRMWAREUPGRADE;
                    if (strParts.Length != 2)
                    {
                        lblErrorMsg.Text = "Invalid no of Arguments in " + str1;
                        return (false);
                    }
                    else
                        bInterruptable = true;
                    break;

                case "interrupt":
                    eFunctNo = WinConsoleFunctions.FUNCTION_INTERRUPT;
                    strUserMsg = "About Interrupt Current Function .... ";
                    objLogger.LogToFile(ref strUserMsg);
                    pData.bInterrupt = true;
                    break;

                case "exit":
                    eFunctNo = WinConsoleFunctions.FUNCTION_EXIT_CONSOLE;
                    bInterruptable = true;
                    break;

                case "restart":
                    eFunctNo = WinConsoleFunctions.FUNCTION_RESTART;
                    bInterruptable = true;
                    break;
            }

            if (eFunctNo == WinConsoleFunctions.FUNCTION_UNKNOWN)
            {
                strUserMsg = "User Function Type unknown ************";
                objLogger.LogToFile(ref strUserMsg);
                return (false);
            }
            lock (pData.objUIInputSignal)
            {
                ClsDownLoadHolder.pFrm = FrmMainMessageHandler;
                pData.dataUserInput.eFunctNo = eFunctNo;
                pData.dataUserInput.strData = strLocalOps;
                pData.dataUserInput.strParts = strParts;
                pData.dataUserInput.bInterruptable = bInterruptable;
                pData.dataUserInput.ClassFunctionHandler = FrmMainMessageHandler;
                Monitor.Pulse(pData.objUIInputSignal);
            }
            return (true);
        }

        /// <summary>
        /// Handles worker responses, using the Invoke-based helpers for controls. The checks run in
        /// order: connect or receive timeout, user interrupt, any other error, then success by
        /// response type. Each of the first three returns early.
        /// </summary>
        private void MessageHandler(sUserProcessInfo objMsg)
        {
            objLogger.LogToFileNew("Got Dwn User Update Response :" + objMsg.eUserUpdateType.ToString());
            // Connect and receive-timeout failures replace the status text, re-enable Close and
            // Start and mark FAILURE. In auto or close-on-exit mode with a transfer running, it
            // waits about 2 s, asks the timer to close the form and sets AbortScreenSignal so that
            // a waiting FormClosing loop can finish.
            if ((objMsg.eResponseCode == FtErrReponses.ERR_CONNECT) || (objMsg.eResponseCode == FtErrReponses.ERR_RCVTIMEOUT))
            {

                if (objMsg.eResponseCode == FtErrReponses.ERR_RCVTIMEOUT)
                {
                    objMsg.strStatusMsg = "Timeout has occured whilst Receiving Data. Check Communication Line.";
                }
                else
                {
                    objMsg.strStatusMsg = "No Response has been received. Check Communication Line.";
                }
                SetControlEnabled(btnClose, true);
                SetControlEnabled(btnStart, true);
                SetControlEnabled(btnAbort, false);
                // The whole form is re-enabled only in manual mode.
                if (!bAutoDownload)
                {
                    SetControlEnabled(this, true);
                }
                SetControlText(lblErrorMsg, objMsg.strStatusMsg);
                SetControlText(lblProgress, "Transfer Unsuccessful");
                this.eCompletionStatus = DownLoadStatus.FAILURE;
                if (bDownloadStarted)
                {
                    if (bAutoDownload || bCloseOnExit)
                    {
                        Thread.Sleep(1000);
                        bTerminateForm = true;
                        Thread.Sleep(1000);
                        AbortScreenSignal.Set();

                    }
                    bDownloadStarted = false;
                    SetCursorDefault();
                }
                return;
            }
            // Interrupt response: outside a form close it raises bInterrupted for the timer to
            // report. It drains serial data with FlushSerialData(2500) and marks INTERRUPTED.
            // During a form close it sets the signal that ends FormClosing's wait.
            if (objMsg.eResponseCode == FtErrReponses.ERR_USERINTERRUPTED)
            {
                objMsg.strStatusMsg = "";
                bDownloadStarted = true;
                if (bAbortScreen == false) 
                    bInterrupted = true;
                pData.FlushSerialData(2500);
                this.eCompletionStatus = DownLoadStatus.INTERRUPTED;
                SetCursorDefault();
                if (bAbortScreen)
                {
                    AbortScreenSignal.Set();
                }
                return;
            }
            // Any other error shows the worker's status text, re-enables Close and Start, stops
            // the timer and marks FAILURE.
            if (objMsg.eResponseCode != FtErrReponses.ERR_NONE)
            {
                bDownloadStarted = false;
                this.Cursor = Cursors.Default;
                SetControlEnabled(btnClose, true);
                SetControlEnabled(btnStart, true);
                SetControlEnabled(btnAbort, false);
                SetControlText(lblProgress, objMsg.strStatusMsg);

                if (!bAutoDownload)
                {
                    SetControlEnabled(this, true);
                }
                tmrDownLoad.Enabled = false;
                this.eCompletionStatus = DownLoadStatus.FAILURE;
                SetCursorDefault();
                return;
            }
            switch (objMsg.eUserUpdateType)
            {
                // Single-file success: Close is the only button left enabled, and the timer stops
                // so the final message is not overwritten.
                case UserResponses.RESP_FILEDOWNLOADCOMPLETE:
                    bDownloadStarted = false;
                    SetControlEnabled(btnClose, true);
                    SetControlEnabled(btnStart, false);
                    SetControlEnabled(btnAbort, false);
                    ClsDownLoadHolder.GlobalProgressMsg = "File Transfer has Completed Successfully";
                    SetControlText(lblProgress, ClsDownLoadHolder.GlobalProgressMsg);
                    tmrDownLoad.Enabled = false;
                    this.eCompletionStatus = DownLoadStatus.SUCCESS;
                    SetCursorDefault();
                    break;
                case UserResponses.RESP_GET_LOGFILESONLY:
                    bDownloadStarted = false;
                    SetControlEnabled(btnClose, true);
                    SetControlEnabled(btnStart, false);
                    SetControlEnabled(btnAbort, false);
                    ClsDownLoadHolder.GlobalProgressMsg = "All Log Files have Transferred Successfully";
                    SetControlText(lblProgress, ClsDownLoadHolder.GlobalProgressMsg);
                    tmrDownLoad.Enabled = false;
                    this.eCompletionStatus = DownLoadStatus.SUCCESS;
                    SetCursorDefault();
                    break;
                case UserResponses.RESP_GET_FULLBACKUP:
                    bDownloadStarted = false;
                    SetControlEnabled(btnClose, true);
                    SetControlEnabled(btnStart, false);
                    SetControlEnabled(btnAbort, false);
                    ClsDownLoadHolder.GlobalProgressMsg = "Full Dyno Backup has Transferred Successfully";
                    SetControlText(lblProgress, ClsDownLoadHolder.GlobalProgressMsg);
                    tmrDownLoad.Enabled = false;
                    this.eCompletionStatus = DownLoadStatus.SUCCESS;
                    SetCursorDefault();

                    break;
                // Config transfers only refresh the progress label from the shared text. The
                // flags, buttons and eCompletionStatus stay unchanged.
                case UserResponses.RESP_PUT_CONFIGFILESONLY:
                case UserResponses.RESP_GET_CONFIGFILESONLY:
                    SetControlText(lblProgress, ClsDownLoadHolder.GlobalProgressMsg);

                   
                    break;
                case UserResponses.RESP_PUTZIPFILE:
                    bDownloadStarted = false;
                    SetControlEnabled(btnClose, true);
                    SetControlEnabled(btnStart, false);
                    SetControlEnabled(btnAbort, false);
                    ClsDownLoadHolder.GlobalProgressMsg = "File Transfer & UnZipped Completed Successfully";
                    SetControlText(lblProgress, ClsDownLoadHolder.GlobalProgressMsg);
                    tmrDownLoad.Enabled = false;
                    // After an unzip, only auto mode asks for the form to close. Close-on-exit
                    // alone does not.
                    if (bAutoDownload)
                    {
                        Thread.Sleep(1000);
                        bTerminateForm = true;
                        Thread.Sleep(1000);
                    }
                    this.eCompletionStatus = DownLoadStatus.SUCCESS;
                    SetCursorDefault();
                    tmrDownLoad.Enabled = false;
                    break;
                case UserResponses.RESP_PERFORMFIRMWAREUPGRADE:
                    bDownloadStarted = false;
                    // When the form will close itself, Close stays disabled so the user cannot
                    // close it at the same moment.
                    if (bCloseOnExit == false)
                    {
                        SetControlEnabled(btnClose, true);
                    }
                    else
                    {
                        SetControlEnabled(btnClose, false);
                    }
                    SetControlEnabled(btnStart, false);
                    SetControlEnabled(btnAbort, false);
                    ClsDownLoadHolder.GlobalProgressMsg = "Firmware Upgrade has Completed Successfully";
                    SetControlText(lblProgress, ClsDownLoadHolder.GlobalProgressMsg);
                    this.eCompletionStatus = DownLoadStatus.SUCCESS;
                    if (bAutoDownload || bCloseOnExit )
                    {
                        Thread.Sleep(1000);
                        SetCursorDefault();
                        bTerminateForm = true;
                        Thread.Sleep(1000);
                    }
                    tmrDownLoad.Enabled = false;
                    break;
                // Connect and start responses close the logo form if one is set. In auto or
                // close-on-exit mode they also ask the timer to close this form about 2 s later.
                case UserResponses.RESP_CONNECT:
                    objLogger.LogToFileNew("Got DWN CONNECT Response");

                    if (frmDynoLogoClose != null)
                    {
                        objLogger.LogToFileNew("CONNECT : Closing Dyno Logo");
                        SetFormClose();
                    }
                    if (bAutoDownload || bCloseOnExit )
                    {
                        Thread.Sleep(1000);
                        bTerminateForm = true;
                        Thread.Sleep(1000);
                    }
                    break;
                case UserResponses.RESP_START:
                    objLogger.LogToFileNew("Got DWN START Response");
                    if (frmDynoLogoClose != null)
                    {
                        objLogger.LogToFileNew("START : Closing Dyno Logo");
                        SetFormClose();
                    }
                    if (bAutoDownload || bCloseOnExit )
                    {
                        Thread.Sleep(1000);
                        bTerminateForm = true;
                        Thread.Sleep(1000);
                    }
                    break;
                case UserResponses.RESP_SYNC_REMOTE:
                    break;

            }
        }

        /// <summary>
        /// Each Set helper uses a blocking Invoke when called off the UI thread. The caller waits
        /// until the UI thread runs the change, which is why FormClosing keeps pumping messages
        /// while it waits.
        /// </summary>
        void SetControlText(Control control, String strvalue)
        {
            if (this.InvokeRequired)
                this.Invoke(
                    new MethodInvoker(
                        delegate { control.Text = strvalue; }
                        ));
            else
                control.Text = strvalue;
        }
        void SetControlEnabled(Control control, bool bValue)
        {
            if (this.InvokeRequired)
                this.Invoke(
                    new MethodInvoker(
                        delegate { control.Enabled = bValue; }
                        ));
            else
                control.Enabled = bValue;
        }

        /// <summary>
        /// Closes the given form on the UI thread, which raises its FormClosing handler.
        /// </summary>
        void SetControlClose(Form Frm)
        {
            if (this.InvokeRequired)
                this.Invoke(
                    new MethodInvoker(
                        delegate { Frm.Close(); }
                        ));
            else
                Frm.Close();
        }
        /// <summary>
        /// Sets the wait cursor on the UI thread, using Invoke when called from another thread.
        /// </summary>
        void SetCursorWait()
        {
            if (this.InvokeRequired)
                this.Invoke(
                    new MethodInvoker(
                        delegate { this.Cursor = Cursors.WaitCursor ; }
                        ));
            else
                this.Cursor = Cursors.WaitCursor ;
        }

        /// <summary>
        /// Sets the default cursor on the UI thread, using Invoke when called from another thread.
        /// </summary>
        void SetCursorDefault()
        {
            if (this.InvokeRequired)
                this.Invoke(
                    new MethodInvoker(
                        delegate { this.Cursor = Cursors.Default; }
                        ));
            else
                this.Cursor = Cursors.Default;
        }


        /// <summary>
        /// Runs every 500 ms on the UI thread. It checks, in order, for an interrupt, for the dyno
        /// being in console mode, for progress to refresh and for a close request.
        /// </summary>
        private void tmrDownLoad_Tick(object sender, EventArgs e)
        {
            // Reports a user interrupt, allows a new Start and stops polling. The return skips the
            // checks below for this tick.
            if (bInterrupted)
            {
                bInterrupted = false;
                btnClose.Enabled = true;
                btnStart.Enabled = true;
                bDownloadStarted = false;
                lblErrorMsg.Text = "File Transfer has been Interrupted by the User";
                tmrDownLoad.Enabled = false;
                return;
            }
            // With console mode set and no transfer running, polling simply stops.
            if (!bDownloadStarted && clsGlobalDefinitions.bPutDynoInConsoleMode)
            {
                tmrDownLoad.Enabled = false ;
            }
            // With console mode set during a transfer, it sends an interrupt and pumps messages
            // for about 4 s (40 × 100 ms) so the worker can answer. It clears bDownloadStarted
            // before closing, so FormClosing does not interrupt and wait a second time.
            if (bDownloadStarted && clsGlobalDefinitions.bPutDynoInConsoleMode)
            {

                lblErrorMsg.Text = "Dyno has gone Offline. Download has been aborted";
                tmrDownLoad.Enabled = false;

                FrmDwnLoadEventHandler(null, null);

                for (int i = 0; i < 40; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(100);
                }
                bDownloadStarted = false;
                SetControlClose(this);

            }

            if (bDownloadStarted)
            {
                SetControlText(lblProgress, ClsDownLoadHolder.GlobalProgressMsg);
                // Right-aligns the size in 12 characters with group separators and no decimals.
                // For example 1234567 becomes "   1,234,567", with the separator set by the
                // current culture.
                SetControlText(lblFileSize, String.Format("{0,12:N0}",ClsDownLoadHolder.FileSize)); 
            }
            // A close asked for by MessageHandler happens here, so the form is closed from the UI
            // thread.
            if (bTerminateForm)
            {
                tmrDownLoad.Enabled = false;
                bTerminateForm = false;
                SetControlClose(this);
            }
        }
        /// <summary>
        /// Closes the logo form on the UI thread, using Invoke when called from another thread.
        /// </summary>
        void SetFormClose()
        {
                if (this.InvokeRequired)
                    this.Invoke(
                        new MethodInvoker(
                            delegate { CloseFrmDynoLogo(); }
                            ));
                else
                    CloseFrmDynoLogo();
        }
        /// <summary>
        /// Clearing the field after closing makes a second call do nothing.
        /// </summary>
        void CloseFrmDynoLogo()
        {
            if (frmDynoLogoClose != null)
            {
                frmDynoLogoClose.Close();
                frmDynoLogoClose = null;
            }
        }

        /// <summary>
        /// If a transfer is running, it interrupts it and blocks the close until the worker
        /// answers. In every case except a failed interrupt request, it then drains the serial
        /// port.
        /// </summary>
        private void FrmDownLoad_FormClosing(object sender, FormClosingEventArgs e)
        {

            lblProgress.Text = "";
            CloseFrmDynoLogo();
            if (bDownloadStarted)
            {
                lblProgress.Text = "Terminating Transfer .....";
                // Tells MessageHandler that the interrupt comes from closing the form. The
                // interrupt response then sets AbortScreenSignal for the wait below, instead of
                // setting bInterrupted for the timer. The signal is cleared first, so only the
                // answer to this interrupt ends the wait below.
                bAbortScreen = true;
                AbortScreenSignal.Reset();
                // Waits 900 ms before the interrupt is queued.
                Thread.Sleep(900);
                string strtemp;
                strtemp = "";
                bool bResp = ProcessUserInput("interrupt", ref strtemp);
                if (!bResp)
                {
                    // If the interrupt cannot be queued, the close goes ahead with no wait and no
                    // serial flush.
                    return;
                }

                // Polls on the UI thread every 100 ms until AbortScreenSignal is set, pumping
                // messages so that MessageHandler's Invoke calls can run. Only MessageHandler sets
                // it, after an interrupt response or a connect or receive timeout, and there is no
                // timeout here.
                while (true)
                {
                    if (AbortScreenSignal.WaitOne(0))
                        break;
                    Application.DoEvents();
                    Thread.Sleep(100);
                }
                tmrDownLoad.Enabled = false;
            }
            else
            {
                tmrDownLoad.Enabled = false;
            }
            // Drains leftover serial data once the transfer has stopped or was never running,
            // passing 500 and 3000 to FlushSerialData_UntilEmpty.
            pData.FlushSerialData_UntilEmpty(500,3000);

        }

        /// <summary>
        /// Empty handler wired to lblProgress.Click in InitializeComponent. Removing it also means
        /// removing that wiring.
        /// </summary>
        private void lblProgress_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Empty handler wired to the form's Deactivate event in InitializeComponent.
        /// </summary>
        private void FrmDownLoad_Deactivate(object sender, EventArgs e)
        {

        }


    }
}
