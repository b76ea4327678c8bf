/*
 * Runs the main form's file-transfer commands, the live raw-data and calibration-voltage displays,
 * and the tab juggling those displays need. Button handlers pass a command line to
 * startDownLoadDispatcher, which checks argument counts and then either runs the transfer in a
 * modal FrmDownLoad dialog or hands the command to ProcessUserFunctionType. Live streams start
 * through ProcessUserFunctionType with objManager.bInterrupt cleared and stop when it is set.
 * Incoming comma-separated samples are routed by UpdateRawData into per-channel cells of the grids
 * that DrivingRoutine builds. Raw mode parks the other main tabs in tbInv through HideControls and
 * EnableTabControls, which share tagRawSelected and the saved tab index. Calibration grid clicks
 * copy live voltages into objCali and gate btnSaveCal through bLastSaveBtn and
 * bCalibrationStarted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO.Ports;
using System.IO;
using System.Globalization;

namespace DynoConfigurator
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Downloads the log files only while objManager reports console mode; otherwise it shows
        /// the error and sends nothing. The one-argument dispatcher overload supplies the transfer
        /// directory and default options.
        /// </summary>
        private void btnBackupLogFile_Click(object sender, EventArgs e)
        {
            if (!objManager.bConsoleMode)
            {
                DisplayErrorMsg("Dyno Application Running. Please revert to Console Mode");
                return;
            }
            startDownLoadDispatcher("getlogfiles");
        }

        /// <summary>
        /// Uses the same console-mode gate. "putconfig" is one of the dialog commands, so the
        /// upload runs inside the modal FrmDownLoad window.
        /// </summary>
        private void btnPutConfigFiles_Click(object sender, EventArgs e)
        {
            if (!objManager.bConsoleMode)
            {
                DisplayErrorMsg("Dyno Application Running. Please revert to Console Mode");
                return;
            }

            startDownLoadDispatcher("putconfig");
        }

        /// <summary>
        /// Sends the same "getlogfiles" command, with the same console-mode gate, as
        /// btnBackupLogFile_Click.
        /// </summary>
        private void btnBackupLogFile2_Click(object sender, EventArgs e)
        {
            if (!objManager.bConsoleMode)
            {
                DisplayErrorMsg("Dyno Application Running. Please revert to Console Mode");
                return;
            }
            startDownLoadDispatcher("getlogfiles");
        }

        /// <summary>
        /// Convenience overload. It uses an empty display name, the configured transfer directory
        /// and bPostReboot false, and it keeps the completion status in a local that the caller
        /// never sees.
        /// </summary>
        private bool startDownLoadDispatcher(string strCommandLine)
        {
            DownLoadStatus eComp = DownLoadStatus.NOTHING;
            return startDownLoadDispatcher(strCommandLine, "",clsConfiguration.GetTransferDirectory(), ref eComp, false);
        }

        /// <summary>
        /// Validates a space-separated command line and routes it. Transfer commands run in a modal
        /// FrmDownLoad dialog, and the rest go straight to ProcessUserFunctionType. Returns false
        /// when validation fails or the direct command is refused, and true otherwise.
        /// eCompletionStatus is written only on the dialog path.
        /// </summary>
        private bool startDownLoadDispatcher(string strCommandLine, string strDisplayFileName, string strPath  ,ref DownLoadStatus eCompletionStatus, bool bPostReboot)
        {
            string[] strArgs = new string[50];
            char[] charSeparators = new char[] { ' ' };
            bool bShowDialog = false;

            // RemoveEmptyEntries collapses repeated spaces, so "get   a.txt" gives exactly
            // ["get","a.txt"]. A blank or all-space line gives zero tokens and is rejected just
            // below.
            strArgs = strCommandLine.Split(charSeparators, StringSplitOptions.RemoveEmptyEntries);
            bool bErrorConditionFound = false;
            if (strArgs.Length == 0)
            {
                lblReturnData.Text = "Invalid Number of Arguments";
                return false;
            }

            // Each command has a fixed token count that includes the command itself. For example,
            // "get a.txt" passes with 2 tokens, "get" alone fails, and "ren a b" needs exactly 3.
            switch (strArgs[0])
            {
                case "getconfig":
                case "putconfig":
                case "sync":
                case "connect":
                case "getlogfiles":
                case "getfullbackup":
                    if (strArgs.Length != 1)
                    {
                        lblReturnData.Text = "Invalid Number of Arguments";
                        bErrorConditionFound = true;
                    }
                    break;
                case "put":
                case "get":
                case "getzip":
                case "del":
                case "view":
                case "edit":
                    if (strArgs.Length != 2)
                    {
                        lblReturnData.Text = "Invalid Number of Arguments";
                        bErrorConditionFound = true;
                    }
                    break;
                case "putzip":
                // These accept one or two operands, so "putzip f.zip" and "putzip f.zip dest" both
                // pass, while "putzip" alone fails.
                case "PerformFirmwareUpgrade":
                    if (strArgs.Length != 2 && strArgs.Length != 3)
                    {
                        lblReturnData.Text = "Invalid Number of Arguments";
                        bErrorConditionFound = true;
                    }
                    break;
                // "dir" takes any number of operands unless the second token is exactly "/p".
                case "dir":
                    if (strArgs.Length > 1 && strArgs[1] == "/p")
                    {
                        lblReturnData.Text = "Unsupported command option [/p]";
                        bErrorConditionFound = true;
                    }
                    break;
                case "cd":
                    if (strArgs.Length > 2)
                    {
                        lblReturnData.Text = "Invalid Number of Arguments";
                        bErrorConditionFound = true;
                    }
                    break;
                case "ren":
                    if (strArgs.Length != 3)
                    {
                        lblReturnData.Text = "Invalid Number of Arguments";
                        bErrorConditionFound = true;
                    }
                    break;
                // "run" is accepted with any number of operands.
                case "run":
                    break;
                // Matching is exact and case-sensitive, so "Get" or "performfirmwareupgrade" land
                // here and are refused.
                default:
                    lblReturnData.Text = "Unsupported command";
                    bErrorConditionFound = true;
                    break;
            }

            // On a validation failure only the label text and bClearStatusTxt change. No command
            // is sent and no dialog opens.
            if (bErrorConditionFound)
            {
                bClearStatusTxt = true;
                return false;
            }

            bool bFirmwareUpgrade = false;
            bool bPutZip = false;
            // Chooses between the modal transfer dialog and direct execution. putzip and
            // PerformFirmwareUpgrade also raise their own flags, which Init receives.
            switch (strArgs[0])
            {
                case "getconfig":
                case "putconfig":
                case "put":
                case "get":
                case "getzip":
                case "getlogfiles":
                case "getfullbackup":
                    bShowDialog = true;
                    break;
                case "putzip":
                    bPutZip = true;
                    bShowDialog = true;
                    break;
                case "PerformFirmwareUpgrade":
                    bFirmwareUpgrade = true;
                    bShowDialog = true;
                    break;
                default:
                    bShowDialog = false;
                    break;
            }

            // The main form is disabled while the dialog is modal, so nothing can be clicked
            // behind it. Afterwards the window state is set back to the main form, and the
            // dialog's completion status is copied out before the form is re-enabled.
            if (bShowDialog)
            {
                this.Enabled = false;
                FrmDownLoad objDownLoad = new FrmDownLoad(false, true);
                objDownLoad.Init(ref objManager, ref objLogger, ref strCommandLine, bFirmwareUpgrade, bPutZip, strDisplayFileName, strPath);
                objDownLoad.ShowDialog();
                clsGlobalDefinitions.eWinState = clsGlobalDefinitions.sWindowOpen.eMain;
                eCompletionStatus = objDownLoad.eCompletionStatus;
                this.Enabled = true;
            }
            else
            {
                // Direct path for dir, cd, ren, del, view, edit, sync, connect and run, all of
                // which reach this point.
                if (strCommandLine != "")
                {
                    string strOutput = "";
  
                    bool bPostRebootReconnect = false;
                    // ProcessUserFunctionType can set bPostRebootReconnect. When it does, a failed
                    // return keeps the label unchanged instead of showing the unknown-command
                    // text.
                    bool bReturnVal = ProcessUserFunctionType(strCommandLine, ref strOutput, ref bPostRebootReconnect);
                    if (bReturnVal != true)
                    {
                        if (!bPostRebootReconnect)     // False says not post reboot reconnection 
                            lblReturnData.Text = " Unknown Command Entered";   // Should never get here.                                                             
                        
                        bClearStatusTxt = true;
                        return false;
                    }
                    // After a direct command is accepted, the form is left disabled. This method
                    // does not re-enable it.
                    this.Enabled = false;
                }
            }
            return true;
        }

        private void btnGetConfigFiles_Click(object sender, EventArgs e)
        {
            if (!objManager.bConsoleMode)
            {
                DisplayErrorMsg("Dyno Application Running. Please revert to Console Mode");
                return;
            }

            startDownLoadDispatcher("getconfig");
        }

        private void txtCommandEntry_TextChanged(object sender, EventArgs e)
        {
            lblReturnData.Text = "";  
        }

        /// <summary>
        /// Reads the whole interim transfer file into strOutput and then deletes it, so each
        /// successful call consumes that output. A missing file returns false with a message naming
        /// the path. Any exception returns false with a generic message and logs the details.
        /// </summary>
        private bool GetDataFromTempFile(ref string strOutput)
        {
            string strTempFile = clsConfiguration.GetInterimTransferFile();
            strOutput = "";

            System.IO.StreamReader objReader = null;
            try
            {
                if (!File.Exists(strTempFile))
                {
                    string strTestOutput = " Temp File " + strTempFile + " does not exist";
                    strOutput = strTestOutput;
                    return false;
                }

                // The reader is closed before File.Delete, because deleting the file while it is
                // still open would fail.
                objReader = new StreamReader(strTempFile);
                strOutput =  objReader.ReadToEnd();
                objReader.Close();
                File.Delete(strTempFile);        
                return true;
            }
            catch (Exception objEx)
            {
                strOutput = "Error Occured : Output is unavailable";
                string strMesg = " GetDataFromTempFile() : Exception occured" + objEx.Message;
                objLogger.LogToFile(ref strMesg);
                return false;
            }
        }

        private void txtCommandEntry2_TextChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Enter runs the typed command. Keys.Return has value 13, so it matches the
        /// carriage-return character that KeyPress reports.
        /// </summary>
        private void txtCommandEntry_KeyPress(object sender, KeyPressEventArgs e)
        {
            char chEnterKey = Convert.ToChar(Keys.Return);
            if (e.KeyChar == chEnterKey)
            {
                ProcessEntry();
            }
        }

        /// <summary>
        /// Same Enter handling for the second command box, which routes to ProcessEntry2.
        /// </summary>
        private void txtCommandEntry2_KeyPress(object sender, KeyPressEventArgs e)
        {
            char chEnterKey = Convert.ToChar(Keys.Return);
            if (e.KeyChar == chEnterKey)
            {
                ProcessEntry2();
            }
        }

        private void tabMain_ControlRemoved(object sender, ControlEventArgs e)
        {
        }

        private void tabMain_Selected(object sender, TabControlEventArgs e)
        {
            // Every main tab page needs a non-null Tag, or ToString throws here.
            strCurrentTabValue = e.TabPage.Tag.ToString();
            strCurrentTabValue.Trim();
        }

        /// <summary>
        /// btnSaveCal saves the calibration sub-page on show; pages without a save of their own
        /// keep the analog save.
        /// </summary>
        private void tabCalibrate_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The switch reads the sub-page's Tag, so each calibration sub-page needs a non-null
            // Tag. btnSaveCal.Tag receives the same tag string as the page it saves.
            switch (tabCalibrate.SelectedTab.Tag.ToString())
            {
                case ("tabAnalog"):
                    btnSaveCal.Text = "Save Analog Calibration Files";
                    btnSaveCal.Tag = "tabAnalog";
                    break;
                case ("tabMechanical"):
                    btnSaveCal.Text = "Save Mechanical Calibration Files";
                    btnSaveCal.Tag = "tabMechanical";
                    break;
                case ("tabMisc"):
                    btnSaveCal.Text = "Save Miscellaneous Calibration Files";
                    btnSaveCal.Tag = "tabMisc";
                    break;
                default:
                    btnSaveCal.Text = "Save Analog Calibration Files";
                    btnSaveCal.Tag = "tabAnalog";
                    break;
            }
        }

        /// <summary>
        /// Toggles the raw data stream. It refuses to do anything when bFullSupport is false.
        /// Starting sends "rawdata" and then narrows the main tab control to the current page.
        /// Stopping sets the interrupt flag, puts the hidden pages back and reselects the original
        /// tab index.
        /// </summary>
        private void btnRawStartStop_Click(object sender, EventArgs e)
        {
            string strOutput = "";
            if (bFullSupport == false)
            {
                FrmErrorMsg objFrmErrorMsg = new FrmErrorMsg();
                objFrmErrorMsg.strErrorMsg = "Invalid Version Detected. Update of the FtHost is required.";
                 objFrmErrorMsg.ShowDialog();
                return;
            }
 
            if (bRawStarted == false)
            {
                bRawStarted = true;
                btnRawStartStop.Text = "Stop - Raw Data Display";

                string strUserInput = "rawdata";
                // bInterrupt is cleared before the stream starts, because setting it is what ends
                // a running stream.
                objManager.bInterrupt = false;
                bool bDummyArg = false;
                bool bReturnVal = ProcessUserFunctionType(strUserInput, ref strOutput, ref bDummyArg);
                if (bReturnVal != true)
                {
                    strOutput = "*** Error Cannot exceute rawdata";
                    objLogger.LogToFile(ref strOutput);
                    return;
                }
                // Records the current tab index in nTabOrigRawIndex and moves every other main
                // page out to tbInv while raw data streams.
                HideControls(ref nTabOrigRawIndex);          
            }
            else
            {
                bRawStarted = false;
                SetControlText(btnRawStartStop, "Start - Raw Data Display");
                // Setting bInterrupt is the stop signal. The tabs are then restored, and the same
                // index recorded at start is reselected.
                objManager.bInterrupt = true;
                EnableTabControls(nTabOrigRawIndex);                
                this.tabMain.SelectedIndex = nTabOrigRawIndex; 
            }
        }
        
        /// <summary>
        /// Like raw mode: the first click streams live voltages into the calibration grid
        /// ("calibrate"), the next click, or tmrMain after an error, stops them. Save stays off
        /// while they stream.
        /// </summary>
        private void btnCaliStartStop_Click(object sender, EventArgs e)
        {
            StartStopCalibration("calibrate", btnCaliStartStop, ref bCalibrationStarted);
        }

        /// <summary>
        /// Live voltages for the customer's view-only grids ("custcalibrate").
        /// </summary>
        private void btnCustCaliStartStop_Click(object sender, EventArgs e)
        {
            // Uses its own started flag. The save-button rule in StartStopCalibration reads only
            // bCalibrationStarted, so this stream never changes whether saving is allowed.
            StartStopCalibration("custcalibrate", btnCustCaliStartStop, ref bCustVoltageLevelsStarted);
        }

        /// <summary>
        /// Shared start/stop toggle for both live-voltage buttons. bStarted is passed by reference,
        /// so the caller's field itself flips. Starting clears bInterrupt and sends strUserInput;
        /// stopping sets bInterrupt.
        /// </summary>
        private void StartStopCalibration(string strUserInput, Button btnStartStop, ref bool bStarted)
        {
            string strOutput = "";
            bool bDummyArg = false;
            if (bStarted == false)
            {
                objManager.bInterrupt = false;
                // The started flag and the button text change only after the command is accepted.
                // On failure the error is logged and the method returns before the save-button
                // update.
                if (!ProcessUserFunctionType(strUserInput, ref strOutput, ref bDummyArg))
                {
                    strOutput = "*** Error Cannot exceute " + strUserInput;
                    objLogger.LogToFile(ref strOutput);
                    return;
                }
                bStarted = true;
                SetControlText(btnStartStop, "Stop - Live Voltages");
            }
            else
            {
                bStarted = false;
                objManager.bInterrupt = true;
                SetControlText(btnStartStop, "Start - Live Voltages");
            }
            // Saving is allowed only when a calibration value has changed (bLastSaveBtn) and the
            // calibration stream is not running. For example, after a zero-voltage click, pressing
            // Start disables Save and pressing Stop enables it again.
            SetControlEnabled(btnSaveCal, bLastSaveBtn && !bCalibrationStarted);
        }

        /// <summary>
        /// Splits one comma-separated sample line and writes each field into its grid cell. The
        /// first nNoAnalLines fields go to the analog grids, and the following nNoDigLines fields
        /// go to the digital grids. Returns false, writing nothing, when the field count is wrong.
        /// For example, with 16 analog and 48 digital lines, exactly 64 fields are required.
        /// </summary>
        private bool UpdateRawData(string strData, int nNoAnalLines, int nNoDigLines)
        {
            char[] charSepartators = new char[] {','};
            // Empty fields are dropped, so "1,,2" counts as two fields. A missing value therefore
            // shows up as a count mismatch, not as a blank cell.
            string[] strArgs = strData.Split(charSepartators, StringSplitOptions.RemoveEmptyEntries);

            if (strArgs.Length != nNoAnalLines + nNoDigLines)
            {
                int nNoOfExpected = nNoAnalLines + nNoDigLines;
                string strMsg = "Unexpected Raw Data Length [Rcv : " + strArgs.Length + " : Expected  " + nNoOfExpected + " ] : " + strData;
                objLogger.LogToFile(ref strMsg);
                return false;
            }
            try
            {
                // Analogs
                for (int nIndex = 0; nIndex < nNoAnalLines; nIndex++)
                {
                    setAnalogValue(nIndex, strArgs[nIndex]);
                }

                // Digitals
                int nDigitalLineIndex = 0;

                for (int nIndex = nNoAnalLines; nIndex < (nNoAnalLines + nNoDigLines); nIndex++)
                {
                    setDigitalValue(nDigitalLineIndex, strArgs[nIndex]);
                    nDigitalLineIndex++;
                }
                return true;
            }
            catch (Exception)
            {
                // Any failure is reported as false. A number that does not parse in
                // setDigitalValue, for example, stops the loop, and cells already written keep
                // their new values.
                return false;
            }
        }

        /// <summary>
        /// Sets the card flags and group visibility from the line counts. Either count being zero
        /// clears all four card flags and hides all four card groups. Otherwise the first digital
        /// and first analog cards are marked present, and the outer groups are shown.
        /// </summary>
        private void SetupFromMessageHandlerDisplay(int nAnalogLines, int nDigitalLines)
        {
            if (nDigitalLines == 0 || nAnalogLines == 0)
            {
                bDigitalCard[0] = false;
                bDigitalCard[1] = false;
                bAnalogCard[0] = false;
                bAnalogCard[1] = false;

                SetControlVisible(grpBoxDigitalC2, false);
                SetControlVisible(grpBoxDigitalC1, false);
                SetControlVisible(grpBoxAnalogC2, false);
                SetControlVisible(grpBoxAnalogC1, false);
                return;
            }

            // More than 24 digital lines means a second digital card. At 24 or fewer, its group is
            // hidden. When the card is present, the group's visibility is left as it is.
            if (nDigitalLines > 24)
            {
                bDigitalCard[1] = true;
            }
            else
            {
                SetControlVisible(grpBoxDigitalC2, false);
                bDigitalCard[1] = false;
            }
            bDigitalCard[0] = true;

            // More than 8 analog lines means a second analog card. For example, 16 analog lines
            // set bAnalogCard[1] true, while 8 hide grpBoxAnalogC2.
            if (nAnalogLines > 8)
            {
                bAnalogCard[1] = true;
            }
            else
            {
                SetControlVisible(grpBoxAnalogC2, false);
                bAnalogCard[1] = false;
            }
            bAnalogCard[0] = true;

            // The outer groups are shown here. DrivingRoutine leaves them hidden after building
            // the grids.
            SetControlVisible(grpBoxDigital, true);
            SetControlVisible(grpBoxAnalog, true);

        }

        /// <summary>
        /// Builds the digital and analog grids for the given line counts and sizes their group
        /// boxes to fit. It leaves the outer groups hidden. Zero digital lines return first, before
        /// the analog count is checked, and then the analog card flags are left untouched.
        /// </summary>
        private void DrivingRoutine(int nAnalogLines, int nDigitalLines)
        {
            int nDigitalWidth = 0;
            int nAnalogWidth = 0;

            if (nDigitalLines == 0)
            {
                bDigitalCard[0] = false;
                bDigitalCard[1] = false;
                dataGridDigitalONOFF1.Visible = false;
                return;
            }

            if (nAnalogLines == 0)
            {
                bAnalogCard[0] = false;
                bAnalogCard[1] = false;
                dataGridAnalog0_7.Visible = false;
                dataGridAnalog8_15.Visible = false;
                return;
            }

            // Group widths come from the first grid's width. With 8 columns of 105 pixels the grid
            // is 840 pixels wide, each card group is 850 and the outer group is 860.
            nDigitalWidth = SetupDigitalOnOffLines(dataGridDigitalONOFF1, 0);
            nDigitalWidth = nDigitalWidth + 10;
            grpBoxDigital.Width = nDigitalWidth + 10;
            grpBoxDigitalC1.Width = nDigitalWidth;
            grpBoxDigitalC2.Width = nDigitalWidth;
            bDigitalCard[0] = true;

            // The second digital grid starts at channel 24, because the first grid covers 3 rows
            // of 8 channels.
            if (nDigitalLines > 24)
            {
                SetupDigitalOnOffLines(dataGridDigitalONOFF2, 24);
                bDigitalCard[1] = true;
            }
            else
            {
                grpBoxDigitalC2.Visible = false;
            }

            nAnalogWidth = SetupAnalogOnOffLines(dataGridAnalog0_7, 0);
            nAnalogWidth = nAnalogWidth + 10;
            grpBoxAnalog.Width = nAnalogWidth + 10;
            grpBoxAnalogC1.Width = nAnalogWidth;
            grpBoxAnalogC2.Width = nAnalogWidth;
            bAnalogCard[0] = true;

            // The second analog grid starts at channel 8, because the first grid covers 8
            // channels.
            if (nAnalogLines > 8)
            {
                SetupAnalogOnOffLines(dataGridAnalog8_15, 8);
                bAnalogCard[1] = true;
            }
            else
            {
                grpBoxAnalogC2.Visible = false;
            }
            grpBoxDigital.Visible = false;
            grpBoxAnalog.Visible = false;
        }

        /// <summary>
        /// Adds 3 rows of 8 read-only cells to a digital grid, covering 24 channels from
        /// nValueOffset, and sizes the grid to fit. Each cell shows "#NN-N/A" with the channel name
        /// as its tooltip. Returns the total column width.
        /// </summary>
        private int SetupDigitalOnOffLines(DataGridView grd, int nValueOffset)
        {
            int nBaseHeight = 0;
            int nHeight = 35;
            DataGridViewCellStyle cs_Center = new DataGridViewCellStyle();
            cs_Center.Padding = new Padding(0, 0, 3, 3);
            cs_Center.Alignment = DataGridViewContentAlignment.MiddleCenter;
            // Every cell starts as "N/A", so neither colour branch below applies and the cells
            // keep their default background until SetDigitalGridValue writes an ON or OFF state.
            string strOnOff = "N/A";


            for (int nRowIndex = 0; nRowIndex < 3; nRowIndex++)
            {
                int NoOfRows = grd.Rows.Add();
                DataGridViewRow NewRow = grd.Rows[NoOfRows];
                NewRow.DefaultCellStyle = cs_Center;
                NewRow.Height = nHeight;
                nTotalGridWidth = 0;
                for (int nCellIndex = 0; nCellIndex < 8; nCellIndex++)
                {
                    DataGridViewCell dataGridVCell = NewRow.Cells[nCellIndex];
                    dataGridVCell.ReadOnly = true;
                    if (strOnOff == "OFF")
                    {
                        dataGridVCell.Style.BackColor = Color.IndianRed;
                    }
                    if (strOnOff == "ON")
                    {
                        dataGridVCell.Style.BackColor = Color.ForestGreen;
                    }
                    // The channel number comes from the index of the row just added. For example,
                    // on the second grid (offset 24), row 1 cell 3 gives 1*8+3+24 = 35 and the
                    // label "#35-N/A". The numbers assume the grid starts with no rows.
                    int nValue = NoOfRows * 8 + nCellIndex + nValueOffset;
                    string strValue = String.Format("#{0}-{1}", nValue.ToString("00"), strOnOff);
                    dataGridVCell.Style.Font = new Font(grd.DefaultCellStyle.Font.FontFamily, 11, FontStyle.Bold);
                    dataGridVCell.Value = strValue;
                    dataGridVCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                    // DigitalList needs an entry for every channel the grid covers, so the second
                    // grid needs at least 48 entries.
                    string strChannelName = objCali.DigitalList[nValue].strDigitalName;
                    dataGridVCell.ToolTipText = strChannelName;
                    DataGridViewColumn dataGridColumn = grd.Columns[nCellIndex];
                    dataGridColumn.Width = 105;
                    nTotalGridWidth = nTotalGridWidth + dataGridColumn.Width;
                }
                nBaseHeight = nBaseHeight + nHeight;
            }
            // Size is 8×105 = 840 pixels wide and 3×35 = 105 pixels high. nTotalGridWidth is a
            // shared field that is reset on each row.
            grd.Width = nTotalGridWidth;
            grd.Height = nBaseHeight;
            return nTotalGridWidth;
        }

        /// <summary>
        /// Rewrites one digital cell with its channel number and state, using the same numbering as
        /// SetupDigitalOnOffLines. For example, row 1, column 2, offset 24 gives "#34-ON".
        /// </summary>
        private void SetDigitalGridValue(DataGridView grd, int nRowIndex, int nColIndex, string strDigValue, int nOffset)
        {
            DataGridViewRow row = grd.Rows[nRowIndex];
            DataGridViewCell cell = row.Cells[nColIndex];
            int nValue = nRowIndex * 8 + nColIndex + nOffset;
            String strValue = String.Format("#{0}-{1}", nValue.ToString("00"), strDigValue);
            // Anything other than exactly "ON" is painted red, including unexpected text.
            if (strDigValue == "ON")
            {
                cell.Style.BackColor = Color.ForestGreen;
            }
            else
            {
                cell.Style.BackColor = Color.IndianRed;
            }
            cell.Value = strValue;
        }

        /// <summary>
        /// Adds one value row to an analog grid for 8 channels starting at nOffset. Each column
        /// header is labelled with the channel number and name, and the grid width is set to fit.
        /// Returns that width, which is 840 for 8 columns of 105 pixels.
        /// </summary>
        private int SetupAnalogOnOffLines(DataGridView grd, int nOffset)
        {
            int NoOfRows = grd.Rows.Add();
            DataGridViewRow NewRow = grd.Rows[NoOfRows];
            DataGridViewCellStyle cs = new DataGridViewCellStyle();
            cs.Padding = new Padding(0, 0, 3, 3);
            cs.Alignment = DataGridViewContentAlignment.MiddleCenter;

            nTotalGridWidth = 0;
            for (int nIndex = 0; nIndex < 8; nIndex++)
            {
                DataGridViewColumn grdColumn = grd.Columns[nIndex];
                DataGridViewCell grdColCell = grdColumn.HeaderCell;
                grdColCell.Style.Font = new Font(grd.DefaultCellStyle.Font.FontFamily, 10, FontStyle.Bold);
                // Header labels are "channel-name". For example, offset 8, index 0 gives "8-"
                // followed by CalibrateList[8].strChannelName. CalibrateList therefore needs
                // nOffset+8 entries.
                String strChannelName = String.Format("{0}-{1}", nIndex + nOffset, objCali.CalibrateList[nIndex + nOffset].strChannelName);
                grdColCell.Value = strChannelName;
            }

            for (int nIndex = 0; nIndex < 8; nIndex++)
            {
                DataGridViewCell dataGridVCell = NewRow.Cells[nIndex];
                // All eight cells are given the same style object, so the font and alignment set
                // in this loop apply to that one shared style.
                dataGridVCell.Style = cs;
                dataGridVCell.Style.Font = new Font(grd.DefaultCellStyle.Font.FontFamily, 10, FontStyle.Bold);
                dataGridVCell.Value = "-67.565";
                dataGridVCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
                DataGridViewColumn dataGridColumn = grd.Columns[nIndex];
                string strChannelName = objCali.CalibrateList[nIndex + nOffset].strChannelName;
                dataGridVCell.ToolTipText = strChannelName;
                dataGridColumn.Width = 105;
                nTotalGridWidth = nTotalGridWidth + dataGridColumn.Width;
            }
            // Only the width is set. The grid's height is left as it is.
            grd.Width = nTotalGridWidth;
            return nTotalGridWidth;
        }

        /// <summary>
        /// Writes text into an analog cell as it is received and resets the cell background to
        /// white.
        /// </summary>
        private void SetAnalogGridValue(DataGridView grd, int nRowIndex, int nColIndex, string strValue)
        {
            DataGridViewRow row = grd.Rows[nRowIndex];
            DataGridViewCell cell = row.Cells[nColIndex];
            cell.Style.BackColor = Color.White;
            cell.Value = strValue;
        }
        /// <summary>
        /// Numeric overload. The value is turned into text with the default double format of the
        /// current culture.
        /// </summary>
        private void SetAnalogGridValue(DataGridView grd, int nRowIndex, int nColIndex, double dValue)
        {
            DataGridViewRow row = grd.Rows[nRowIndex];
            DataGridViewCell cell = row.Cells[nColIndex];
            cell.Style.BackColor = Color.White;
            cell.Value = dValue.ToString();
        }

        private void setDigitalValue(int nInputOutputLineNo, string strDigValue)
        {
            int nOffset = 0;
            int nGridRow;
            int nGridCol;
            double dDigValue;
            string strOnOff = "";

            dDigValue = Convert.ToDouble(strDigValue);
            // Values of 0.5 and above count as ON. For example, "1" is ON, "0.4" is OFF and "0.5"
            // is ON.
            if (dDigValue >= .5)
            {
                strOnOff = "ON";
            }
            else
            {
                strOnOff = "OFF";
            }

            if (nInputOutputLineNo > 23)
            {
                nOffset = nInputOutputLineNo - 24;
                nGridRow = nOffset / 8;
                nGridCol = nOffset % 8;
                SetDigitalGridValue(dataGridDigitalONOFF2, nGridRow, nGridCol, strOnOff, 24);
                return;

            }
            nGridRow = nInputOutputLineNo / 8;
            nGridCol = nInputOutputLineNo % 8;
            SetDigitalGridValue(dataGridDigitalONOFF1, nGridRow, nGridCol, strOnOff, 0);
        }

        private void setAnalogValue(int nInputOutputLineNo, string strAnalogValue)
        {
            int nOffset = 0;
            int nGridRow;

            if (nInputOutputLineNo > 7)
            {
                nOffset = nInputOutputLineNo - 8;
                nGridRow = 0;
                int nGridColn = nOffset;
                SetAnalogGridValue(dataGridAnalog8_15, nGridRow, nGridColn, strAnalogValue);
                return;
            }

            nGridRow = 0;
            int nCol = nInputOutputLineNo;
            SetAnalogGridValue(dataGridAnalog0_7, nGridRow, nCol, strAnalogValue);
            return;
        }

        /// <summary>
        /// Applies only in customer mode. It renames the first main page tagged
        /// "tabCustCalibration" to "View Calibration" and removes three sub-pages from
        /// tabCustCalibration.
        /// </summary>
        private void UpdateTabControl()
        {
            if (clsGlobalDefinitions.eCurrentUserMode != eMode.MODE_CUSTOMER)
            {
                return;
            }
           TabControl.TabPageCollection objAllTabs = tabMain.TabPages;
           foreach (TabPage objTP in objAllTabs)
            {
                string strTest = objTP.Tag.ToString();
                if (strTest == "tabCustCalibration")
                {
                    objTP.Text = "View Calibration";
                    TabControl.TabPageCollection objSubTabs = tabCustCalibration.TabPages;
                    // RemoveByKey matches the page's Name, not its Tag.
                    objSubTabs.RemoveByKey("tabCustCali");
                    objSubTabs.RemoveByKey("tabCustMechanical");
                    objSubTabs.RemoveByKey("tabCustBedConfig");
                    break;
                }
            }
        }

        /// <summary>
        /// Applies only in service mode. When a main page tagged "tabCalibration" is found, the
        /// sub-page keyed "tabBedConfig" is removed from tabCustCalibration, and the loop stops.
        /// </summary>
        private void HideBedConfigTabControl()
        {
            if (clsGlobalDefinitions.eCurrentUserMode != eMode.MODE_SERVICE)
            {
                return;
            }
            TabControl.TabPageCollection objAllTabs = tabMain.TabPages;
            // A copy is enumerated, since each page is moved out of the collection.
            foreach (TabPage objTP in new System.Collections.ArrayList(objAllTabs))
            {
                string strTest = objTP.Tag.ToString();
                if (strTest == "tabCalibration")
                {
                    TabControl.TabPageCollection objSubTabs = tabCustCalibration.TabPages;
                    objSubTabs.RemoveByKey("tabBedConfig");
                    break;
                }
            }
        }


        /// <summary>
        /// Narrows the main tab control to the selected page. The four header buttons are disabled,
        /// the page's index and Tag are stored for EnableTabControls, and every other page is moved
        /// into tbInv.
        /// </summary>
        private void HideControls(ref int nOrigIndex)
        {
            TabPage tpNewTab;
            TabControl.TabPageCollection objAllTabs = tabMain.TabPages;
            btnHelp.Enabled = false;
            btnModeChange.Enabled = false;
            btnGetAllVersionNos.Enabled = false;
            btnClose.Enabled = false;
            tpNewTab = tabMain.SelectedTab;
            // nOrigIndex and tagRawSelected are the only record of where the kept page was, so
            // EnableTabControls needs both to restore the order.
            nOrigIndex = tabMain.SelectedIndex;
            tagRawSelected = tpNewTab.Tag.ToString();
            
            // A copy is enumerated, since each page is moved out of the collection.
            foreach (TabPage objTP in new System.Collections.ArrayList(objAllTabs))
            {
                string strTest = objTP.Tag.ToString();
                // Pages are compared by Tag, so two pages with the same Tag would both stay.
                if (strTest != tagRawSelected)
                {
                    tbInv.TabPages.Add(objTP);
                    tabMain.TabPages.RemoveByKey(strTest);
                }
            }
        }

        /// <summary>
        /// Reverses HideControls. Every parked page is appended after the kept page, and the kept
        /// page is then moved back to nOrigIndex. For example, with tabs A,B,C and B kept at index
        /// 1, the pages come back as B,A,C, and moving B to index 1 gives A,B,C.
        /// </summary>
        private void EnableTabControls(int nOrigIndex)
        {
            TabControl.TabPageCollection objInvControlpg = tbInv.TabPages;
            foreach (TabPage objTP in new System.Collections.ArrayList(objInvControlpg))
            {
                tabMain.TabPages.Add(objTP);
            }
            {
                TabControl.TabPageCollection objNewControlpg = tabMain.TabPages;
                // The loop breaks right after the remove and insert, so the collection is not
                // enumerated again after it changes.
                foreach (TabPage objTP in objNewControlpg)
                {
                    if (objTP.Tag.ToString() == tagRawSelected)
                    {
                       int nTabInx =  tabMain.TabPages.IndexOf(objTP);
                       tabMain.TabPages.RemoveAt(nTabInx);
                       tabMain.TabPages.Insert(nOrigIndex, objTP);
                       break;
                    }
                }
                // Re-enables the four buttons that HideControls disabled.
                btnClose.Enabled = true; 
                btnHelp.Enabled = true;
                btnModeChange.Enabled = true;
                btnGetAllVersionNos.Enabled = true;
            }
        } 

        private void grpBoxDigital_Enter(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Handles the Set-Zero and Set-High buttons in the calibration grid. A confirmed click
        /// copies the row's live voltage into the target cell and into objCali.CalibrateList, marks
        /// that entry modified, and recalculates whether Save is allowed. Clicks on other columns
        /// change nothing.
        /// </summary>
        private void dataGridCalAnalog_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {

            int nColumnIndex = e.ColumnIndex;
            int nRowIndex = e.RowIndex;
            // Header clicks arrive with a negative row or column index and are ignored.
            if (nRowIndex < 0 || nColumnIndex < 0)
            {
                return;
            }

             // The used-channel check indexes CalibrateList by grid row. The value written below
             // is indexed by the channel number read from the row's cell.
             if (objCali.CalibrateList[nRowIndex].bUsed == false)
            {
                return;
            }              
            try
            {
                // bUpdateGridValue is false while the click is handled. It is set back to true on
                // a cancelled confirmation and after the try/catch, including when an exception
                // was logged.
                bUpdateGridValue = false;

                DataGridViewRow objRow = dataGridCalAnalog.Rows[nRowIndex];
                DataGridViewCell objVoltCell = objRow.Cells[(int)eAnalogGridColumns.COLUMN_VOLTAGE];
                DataGridViewCell objChanLineCell = objRow.Cells[(int)eAnalogGridColumns.COLUMN_CHANNELNO];
                DataGridViewCheckBoxCell objCheckCell = (DataGridViewCheckBoxCell)objRow.Cells[(int)eAnalogGridColumns.COLUMN_CHECKBOX];
        
                switch ((eAnalogGridColumns)nColumnIndex)
                {
                    // For example, if the voltage cell shows "2.345" and the channel cell "3",
                    // confirming sets the zero-voltage cell to "2.345" and
                    // CalibrateList[3].fVoltageAtZero to 2.345.
                    case eAnalogGridColumns.COLUMN_BTNZEROVOLTAGE:
                        string strMesg = objVoltCell.Value.ToString() + " to Voltage at Zero Value" ;
                        if (!RequestConfirmation(strMesg))
                        {
                            bUpdateGridValue = true;
                            return;                        
                        }

                        DataGridViewCell objZeroVoltCell = objRow.Cells[(int)eAnalogGridColumns.COLUMN_ZEROVOLTAGE];
                        objZeroVoltCell.Value = objVoltCell.Value;
                        string strGetChannelNo = objChanLineCell.Value.ToString();
                        // The channel cell text must parse as an integer and be a valid
                        // CalibrateList index, or an exception is logged and the change stops
                        // partway.
                        int nSetValue = Convert.ToInt32(strGetChannelNo);
                        objCali.CalibrateList[nSetValue].bModifiedFlag = true;
                        objCali.CalibrateList[nSetValue].fVoltageAtZero = System.Convert.ToSingle(objZeroVoltCell.Value);
                        // Save is first disabled and bLastSaveBtn marked. The check after the
                        // switch re-enables Save only when the calibration stream is stopped.
                        SetControlEnabled(btnSaveCal, false);
                        bLastSaveBtn = true;
                        break;
                    case eAnalogGridColumns.COLUMN_BTNHIGHVOLTAGE:
                        string strMesg2 = objVoltCell.Value.ToString() + " to the High Voltage Value";
                        if (!RequestConfirmation(strMesg2))
                        {
                            bUpdateGridValue = true;
                            return;
                        }

                        DataGridViewCell objHighVoltCell = objRow.Cells[(int)eAnalogGridColumns.COLUMN_HIGHVOLTAGE];
                        objHighVoltCell.Value = objVoltCell.Value;
                        string strGetChannelNo2 = objChanLineCell.Value.ToString();
                        int nSetValue2 = Convert.ToInt32(strGetChannelNo2);
                        objCali.CalibrateList[nSetValue2].bModifiedFlag = true;
                        objCali.CalibrateList[nSetValue2].fHighVolts = System.Convert.ToSingle(objHighVoltCell.Value);
                        SetControlEnabled(btnSaveCal, false);
                        bLastSaveBtn = true;
                        break;
                }
                if (bLastSaveBtn == true)
                {
                    if (bCalibrationStarted == false)
                    {
                        SetControlEnabled(btnSaveCal, true);
                    }
                }
            }
            catch (Exception exObj)
            {
                string strMesg = "dataGridCalAnalog_CellContentClick : Exception Thrown : " + exObj.Message;
                objLogger.LogToFile(ref strMesg);
            }
            bUpdateGridValue = true;
        }

        private void dataGridCalAnalog_CellValidated(object sender, DataGridViewCellEventArgs e)
        {
        }

        /// <summary>
        /// Fills an editable calibration grid with one row per entry from
        /// objCali.GetAnalogTableDisplay and sizes the grid. Returns the summed column width. Rows
        /// are read-only, and the zero, high-voltage and high-value cells of used channels are set
        /// writable. bShowall false hides rows for unused channels, and bColorOverride paints the
        /// four information columns powder blue.
        /// </summary>
        private int PopulateAnalogGridWithValues(DataGridView grd, bool bShowall, bool bColorOverride)
        {
            int nHeaderSizeHeight = grd.ColumnHeadersHeight;
            int nHeight = 25;
            int nBaseWidth = 0;
            Color headerBackColor;
            headerBackColor = Color.FromArgb(208, 98, 136);
            List<sCalibration> calData = new List<sCalibration>(16) { };
            DataGridViewCellStyle cs_Center = new DataGridViewCellStyle();
            cs_Center.Padding = new Padding(0, 0, 3, 3);
            cs_Center.Alignment = DataGridViewContentAlignment.MiddleCenter;

            objCali.GetAnalogTableDisplay(ref calData);

            for (int nRowIndex = 0; nRowIndex < calData.Count; nRowIndex++)
            {
                int NoOfRows = grd.Rows.Add();
                DataGridViewRow NewRow = grd.Rows[NoOfRows];
                sCalibration stCalibSet;

                stCalibSet = calData[nRowIndex];
                NewRow.Height = nHeight;
                NewRow.DefaultCellStyle = cs_Center;
                NewRow.ReadOnly = true;
                // Hidden rows still count toward the height computed below.
                if (bShowall == false)
                {
                    if (stCalibSet.bUsed == false)
                    {
                        NewRow.Visible = false;
                    }
                    else
                    {
                        NewRow.Visible = true;
                    }
                }
                else
                {
                    NewRow.Visible = true;
                }

                // Width is summed again for each row, so the final value is simply the total of
                // all column widths.
                nBaseWidth = 0;
                for (int nCellIndex = 0; nCellIndex < grd.ColumnCount; nCellIndex++)
                {
                    DataGridViewCell dataGridVCell = NewRow.Cells[nCellIndex];
                    dataGridVCell.Style.Font = new Font(grd.DefaultCellStyle.Font.FontFamily, 9, FontStyle.Bold);
                    dataGridVCell.Style.BackColor = Color.White;
                    dataGridVCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
                    DataGridViewColumn dataGridColumn = grd.Columns[nCellIndex];
                    switch ((eAnalogGridColumns)nCellIndex)
                    {
                        case eAnalogGridColumns.COLUMN_CHANNELNO:
                            if (bColorOverride == true)
                            {
                                dataGridVCell.Style.BackColor = Color.PowderBlue;
                            }
                            dataGridVCell.Value = stCalibSet.nChannelNo.ToString();
                            break;
                        case eAnalogGridColumns.COLUMN_CHANNELNAME:
                            if (bColorOverride == true)
                            {
                                dataGridVCell.Style.BackColor = Color.PowderBlue;
                            }
                            dataGridVCell.Value = stCalibSet.strChannelName.ToString();
                            break;
                        case eAnalogGridColumns.COLUMN_VOLTAGE:
                            if (bColorOverride == true)
                            {
                                dataGridVCell.Style.BackColor = Color.PowderBlue;
                            }
                            // Numbers use three decimals in the current culture. For example, 1.5
                            // becomes "1.500" in an English-style culture.
                            dataGridVCell.Value = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:N3}", stCalibSet.fVolts);
                            break;
                        case eAnalogGridColumns.COLUMN_RESULT:
                            if (bColorOverride == true)
                            {
                                dataGridVCell.Style.BackColor = Color.PowderBlue;
                            }
                            dataGridVCell.Value = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:N3}", stCalibSet.fResult);
                            break;
                        // Both button columns get the header colour and are set writable, so their
                        // clicks reach dataGridCalAnalog_CellContentClick.
                        case eAnalogGridColumns.COLUMN_BTNZEROVOLTAGE:
                            {
                                DataGridViewButtonCell btnCellZero;
                                btnCellZero = (DataGridViewButtonCell)NewRow.Cells[nCellIndex];
                                btnCellZero.Style.BackColor = headerBackColor;
                                btnCellZero.ReadOnly = false;
                                break;
                            }
                        // Zero-voltage, high-voltage and high-value cells are writable only for
                        // used channels.
                        case eAnalogGridColumns.COLUMN_ZEROVOLTAGE:
                            if (stCalibSet.bUsed == true)
                            {
                                dataGridVCell.ReadOnly = false;
                            }
                            else
                            {
                                dataGridVCell.ReadOnly = true;
                            }
                            dataGridVCell.Value = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:N3}", stCalibSet.fVoltageAtZero);
                            break;
                        case eAnalogGridColumns.COLUMN_BTNHIGHVOLTAGE:
                            {
                                DataGridViewButtonCell btnCellZero;
                                btnCellZero = (DataGridViewButtonCell)NewRow.Cells[nCellIndex];
                                btnCellZero.Style.BackColor = headerBackColor;
                                btnCellZero.ReadOnly = false;
                                break;
                            }
                        case eAnalogGridColumns.COLUMN_HIGHVOLTAGE:
                            if (stCalibSet.bUsed == true)
                            {
                                dataGridVCell.ReadOnly = false;
                            }
                            else
                            {
                                dataGridVCell.ReadOnly = true;
                            }
                            dataGridVCell.Value = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:N3}", stCalibSet.fHighVolts);
                            break;
                        case eAnalogGridColumns.COLUMN_HIGHVALUE:
                            if (stCalibSet.bUsed == true)
                            {
                                dataGridVCell.ReadOnly = false;
                            }
                            else
                            {
                                dataGridVCell.ReadOnly = true;
                            }
                            dataGridVCell.Value = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:N3}", stCalibSet.fHighValue);
                            break;
                        case eAnalogGridColumns.COLUMN_CHECKBOX:
                            DataGridViewCheckBoxCell chkBox;
                            chkBox = (DataGridViewCheckBoxCell)NewRow.Cells[nCellIndex];
                            chkBox.ThreeState = false;
                            chkBox.Selected = false;
                            break;
                        default:
                            break;
                    }
                    nBaseWidth = nBaseWidth + dataGridColumn.Width;
                }
                // Height is the header height plus 25 pixels per row. For example, 16 rows add 400
                // pixels.
                nHeaderSizeHeight = nHeaderSizeHeight + nHeight;
            }
            grd.Width = nBaseWidth;
            grd.Height = nHeaderSizeHeight;
            return nBaseWidth;
        }

        /// <summary>
        /// Customer view of the same table, with the same row visibility and the same size rules as
        /// PopulateAnalogGridWithValues. Only the channel number, name and live voltage are filled,
        /// and every row stays read-only.
        /// </summary>
        private int PopulateAnalogGridCustWithValues(DataGridView grd, bool bShowall)
        {
            int nHeaderSizeHeight = grd.ColumnHeadersHeight;
            int nHeight = 25;
            int nBaseWidth = 0;
            List<sCalibration> calData = new List<sCalibration>(16) { };
            DataGridViewCellStyle cs_Center = new DataGridViewCellStyle();
            cs_Center.Padding = new Padding(0, 0, 3, 3);
            cs_Center.Alignment = DataGridViewContentAlignment.MiddleCenter;

            objCali.GetAnalogTableDisplay(ref calData);

            for (int nRowIndex = 0; nRowIndex < calData.Count; nRowIndex++)
            {
                int NoOfRows = grd.Rows.Add();
                DataGridViewRow NewRow = grd.Rows[NoOfRows];
                sCalibration stCalibSet;

                stCalibSet = calData[nRowIndex];
                NewRow.Height = nHeight;
                NewRow.DefaultCellStyle = cs_Center;
                NewRow.ReadOnly = true;
                if (bShowall == false)
                {
                    if (stCalibSet.bUsed == false)
                    {
                        NewRow.Visible = false;
                    }
                    else
                    {
                        NewRow.Visible = true;
                    }
                }
                else
                {
                    NewRow.Visible = true;
                }

                nBaseWidth = 0;
                for (int nCellIndex = 0; nCellIndex < grd.ColumnCount; nCellIndex++)
                {
                    DataGridViewCell dataGridVCell = NewRow.Cells[nCellIndex];
                    dataGridVCell.Style.Font = new Font(grd.DefaultCellStyle.Font.FontFamily, 9, FontStyle.Bold);
                    dataGridVCell.Style.BackColor = Color.White;
                    dataGridVCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
                    DataGridViewColumn dataGridColumn = grd.Columns[nCellIndex];
                    // All other columns are left with no value.
                    switch ((eAnalogGridColumns)nCellIndex)
                    {
                        case eAnalogGridColumns.COLUMN_CHANNELNO:
                            dataGridVCell.Value = stCalibSet.nChannelNo.ToString();
                            break;
                        case eAnalogGridColumns.COLUMN_CHANNELNAME:
                            dataGridVCell.Value = stCalibSet.strChannelName.ToString();
                            break;
                        case eAnalogGridColumns.COLUMN_VOLTAGE:
                            dataGridVCell.Value = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:N3}", stCalibSet.fVolts);
                            break;
                        default:
                            break;
                    }
                    nBaseWidth = nBaseWidth + dataGridColumn.Width;
                }
                // As in the editable grid, hidden rows also add 25 pixels to the height.
                nHeaderSizeHeight = nHeaderSizeHeight + nHeight;
            }
            grd.Width = nBaseWidth;
            grd.Height = nHeaderSizeHeight;
            return nBaseWidth;
        }
    }
}
