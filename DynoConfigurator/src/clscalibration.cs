/*
 * Loads a dyno calibration set, holds it in memory for live display, and writes edited values
 * back. PerformCalibration or PerformCustomerCalibration clears the fixed-size stores and fetches
 * dyno.* files over the serial manager where needed. DoCalibration then parses the analog, scale,
 * miscellaneous, mechanical and digital files from the transfer directory into the arrays and
 * rebuilds the sorted public lists from them. The Update methods turn one comma-separated sample
 * line into scaled analog results and digital states in those lists, and the Get...TableDisplay
 * methods hand the same list objects to callers. The Save methods rewrite one file through a
 * shared interim file, keep each replaced line as a starred comment, and upload the result with a
 * put command.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Globalization;

namespace DynoConfigurator
{
    /// <summary>
    /// Holds one calibration set. The four private arrays are the working store the loaders write
    /// into, indexed by channel number, bed or fill order. The four public lists are rebuilt from
    /// those arrays after every fully successful load, and the display and save code reads and
    /// writes the lists by position.
    /// </summary>
    class clsCalibration
    {
        /// <summary>
        /// Sizes the analog store. LoadAnalogFile accepts channel numbers 0 to 15 only, which
        /// matches these 16 slots, and SaveCalibrationFile searches all 16 list positions.
        /// </summary>
        public const int MAX_NUMBER_OF_CHANNELS = 16;
        /// <summary>
        /// Two beds. Index 0 takes the unsuffixed mechanical keys (ROLLER_DIA, RETARDER_TEETH) and
        /// index 1 takes the same keys ending in 1.
        /// </summary>
        public const int MAX_NUMBER_OF_MECH_DATA = 2;
        /// <summary>
        /// Digital slots. LoadDigitalFile accepts channel numbers 0 to 47.
        /// </summary>
        public const int MAX_NUMBER_OF_DIGITAL_CHANNELS = 48;
        /// <summary>
        /// Four miscellaneous slots. LoadMiscFile fills them in the order that matching lines
        /// appear, so a fifth matching line indexes past the array, and that load fails.
        /// </summary>
        public const int MAX_NO_MISC = 4;
        public const int MAX_NO_GEN_CALI = 2;
        private clsLogger objLogger;
        private clsWinSerialManager objManager;
        /// <summary>
        /// Set from PerformCalibration's argument. When it is false, every Save method uploads its
        /// file after rewriting it, even if no line changed.
        /// </summary>
        private  bool bIsitFromRemote;
        /// <summary>
        /// Scratch file shared by every Save method. Each one writes the new text here and then
        /// copies it over the target. The path is built once, when the object is created.
        /// </summary>
        public string FILE_INTERIM_SAVENAME = clsConfiguration.GetTransferDirectory() + "\\FILESAVE.$IN";

        /// <summary>
        /// Number of ROLLER_DIA and ROLLER_DIA1 lines with a parsable value seen by
        /// LoadMechanicalFile since the last clear. A repeated key counts again.
        /// </summary>
        public int GetMaxBedsUsed()
        {
            return (nMaxBedsUsed);
        }

        /// <summary>
        /// Count of analog channels that LoadAnalogFile accepted since the last clear. Duplicate
        /// and out-of-range lines are not counted.
        /// </summary>
        public int GetChannelsUsed()
        {
            return (nMaxChannelsUsed);
        }

        /// <summary>
        /// Count of digital channels taken by LoadDigitalFile. A later line for a channel that is
        /// already used is not counted.
        /// </summary>
        public int GetDigitalChannelsUsed()
        {
            return (nMaxDigitalChannelsUsed);
        }

        /// <summary>
        /// Count of LOAD_GAIN, LOAD_GAIN1, WIN_SPLIT_LOAD and WIN_SPLIT_LOAD1 lines whose value
        /// parsed as a float. This equals the number of miscellaneous slots filled.
        /// </summary>
        public int GetMiscUsed()
        {
            return (nMaxMiscUsed);
        }

        /// <summary>
        /// The public lists are emptied, refilled from the arrays and sorted by the Setup methods
        /// at the end of DoCalibration. The Update and Save methods index them by position, so a
        /// position follows the element type's sort order, not the channel number.
        /// </summary>
        public System.Collections.Generic.List<sCalibration> CalibrateList = new System.Collections.Generic.List<sCalibration>(MAX_NUMBER_OF_CHANNELS);
        public System.Collections.Generic.List<sMechData> MechList = new System.Collections.Generic.List<sMechData>(MAX_NUMBER_OF_MECH_DATA);
        public System.Collections.Generic.List<sDigitalChannels> DigitalList = new System.Collections.Generic.List<sDigitalChannels>(MAX_NUMBER_OF_DIGITAL_CHANNELS);
        public System.Collections.Generic.List<sMiscellaneous> MiscList = new System.Collections.Generic.List<sMiscellaneous>(MAX_NO_MISC);
        /// <summary>
        /// Fixed-size stores written by the loaders. The analog and digital stores are indexed by
        /// channel number, the mechanical store by bed, and the miscellaneous store by the order
        /// values were found.
        /// </summary>
        private sCalibration[] CalibrationValues = new sCalibration[MAX_NUMBER_OF_CHANNELS];
        private sMechData[] MechValues = new sMechData[MAX_NUMBER_OF_MECH_DATA];
        private sDigitalChannels[] DigitalValues = new sDigitalChannels[MAX_NUMBER_OF_DIGITAL_CHANNELS];
        private sMiscellaneous[] MiscValues = new sMiscellaneous[MAX_NO_MISC];
        private int nMaxChannelsUsed;
        private int nMaxDigitalChannelsUsed;
        private int nMaxBedsUsed;
        private int nMaxMiscUsed;
        /// <summary>
        /// A digital reading at or above this counts as on: 0.49 is off, while 0.5 and 1.0 are on.
        /// </summary>
        private const double DIGITALLINE_LOGICALHIGHMIN = 0.5;

        /// <summary>
        /// Allocation must come before any Clear call, because each Clear calls Initialize on
        /// elements that must already exist. Only the analog store is cleared here. Both perform
        /// methods clear all four stores again before every load.
        /// </summary>
        public clsCalibration(clsWinSerialManager objMan,clsLogger objLog)
        {
            objLogger = objLog;
            objManager = objMan;
            AllocateCalibrationArray();
            AllocateMiscellArray();
            AllocateMechArray();
            AllocateDigitalArray();
            ClearCalibrationArray();
        }

        /// <summary>
        /// PerformCalibration sets this on every run, and the Save methods read it to decide
        /// whether an unchanged file is still uploaded.
        /// </summary>
        public bool RemoteFile
        {
            get
            {
                return bIsitFromRemote;
            }
            set
            {
                bIsitFromRemote = value;
            }
        }

        /// <summary>
        /// Creates one element per slot and passes each its index. The Allocate methods run once,
        /// in the constructor, and the Clear methods later reuse these same elements.
        /// </summary>
        private void AllocateCalibrationArray()
        {
            for (int n = 0; n < MAX_NUMBER_OF_CHANNELS; n++)
            {
                CalibrationValues[n] = new sCalibration(n);
            }
        }

        private void AllocateMechArray()
        {
            for (int n = 0; n < MAX_NUMBER_OF_MECH_DATA; n++)
            {
                MechValues[n] = new sMechData(n);
            }
        }

        private void AllocateDigitalArray()
        {
            for (int n = 0; n < MAX_NUMBER_OF_DIGITAL_CHANNELS; n++)
            {
                DigitalValues[n] = new sDigitalChannels(n);
            }
        }

        private void AllocateMiscellArray()
        {
            for (int n = 0; n < MAX_NO_MISC; n++)
            {
                MiscValues[n] = new sMiscellaneous(n);
            }
        }

        /// <summary>
        /// Resets the count and re-initialises each slot with its own index. Both perform methods
        /// call all four Clear methods before loading, so the counts start from zero for each load.
        /// </summary>
        private void ClearMiscArray()
        {
            nMaxMiscUsed = 0;
            for (int n = 0; n < MAX_NO_MISC; n++)
            {
                MiscValues[n].Initialize(n);
            }
        }

        /// <summary>
        /// Also run by the constructor. It resets the count that GetChannelsUsed reports.
        /// </summary>
        private void ClearCalibrationArray()
        {
            nMaxChannelsUsed = 0;
            for (int n = 0; n < MAX_NUMBER_OF_CHANNELS; n++)
            {
                CalibrationValues[n].Initialize(n);
            }
        }

        /// <summary>
        /// Resets the bed count, which LoadMechanicalFile increments once per roller diameter line.
        /// </summary>
        private void ClearMechArray()
        {
            nMaxBedsUsed = 0;
            for (int n = 0; n < MAX_NUMBER_OF_MECH_DATA; n++)
            {
                MechValues[n].Initialize(n);
            }
        }

        /// <summary>
        /// Resets the count that GetDigitalChannelsUsed reports.
        /// </summary>
        private void ClearDigitalArray()
        {
            nMaxDigitalChannelsUsed = 0;
            for (int n = 0; n < MAX_NUMBER_OF_DIGITAL_CHANNELS; n++)
            {
                DigitalValues[n].Initialize(n);
            }
        }

        /// <summary>
        /// Refills the public list from the array in slot order and then sorts it. Clearing first
        /// keeps repeated loads from growing the list past 16 entries.
        /// </summary>
        private void SetupCalibrationList()
        {
            CalibrateList.Clear();
            for (int n = 0; n < MAX_NUMBER_OF_CHANNELS; n++)
            {
                CalibrateList.Add(CalibrationValues[n]);
            }
            CalibrateList.Sort();
        }

        /// <summary>
        /// Same refill and sort for the four miscellaneous slots. SaveMiscFile later reads the
        /// list's first two positions as they stand after this sort.
        /// </summary>
        private void SetupMiscList()
        {
            MiscList.Clear();
            for (int n = 0; n < MAX_NO_MISC; n++)
            {
                MiscList.Add(MiscValues[n]);
            }
            MiscList.Sort();
        }

        /// <summary>
        /// Sets the bed names before copying the slots into the list. DoCalibration runs this after
        /// LoadMechanicalFile, so these names replace the Rear and Front labels that the loader may
        /// have chosen.
        /// </summary>
        private void SetupMechList()
        {
            MechList.Clear();
            MechValues[0].strBedName = "Bed 1";
            MechValues[1].strBedName = "Bed 2";

            for (int n = 0; n < MAX_NUMBER_OF_MECH_DATA; n++)
            {
                MechList.Add(MechValues[n]);
            }
            MechList.Sort();
        }

        /// <summary>
        /// Same refill and sort for all 48 digital slots, used or not.
        /// UpdateAnalogDigitalDataDisplay indexes this list by position.
        /// </summary>
        private void SetupDigitalList()
        {
            DigitalList.Clear();
            for (int n = 0; n < MAX_NUMBER_OF_DIGITAL_CHANNELS; n++)
            {
                DigitalList.Add(DigitalValues[n]);
            }
            DigitalList.Sort();
        }

        /// <summary>
        /// Uploads one local file by building a put command from the file name alone, so the
        /// directory part of the path is dropped: a path ending in dyno.cal gives the tokens put
        /// and dyno.cal. The manager's PutFile takes that token array. A file name containing
        /// spaces would split into more than two tokens.
        /// </summary>
        private Boolean RemotePutfile(string strFileName,ref string strErrMsg)
        {
            String strputfile = "put ";
            char[] splitter = { ' ' };
            strputfile += Path.GetFileName(strFileName);
          
            bool status;
            string[] strAr;
            FtErrReponses nErrorCode = FtErrReponses.ERR_NONE;
            bool bcheckremoteidt = false;
            strAr = strputfile.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
            // The manager's interrupt flag is cleared before the transfer and passed by reference.
            // PutFile therefore sees any change made to it during the transfer, not a value left
            // over from an earlier one.
            this.objManager.bInterrupt = false;
            status = this.objManager.PutFile(strAr, ref nErrorCode, ref strErrMsg, bcheckremoteidt, ref this.objManager.bInterrupt, true, null);

            // On failure, strErrMsg holds whatever PutFile wrote. It is logged here and left for
            // the caller to wrap in its own message.
            if (!status)
            {
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fetches one named file in two stages. First a get command is sent as plain text, and the
        /// reply must begin with Sending. Then GetFile performs the transfer itself. It returns
        /// false on a reply timeout, on a rejected or unexpected reply, or on a failed transfer.
        /// Callers then read the file from the transfer directory.
        /// </summary>
        private Boolean RemoteGetFile(string strFileName,ref string strErrMsg)
        {
            
            String strgetfile = "get ";
            char[] splitter = { ' ' };
            bool status;
            string strSend = "";
            string[] strAr;
            FtErrReponses nErrorCode = FtErrReponses.ERR_NONE;
            bool bcheckremoteidt = false;
            // Drains pending serial input first, so that an earlier line is not read as the reply
            // to this command.
            this.objManager.FlushSerialData_UntilEmpty(250, 3000);
            strgetfile += strFileName;
            // A false result from the send is reported as a timeout, with a fixed message in
            // strErrMsg.
            status = this.objManager.SendGeneralString_WithResp(strgetfile, ref strSend, 3000);

            if (!status)
            {
                strErrMsg = "Timeout has occured whilst Receiving Data. Check Communication Line.";
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }

            // A reply starting with ERROR! is logged as received. Any other reply that does not
            // start with Sending is logged as a generic text. In both cases strErrMsg is left
            // unchanged and the serial input is drained again before returning.
            if (!strSend.StartsWith("Sending"))
            {
                if (!strSend.StartsWith("ERROR!"))
                {
                    strSend = "An unexpected Message has been received";
                }
                objLogger.LogToFile(ref strSend);
                this.objManager.FlushSerialData_UntilEmpty(250, 3000);
                return false;
            }

            // The same command text is split into the tokens get and the file name for GetFile.
            strAr = strgetfile.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
            this.objManager.bInterrupt = false;
            status = this.objManager.GetFile(strAr, ref nErrorCode, ref strErrMsg, ref this.objManager.bInterrupt, bcheckremoteidt, true);
            if (!status)
            {
                // A failed transfer also shows a modal error dialog, so this path blocks until the
                // user closes it. After that, the manager's message is logged.
                string strerrmsg = "Unable to Get Remote Configuration File :" + strFileName;
                FrmErrorMsg msgBox = new FrmErrorMsg();
                msgBox.strErrorMsg = strerrmsg;
                msgBox.ShowDialog();
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Loads calibration in customer mode. The manager decides whether the files come from the
        /// remote unit, whether the serial ID has changed, and whether a local backup must be
        /// pushed back first. The method returns true only after DoCalibration succeeds, and it
        /// closes frm before doing so.
        /// </summary>
        public bool PerformCustomerCalibration(ref frmDyno frm,ref string strErrMsg, ref string strCalFileInfo,ref bool bRevertToDifferentMode)
        {
            bool bgetfromremote = true;
            bool bIdtHasBeenUpdated = false;
            string strCustIDNo = "";
            // All four stores are cleared before anything is fetched, so a failure part way
            // through leaves zero counts rather than the previous set.
            ClearCalibrationArray();
            ClearMechArray();
            ClearDigitalArray();
            ClearMiscArray();
            bool status;
            // The form stays hidden while the manager makes its decision. It is shown again only
            // if that step succeeds, and closed if it fails.
            frm.Hide();
            bRevertToDifferentMode = false;
            bool getHddBackup = false;

            // Five values come back by reference: whether to fetch remotely, whether the ID
            // changed together with the new ID, whether the caller should switch mode, and whether
            // a backup must be pushed. strErrMsg carries the reason on failure.
            status =objManager.DetermineIfTheCustomerGetsFromRemote( ref bgetfromremote, ref bIdtHasBeenUpdated, ref strCustIDNo,ref bRevertToDifferentMode, ref getHddBackup, ref strErrMsg);
            if (!status)
            {
                objLogger.LogToFile(ref strErrMsg);
                frm.Close();
                return false;
            }

            frm.Show();
            // DoEvents lets the shown form repaint before the thread sleeps for three seconds and
            // the wait cursor is set. The previous cursor is kept so it can be restored after
            // parsing.
            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(3000);
            Cursor Prevcursor = frm.Cursor;
            frm.Cursor = System.Windows.Forms.Cursors.WaitCursor;
            // Remote mode fetches all five files in a fixed order (cal, anl, mec, dig, opt). It
            // stops at the first failure, with strCalFileInfo set to a failure text and the
            // manager's message wrapped with the file name.
            if (bgetfromremote == true)
            {
                string strCalFile = clsConfiguration.GetTransferDirectory() + @"\dyno.cal";
                status = RemoteGetFile("dyno.cal", ref strErrMsg);
                if (!status)
                {
                    strCalFileInfo = "Calibration File load Failure";
                    strErrMsg = "Calibration File dyno.cal : Loading Failure (" + strErrMsg + ")";
                    objLogger.LogToFile(ref strErrMsg);
                    frm.Close();
                    return false;
                }

                string strAnalFile = clsConfiguration.GetTransferDirectory() + @"\dyno.anl";
                status = RemoteGetFile("dyno.anl", ref strErrMsg);
                if (!status)
                {
                    strCalFileInfo = "Calibration File load Failure";
                    strErrMsg = "Calibration File dyno.anl : Loading Failure (" + strErrMsg + ")";
                    objLogger.LogToFile(ref strErrMsg);
                    frm.Close();
                    return false;
                }

                string strMechFile = clsConfiguration.GetTransferDirectory() + @"\dyno.mec";
                status = RemoteGetFile("dyno.mec", ref strErrMsg);
                if (!status)
                {
                    strCalFileInfo = "Calibration File load Failure";
                    strErrMsg = "Calibration File dyno.mec : Loading Failure (" + strErrMsg + ")";
                    objLogger.LogToFile(ref strErrMsg);
                    frm.Close();
                    return false;
                }

                string strDigitalFile = clsConfiguration.GetTransferDirectory() + @"\dyno.dig";
                status = RemoteGetFile("dyno.dig", ref strErrMsg);
                if (!status)
                {
                    strCalFileInfo = "Calibration File load Failure";
                    strErrMsg = "Calibration File dyno.dig : Loading Failure (" + strErrMsg + ")";
                    objLogger.LogToFile(ref strErrMsg);
                    frm.Close();
                    return false;
                }

                string strOptionFile = clsConfiguration.GetTransferDirectory() + @"\dyno.opt";
                status = RemoteGetFile("dyno.opt", ref strErrMsg);
                if (!status)
                {
                    strCalFileInfo = "Calibration File load Failure";
                    strErrMsg = "Calibration File dyno.opt : Loading Failure (" + strErrMsg + ")";
                    objLogger.LogToFile(ref strErrMsg);
                    frm.Close();
                    return false;
                }
            }

            // The backup step runs only when files are not taken from the remote side. The user
            // must confirm in the override warning, and then each name in strCRCConfigFiles is
            // uploaded from the transfer directory in array order.
            if ((getHddBackup == true)&&(bgetfromremote == false))
            {
                frm.Hide();
                FrmCalibrationOverrideWarning frmCalibOverRide = new FrmCalibrationOverrideWarning();
                frmCalibOverRide.ShowDialog();
                // Declining closes the form and returns false before anything is uploaded or
                // parsed.
                if (!frmCalibOverRide.bProceed)
                {
                    strErrMsg = "User Failed to Sychronise Calibration files";
                    objLogger.LogToFile(ref strErrMsg);
                    frm.Close();
                    return false;
                }
                frm.Show();
      
                for (int i = 0; i < clsGlobalDefinitions.strCRCConfigFiles.Length; i++)
                {
                    strErrMsg = "Commencing Update of File " + clsGlobalDefinitions.strCRCConfigFiles[i];
                    objLogger.LogToFile(ref strErrMsg);
                    string file = clsConfiguration.GetTransferDirectory() +"\\" +clsGlobalDefinitions.strCRCConfigFiles[i];
                    // An upload failure returns at once, so the later files in the list are not
                    // sent and nothing is parsed.
                    status = RemotePutfile(file,ref strErrMsg);
                    if (!status)
                    {
                        strErrMsg = "File " + clsGlobalDefinitions.strCRCConfigFiles[i] + " : Save Failure (" + strErrMsg + ")";
                        objLogger.LogToFile(ref strErrMsg);
                        return false;
                    }
                    strErrMsg = "File " + clsGlobalDefinitions.strCRCConfigFiles[i] + " Updated Successfully";
                    objLogger.LogToFile(ref strErrMsg);
                  
                }
            }

            // The success text is set before parsing. The failure branch below replaces it if
            // DoCalibration fails.
            if (bgetfromremote == true)
            {
                strCalFileInfo = "** Remote Calibration Files have been loaded **";
            }
            else
            {
                strCalFileInfo = "** Local Calibration Files have been loaded  **";
            }
            // When DoCalibration fails, the form is closed and false is returned without saving
            // the serial ID.
            status = DoCalibration(ref strErrMsg);
            if (!status)
            {
                strCalFileInfo = "Calibration File load Failure";
                frm.Cursor = Prevcursor;
                frm.Close();
                return false;
            }

            // The ID is written only when the manager reported a change.
            if (bIdtHasBeenUpdated == true)
            {
                clsUtilities.Registry_SaveSerialId(strCustIDNo);
            }

            frm.Cursor = Prevcursor;
            frm.Close();
            return true;
         
        }
        /// <summary>
        /// Non-customer load. Each of the five files is fetched remotely when bGetFromRemote is set
        /// or when its local copy is missing; otherwise the local copy is used. For example, with
        /// bGetFromRemote false and only dyno.mec absent, only dyno.mec is fetched and the other
        /// four are read as they are. No form is touched.
        /// </summary>
        public Boolean PerformCalibration(Boolean bGetFromRemote,ref string strErrMsg, ref string strCalFileInfo)
        {
            // Recorded first, so that later Save calls know whether to upload files that have not
            // changed.
            RemoteFile = bGetFromRemote;
            strCalFileInfo = "Calibration File Loading Failure...";
            ClearCalibrationArray();
            ClearMechArray();
            ClearDigitalArray();
            ClearMiscArray();
            bool bstatus;

            String strAnalFilePath = clsConfiguration.GetTransferDirectory() + @"\dyno.anl";
            String strCalFilePath = clsConfiguration.GetTransferDirectory() + @"\dyno.cal";
            String strDigitalFilePath = clsConfiguration.GetTransferDirectory() + @"\dyno.dig";
            String strMecFilePath = clsConfiguration.GetTransferDirectory() + @"\dyno.mec";
            String strOptionFilePath = clsConfiguration.GetTransferDirectory() + @"\dyno.opt";

            // Existence is checked once, up front, for all five files. Each check decides whether
            // its file is fetched below.
            Boolean bAnalFileExists = System.IO.File.Exists(strAnalFilePath);
            Boolean bCalFileExists = System.IO.File.Exists(strCalFilePath);
            Boolean bMecFileExists = System.IO.File.Exists(strMecFilePath);
            Boolean bDigitalFileExists = System.IO.File.Exists(strDigitalFilePath);
            Boolean bOptionFileExists = System.IO.File.Exists(strOptionFilePath);

            // strErrMsg doubles as the log buffer for these progress messages. On success, its
            // value on return is therefore not necessarily an error.
            if (bGetFromRemote == true || (!bAnalFileExists))           //Analog  File Get
            {
                if (!bAnalFileExists)
                {
                    strErrMsg = "Calibration File dyno.anl not available. Attempting to load remotely";
                }
                else
                {
                    strErrMsg = "Calibration File dyno.anl is attempted to load remotely";
                }
                objLogger.LogToFile(ref strErrMsg);
                // A failed fetch returns at once, so the files later in the order are not fetched
                // and nothing is parsed.
                bstatus = RemoteGetFile("dyno.anl",ref strErrMsg);
                if (!bstatus)
                {
                    strCalFileInfo = "Calibration File load Failure";
                    strErrMsg = "Calibration File dyno.anl : Loading Failure (" + strErrMsg + ")";
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }
            }

            if (bGetFromRemote == true || !bCalFileExists)              // Calib file Get
            {
                if (!bCalFileExists)
                {
                    strErrMsg = "Calibration File dyno.cal not available. Attempting to load remotely";
                }
                else
                {
                    strErrMsg = "Calibration File dyno.cal is attempted to load remotely";
                }
                objLogger.LogToFile(ref strErrMsg);
                bstatus = RemoteGetFile("dyno.cal",ref strErrMsg);
                if (!bstatus)
                {
                    strCalFileInfo = "Calibration File load Failure";
                    strErrMsg = "Calibration File dyno.cal : Loading Failure (" + strErrMsg + ")";
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }
            }

            if (bGetFromRemote == true || !bMecFileExists)                //Mechanical Get
            {
                if (!bMecFileExists)
                {
                    strErrMsg = "Calibration File dyno.mec not available. Attempting to load remotely";
                }
                else
                {
                    strErrMsg = "Calibration File dyno.mec is attempted to load remotely";
                }
                objLogger.LogToFile(ref strErrMsg);
                bstatus = RemoteGetFile("dyno.mec",ref strErrMsg);
                if (!bstatus)
                {
                    strCalFileInfo = "Calibration File load Failure";
                    strErrMsg = "Calibration File dyno.mec : Loading Failure (" + strErrMsg + ")";
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }
            }

            if (bGetFromRemote == true || !bDigitalFileExists)                 // Digital file Get
            {
                if (!bDigitalFileExists)
                {
                    strErrMsg = "Calibration File dyno.dig not available. Attempting to load remotely";
                }
                else
                {
                    strErrMsg = "Calibration File dyno.dig is attempted to load remotely";
                }
                objLogger.LogToFile(ref strErrMsg);
                bstatus = RemoteGetFile("dyno.dig",ref strErrMsg);
                if (!bstatus)
                {
                    strCalFileInfo = "Calibration File load Failure";
                    strErrMsg = "Calibration File dyno.dig : Loading Failure (" + strErrMsg + ")";
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }
            }

            if (bGetFromRemote == true || !bOptionFileExists)              // Option File Get
            {
                if (!bOptionFileExists)
                {
                    strErrMsg = "Calibration File dyno.opt not available. Attempting to load remotely";
                }
                else
                {
                    strErrMsg = "Calibration File dyno.opt is attempted to load remotely";
                }
                objLogger.LogToFile(ref strErrMsg);
                bstatus = RemoteGetFile("dyno.opt",ref strErrMsg);
                if (!bstatus)
                {
                    // The opt file failure uses its own strCalFileInfo text, unlike the four files
                    // before it.
                    strCalFileInfo = "Calibration File [OPT] load Failure";
                    strErrMsg = "Calibration File dyno.opt : Loading Failure (" + strErrMsg + ")";
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }
            }

            if (bGetFromRemote == true )
            {
                strCalFileInfo = "** Remote Calibration Files have been loaded **";
            }
            else
            {
                strCalFileInfo = "** Local Calibration Files have been loaded  **";
            }
            // As in PerformCustomerCalibration, a failure in DoCalibration is passed back as
            // false.
            bstatus = DoCalibration(ref strErrMsg);
            if (!bstatus)
            {
                strCalFileInfo = "Calibration File load Failure";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Parses the local copies in a fixed order and rebuilds the lists only if every parse
        /// succeeds. LoadAnalogFile must run before LoadCalibrationFile, because the latter only
        /// fills slots already marked used under a matching name. The miscellaneous values come
        /// from dyno.cal, the same file that holds the scale values.
        /// </summary>
        private bool DoCalibration(ref string strErrMsg)
        {
            String strAnalFilePath = clsConfiguration.GetTransferDirectory() + @"\dyno.anl";
            String strCalFilePath = clsConfiguration.GetTransferDirectory() + @"\dyno.cal";
            String strDigitalFilePath = clsConfiguration.GetTransferDirectory() + @"\dyno.dig";
            String strMecFilePath = clsConfiguration.GetTransferDirectory() + @"\dyno.mec";

            // Each loader returns false on a missing file or an exception, and the first false
            // stops the sequence. The Setup steps are then skipped, so the public lists are not
            // rebuilt from the partly filled arrays.
            if (LoadAnalogFile(strAnalFilePath, ref strErrMsg) == false)     return false;
            if (LoadCalibrationFile(strCalFilePath, ref strErrMsg) == false) return false;
            if (LoadMiscFile(strCalFilePath, ref strErrMsg) == false)        return false;
            if (this.LoadMechanicalFile(strMecFilePath, ref strErrMsg) == false)     return false;
            if (this.LoadDigitalFile(strDigitalFilePath, ref strErrMsg) == false)    return false;
           
            // The lists are rebuilt only after every loader has run, so callers never see a list
            // built mid-parse.
            SetupCalibrationList();
            SetupMiscList();
            SetupMechList();
            SetupDigitalList();
            return  true;
        }

        /// <summary>
        /// Reads channel assignments. A line whose first token ends in _CHANNEL and whose third
        /// token is an integer names one analog channel: for OIL_TEMP_CHANNEL = 3, the name
        /// OIL_TEMP goes to slot 3. Blank lines, lines starting with *, and lines with fewer than
        /// three tokens are skipped.
        /// </summary>
        private bool LoadAnalogFile(string strFileName,ref string strErrMsg)
        {
            
            StreamReader fsFileReader = null; ;
            try
            {
                string strLine = "";
                if (File.Exists(strFileName) == false)
                {
                    strErrMsg = "FileName " + strFileName + " does not exist ";
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }
                fsFileReader = new StreamReader(strFileName);

                int nLineNo = 0;
                while ((strLine = fsFileReader.ReadLine()) != null)
                {
                    // Tokens are split on spaces and tabs only. A comma therefore stays part of
                    // its token, and a value such as 3, fails the integer parse, so that line is
                    // ignored.
                    char[] splitter = { ' ', '\t' };
                    string[] strAr = strLine.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
                    nLineNo++;
                    if (strAr.Length != 0 && !strAr[0].ToString().StartsWith("*") && strAr.Length >= 3)
                    {
                        // Removing eight characters drops the _CHANNEL suffix. For the
                        // 16-character OIL_TEMP_CHANNEL, nlen2 is 8 and the name is OIL_TEMP.
                        int nLen = strAr[0].Length;
                        int nlen2 = nLen - 8;
                        int nValue;
                        // The parse result is only used for _CHANNEL lines. Any other key is
                        // ignored, whatever its value.
                        bool bcheck = int.TryParse(strAr[2].ToString(), out nValue);
                        if (strAr[0].ToString().EndsWith("_CHANNEL"))
                        {
                            if (bcheck)
                            {
                                string strChannelName = strAr[0].ToString().Substring(0, nlen2);
                                switch (strChannelName)
                                {
                                    // These four names are recognised but never take an analog
                                    // slot or count toward nMaxChannelsUsed.
                                    case "COMMAND_ECHO":
                                        break;
                                    case "COMMAND_OUT":
                                        break;
                                    case "COMMAND_OUT1":
                                        break;
                                    case "THROTTLE_OUT":
                                        break;
                                    default:
                                        // The first line for a channel number wins. A number
                                        // outside 0 to 15, or one already taken, is logged with
                                        // its line number and the line is skipped. Loading
                                        // continues and still returns true.
                                        if ((nValue >= 0) && (nValue <= 15) && (CalibrationValues[nValue].bUsed == false))
                                        {
                                            CalibrationValues[nValue].bUsed = true;
                                            CalibrationValues[nValue].strChannelName = strChannelName;
                                            CalibrationValues[nValue].nChannelNo = nValue;
                                            nMaxChannelsUsed++;
                                        }
                                        else
                                        {
                                            strErrMsg = "Loading Analog File : Channel No " + nValue + " has been Used." +
                                                      "Duplicate Entry occured on Line " + nLineNo;
                                            objLogger.LogToFile(ref strErrMsg);
                                        }
                                        break;
                                }
                            }
                        }
                    }
                }
                // Returns true even when no channel line was found; nMaxChannelsUsed then stays 0.
                fsFileReader.Close();
                return true;
            }
            catch (System.Exception exp)
            {
                // Any read error is logged and the reader is closed here, because the normal Close
                // above is skipped when an exception is thrown.
                objLogger.LogToFileNew("Load Analog File : Exception occured " + exp.Message);
                if (fsFileReader != null)
                {
                    fsFileReader.Close();
                    fsFileReader = null;
                }
                return false;
            }
           
        }

        /// <summary>
        /// Reads digital channel definitions from lines with at least four tokens: a name, a second
        /// token that is not read, a channel number from 0 to 47, and a default state where 0 means
        /// off and any other integer means on. For example, DOOR = 5, 1 names slot 5 DOOR with
        /// default on.
        /// </summary>
        private bool LoadDigitalFile(string strFileName, ref string strErrMsg)
        {
            StreamReader fsFileReader = null; ;
            try
            {
                string strLine = "";
                if (File.Exists(strFileName) == false)
                {
                    strErrMsg = "FileName " + strFileName + " does not exist ";
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }
                fsFileReader = new StreamReader(strFileName);

                int nLineNo = 0;
                while ((strLine = fsFileReader.ReadLine()) != null)
                {
                    char[] splitter = { ' ', ',' ,'\t'};
                    string[] strAr = strLine.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
                    nLineNo++;
                    if (strAr.Length != 0 && !strAr[0].ToString().StartsWith("*") && strAr.Length >= 4)
                    {
                        string strDigitalChannelName = "";
                        int nValue, nValue1;
                        // The parse results are not tested. int.TryParse leaves 0 on failure, so a
                        // non-numeric channel token selects channel 0 and a non-numeric state
                        // token means off.
                        int.TryParse(strAr[2].ToString(), out nValue);
                        int.TryParse(strAr[3].ToString(), out nValue1);
                        strDigitalChannelName = strAr[0].ToString();
                        if ((nValue >= 0) && (nValue <= 47))
                        {
                            // A second line for the same channel is skipped without a log entry,
                            // unlike in the analog loader.
                            if (DigitalValues[nValue].bUsed == false)
                            {
                                DigitalValues[nValue].nChannelNo = nValue;
                                DigitalValues[nValue].strDigitalName = strDigitalChannelName;
                                if (nValue1 == 0)
                                {
                                    DigitalValues[nValue].bDefaultOnState = false;
                                }
                                else
                                {
                                    DigitalValues[nValue].bDefaultOnState = true;
                                }
                                DigitalValues[nValue].bUsed = true;
                                nMaxDigitalChannelsUsed++;
                            }
                        }
                    }
                }
                fsFileReader.Close();
                return true;
            }
            catch (System.Exception exp)
            {
                objLogger.LogToFileNew("LoadDigitalFilee : Exception occured " + exp.Message);
                if (fsFileReader != null)
                {
                    fsFileReader.Close();
                    fsFileReader = null;
                }
                return false;
            }
           

        }
        /// <summary>
        /// Collects up to four named float settings from the calibration file. Matching lines fill
        /// slots 0, 1, 2 and so on in the order they appear, not by key, so the slot a key lands in
        /// depends on file order. A fifth match indexes past MAX_NO_MISC; the exception is caught,
        /// the method returns false, and DoCalibration stops.
        /// </summary>
        private bool LoadMiscFile(string strFileName, ref string strErrMsg)
        {
            StreamReader fsFileReader = null; ;
            try
            {
                string strLine = "";
                if (File.Exists(strFileName) == false)
                {
                    strErrMsg = "FileName " + strFileName + " does not exist ";
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }
                // The counter is reset here as well, so the count does not depend on
                // ClearMiscArray having run first.
                nMaxMiscUsed = 0;
                fsFileReader = new StreamReader(strFileName);

                int nLineNo = 0;
                int nMiscOptioncount = 0;
                while ((strLine = fsFileReader.ReadLine()) != null)
                {
                    char[] splitter = { ' ', ',' ,'\t' };
                    string[] strAr = strLine.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
                    nLineNo++;
                    if (strAr.Length != 0 && !strAr[0].ToString().StartsWith("*") && strAr.Length >= 3)
                    {
                        float nValue;
                        // Only these four exact keys are taken, and the match is case-sensitive. A
                        // value that does not parse as a float is skipped without using a slot.
                        switch (strAr[0])
                        {
                            case "LOAD_GAIN":
                                if (strAr[2].ToString().Length > 0)
                                {
                                    bool bcheck1 = float.TryParse(strAr[2].ToString(), out nValue);
                                    if (bcheck1)
                                    {
                                        MiscValues[nMiscOptioncount].strName = strAr[0];
                                        MiscValues[nMiscOptioncount].fValue = nValue;
                                        MiscValues[nMiscOptioncount].bUsed = true;
                                        MiscValues[nMiscOptioncount].nIndex = nMiscOptioncount;
                                        nMaxMiscUsed++;
                                        nMiscOptioncount++;
                                    }
                                }
                                break;
                            case "LOAD_GAIN1":
                                
                                if (strAr[2].ToString().Length > 0)
                                {
                                    bool bcheck1 = float.TryParse(strAr[2].ToString(), out nValue);
                                    if (bcheck1)
                                    {
                                        MiscValues[nMiscOptioncount].strName = strAr[0];
                                        MiscValues[nMiscOptioncount].fValue = nValue;
                                        MiscValues[nMiscOptioncount].bUsed = true;
                                        MiscValues[nMiscOptioncount].nIndex = nMiscOptioncount;
                                        nMaxMiscUsed++;
                                        nMiscOptioncount++;
                                    }
                                }
                                break;
                            case "WIN_SPLIT_LOAD":
                                if (strAr[2].ToString().Length > 0)
                                {
                                    bool bcheck1 = float.TryParse(strAr[2].ToString(), out nValue);
                                    if (bcheck1)
                                    {
                                        MiscValues[nMiscOptioncount].strName = strAr[0];
                                        MiscValues[nMiscOptioncount].fValue = nValue;
                                        MiscValues[nMiscOptioncount].bUsed = true;
                                        MiscValues[nMiscOptioncount].nIndex = nMiscOptioncount;
                                        nMaxMiscUsed++;
                                        nMiscOptioncount++;
                                    }
                                }
                                break;
                            case "WIN_SPLIT_LOAD1":
                                if (strAr[2].ToString().Length > 0)
                                {
                                    bool bcheck1 = float.TryParse(strAr[2].ToString(), out nValue);
                                    if (bcheck1)
                                    {
                                        MiscValues[nMiscOptioncount].strName = strAr[0];
                                        MiscValues[nMiscOptioncount].fValue = nValue;
                                        MiscValues[nMiscOptioncount].bUsed = true;
                                        MiscValues[nMiscOptioncount].nIndex = nMiscOptioncount;
                                        nMaxMiscUsed++;
                                        nMiscOptioncount++;
                                    }
                                }
                                break;
                        }
                    }
                }
                fsFileReader.Close();
                return true;
            }
            catch (System.Exception exp)
            {
                objLogger.LogToFileNew("LoadMiscFile : Exception occured " + exp.Message);
                if (fsFileReader != null)
                {
                    fsFileReader.Close();
                    fsFileReader = null;
                }
                return false;
            }


        }
        /// <summary>
        /// Reads the three scale values for each analog channel from lines with at least five
        /// tokens: a name, a second token that is not read, the voltage at zero, the high volts and
        /// the high value. For example, OIL_TEMP = 0.5, 4.5, 150 stores 0.5, 4.5 and 150 in the
        /// OIL_TEMP slot. Lines naming channels that LoadAnalogFile did not accept are ignored.
        /// </summary>
        private bool LoadCalibrationFile(string strFileName,ref string strErrMsg)
        {
            StreamReader fsFileReader = null; ;
            try
            {
                string strLine = "";
                if (File.Exists(strFileName) == false)
                {
                    strErrMsg = "FileName " + strFileName + " does not exist ";
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }
                fsFileReader = new StreamReader(strFileName);

                int nLineNo = 0;
                while ((strLine = fsFileReader.ReadLine()) != null)
                {
                    char[] splitter = { ' ', ',' ,'\t'};
                    string[] strAr = strLine.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
                    nLineNo++;
                    int nx = strAr.Length;
                    if (strAr.Length != 0 && !strAr[0].ToString().StartsWith("*") && strAr.Length >= 5)
                    {
                       
                        float nValue,nValue1, nValue2;
                        bool bcheck = float.TryParse(strAr[2].ToString(), out nValue);
                        bool bcheck1 = float.TryParse(strAr[3].ToString(), out nValue1);
                        // float.TryParse uses the current culture, so the same text may give
                        // different values on machines with different decimal separators.
                        bool bcheck2 = float.TryParse(strAr[4].ToString(), out nValue2);

                        string strChannelName = strAr[0].ToString();
                        // All three values must parse, or the whole line is ignored and the
                        // channel keeps the values Initialize gave it.
                        if (strAr[0].ToString().Length > 0 && bcheck && bcheck1 && bcheck2)
                        {
                            // The search stops at the first used slot with the same name.
                            // LoadAnalogFile does not stop one name from sitting on several
                            // channel numbers, and in that case only the lowest-numbered of them
                            // receives these values.
                            for (int i = 0; i < MAX_NUMBER_OF_CHANNELS; i++)
                            {
                                if (strAr[0] == CalibrationValues[i].strChannelName && CalibrationValues[i].bUsed)
                                {
                                    CalibrationValues[i].fVoltageAtZero = nValue;
                                    CalibrationValues[i].fHighVolts = nValue1;
                                    CalibrationValues[i].fHighValue = nValue2;
                                    break;
                                }
                            }
                        }
                    }
                }
                fsFileReader.Close();
                return true;
            }
            catch (System.Exception exp)
            {
                objLogger.LogToFileNew("LoadCalibrationFile : Exception occured " + exp.Message);
                if (fsFileReader != null)
                {
                    fsFileReader.Close();
                    fsFileReader = null;
                }
                return false;
            }

        }

        /// <summary>
        /// Reads bed mechanics. ROLLER_DIA and RETARDER_TEETH go to bed 0, and the same keys with
        /// suffix 1 go to bed 1. Only lines whose third token parses as a float are used, and the
        /// four inertia keys are recognised but ignored. Each roller diameter line adds one to
        /// nMaxBedsUsed and marks its bed used.
        /// </summary>
        private bool LoadMechanicalFile(string strFileName,ref string strErrMsg)
        {
            StreamReader fsFileReader = null; ;
            try
            {
                string strLine = "";
                if (File.Exists(strFileName) == false)
                {
                    strErrMsg = "FileName " + strFileName + " does not exist ";
                    objLogger.LogToFile(ref strErrMsg);
                    return false;
                }
                fsFileReader = new StreamReader(strFileName);

                int nLineNo = 0;
                while ((strLine = fsFileReader.ReadLine()) != null)
                {
                    char[] splitter = { ' ', ',' ,'\t'};
                    string[] strAr = strLine.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
                    nLineNo++;
                    if (strAr.Length != 0 && !strAr[0].ToString().StartsWith("*") && strAr.Length >= 3)
                    {
                        float nValue;
                        bool bcheck1 = float.TryParse(strAr[2].ToString(), out nValue);
                        if (bcheck1)
                        {
                            string strMechInfo = strAr[0].ToString();
                            switch (strMechInfo)
                            {
                                case "ROLLER_DIA":
                                    MechValues[0].fRollDiameter = nValue;
                                    MechValues[0].bUsed = true;
                                        nMaxBedsUsed++;
                                    break;
                                case "ROLLER_DIA1":
                                    MechValues[1].fRollDiameter = nValue;
                                    MechValues[1].bUsed = true;
                                     nMaxBedsUsed++;
                                    break;
                                case "RETARDER_TEETH":
                                    MechValues[0].fRetarderNoOfTeeth = nValue;
                                    MechValues[0].bUsed = true;
                                    break;
                                case "RETARDER_TEETH1":
                                    MechValues[1].fRetarderNoOfTeeth = nValue;
                                    MechValues[1].bUsed = true;
                                    break;
                                case "IDLE_ROLLER_INERTIA":
                                    break;
                                case "DRIVE_ROLLER_INERTIA":
                                    break;
                                case "IDLE_ROLLER_INERTIA1":
                                    break;
                                case "DRIVE_ROLLER_INERTIA1":
                                    break;
                            }
                        }
                    }
                }
                // The second bed's diameter picks the labels after reading. A value of -1 gives
                // Bed 1 and Bed 2; any other value, including one read from ROLLER_DIA1, gives
                // Rear and Front.
                if (MechValues[1].fRollDiameter == -1)
                {
                    MechValues[0].strBedName = "Bed 1";
                    MechValues[1].strBedName = "Bed 2";
                }
                else
                {
                    MechValues[0].strBedName = "Rear";
                    MechValues[1].strBedName = "Front";
                }
                fsFileReader.Close();
                return true;
            }
            catch (System.Exception exp)
            {
                objLogger.LogToFileNew("LoadMechanicalFile : Exception occured " + exp.Message);
                if (fsFileReader != null)
                {
                    fsFileReader.Close();
                    fsFileReader = null;
                }
                return false;
            }

        }

        /// <summary>
        /// Takes one comma-separated sample line holding nNoAnalLines analog readings followed by
        /// nNoDigLines digital readings, and scales the analog part into CalibrateList by position.
        /// The total field count is checked, but the digital fields are not read here.
        /// </summary>
        public bool UpdateAnalogDataDisplay(ref string strData,ref string strErrMsg,int nNoAnalLines,int nNoDigLines)
        {
            char[] splitter = {','};
            // Empty fields are dropped before counting, so 1.2,,3.4 counts as two fields.
            string[] strAr = strData.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
            if (strAr.Length != (nNoAnalLines+nNoDigLines))
            {
                int len = (nNoAnalLines+nNoDigLines);
                strErrMsg = "Unexpected Raw Data Length [Rcv : " + strAr.Length + " : Expected  " + len + " ] : " + strData;
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
            try
            {
                // Reading i goes to list position i, which follows the list's sort order. More
                // than 16 analog lines runs past the list and ends in the catch, which returns
                // false.
                for (int i = 0; i < nNoAnalLines; i++)
                {
                    sCalibration calibstruct = CalibrateList[i];
                    // Convert.ToSingle parses with the current culture. A non-numeric field
                    // throws, and the method returns false with the earlier positions already
                    // updated.
                    calibstruct.fVolts =  Convert.ToSingle(strAr[i]);
                    // Linear scaling through the zero point. With fVoltageAtZero 0.5, fHighVolts
                    // 4.5, fHighValue 1000 and a reading of 2.5 V, fResult = (2.0 × 1000) / 4.0 =
                    // 500. When the high volts equal the zero volts, the division is skipped and
                    // fResult keeps its previous value while fVolts still updates.
                    if (calibstruct.fHighVolts != calibstruct.fVoltageAtZero)
                    {
                        calibstruct.fResult = ((calibstruct.fVolts - calibstruct.fVoltageAtZero) * calibstruct.fHighValue) / (calibstruct.fHighVolts - calibstruct.fVoltageAtZero);
                    }
                    // The updated element is stored back at the same list position.
                    CalibrateList[i] = calibstruct;
                }
                return true;
            }
            catch (System.IO.IOException exp)
            {
                string strErr = "Error : "+exp.Message;
                return false;
            }
            catch (System.Exception exp)
            {
                string strErr = "Error : " + exp.Message;
                return false;
            }
        }

        /// <summary>
        /// Same analog handling as UpdateAnalogDataDisplay. After that, each field following the
        /// analog ones sets bCurrentCondition for DigitalList positions from 0 upward.
        /// </summary>
        public bool UpdateAnalogDigitalDataDisplay(ref string strData, ref string strErrMsg, int nNoAnalLines, int nNoDigLines)
        {
            char[] splitter = { ',' };
            string[] strAr = strData.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
            if (strAr.Length != (nNoAnalLines + nNoDigLines))
            {
                int len = (nNoAnalLines + nNoDigLines);
                strErrMsg = "Unexpected Raw Data Length [Rcv : " + strAr.Length + " : Expected  " + len + " ] : " + strData;
                objLogger.LogToFile(ref strErrMsg);
                return false;
            }
            try
            {
                for (int i = 0; i < nNoAnalLines; i++)
                {
                    sCalibration calibstruct = CalibrateList[i];
                    calibstruct.fVolts = Convert.ToSingle(strAr[i]);
                    if (calibstruct.fHighVolts != calibstruct.fVoltageAtZero)
                    {
                        calibstruct.fResult = ((calibstruct.fVolts - calibstruct.fVoltageAtZero) * calibstruct.fHighValue) / (calibstruct.fHighVolts - calibstruct.fVoltageAtZero);
                    }
                    CalibrateList[i] = calibstruct;
                }

                // j counts list positions from 0 while i walks the raw fields. With 8 analog and 3
                // digital lines, fields 8, 9 and 10 go to positions 0, 1 and 2. More than 48
                // digital lines runs past the list, and the catch returns false.
                int j = 0;
                for (int i = nNoAnalLines; i < (nNoAnalLines + nNoDigLines); i++)
                {
                    sDigitalChannels digitalData = DigitalList[j];
                    double dVal = Convert.ToDouble(strAr[i]);

                    // Any numeric text is accepted, so 0.7 counts as on just as 1 does.
                    if (dVal >= DIGITALLINE_LOGICALHIGHMIN)
                    {
                        digitalData.bCurrentCondition = true;
                    }
                    else
                    {
                        digitalData.bCurrentCondition = false;
                    }
                    DigitalList[j] = digitalData;
                    j++;

                }

                return true;
            }
                
            
            catch (System.IO.IOException exp)
            {
                string strErr = "Error : " + exp.Message;
                return false;
            }
            catch (System.Exception exp)
            {
                string strErr = "Error : " + exp.Message;
                return false;
            }
        }

        /// <summary>
        /// Sorts the class's own list and points the caller's reference at it, so the caller and
        /// this object share one list from then on. Values that the Update methods write, and any
        /// bModifiedFlag the caller sets through it, are what SaveCalibrationFile reads.
        /// </summary>
        public bool GetAnalogTableDisplay(ref System.Collections.Generic.List<sCalibration> Data)
        {
            // Clearing the caller's old list before the assignment also empties it wherever else
            // it is still referenced, unless it already is the class's own list.
            if (Data != CalibrateList)
                Data.Clear();
            // Sorting reorders positions, so a position a caller held from before this call may
            // refer to a different channel afterwards.
            CalibrateList.Sort();
            Data  = CalibrateList;
            return true;
        }
       
        /// <summary>
        /// Same sharing as GetAnalogTableDisplay, applied to the list that
        /// UpdateAnalogDigitalDataDisplay writes digital states into.
        /// </summary>
        public bool GetDigitalTableDisplay(ref System.Collections.Generic.List<sDigitalChannels> Data)
        {
            if (Data != DigitalList)
                Data.Clear();
            DigitalList.Sort();
            Data = DigitalList;
            return true;
        }
        
        /// <summary>
        /// Same sharing for the bed list. SaveMechFile reads positions 0 and 1 of this list, so the
        /// sort here decides which entry it treats as bed 1.
        /// </summary>
        public bool GetMechanicalTableDisplay(ref System.Collections.Generic.List<sMechData> Data)
        {
            if (Data != MechList)
                Data.Clear();
            MechList.Sort();
            Data = MechList;
            return true;
        }

        /// <summary>
        /// Same sharing for the miscellaneous list, whose first two positions SaveMiscFile reads.
        /// </summary>
        public bool GetMiscTableDisplay(ref System.Collections.Generic.List<sMiscellaneous> Data)
        {
            if (Data != MiscList)
                Data.Clear();
            MiscList.Sort();
            Data = MiscList;
            return true;
        }

        /// <summary>
        /// Rewrites the scale values of modified analog channels in one file. Each line is copied
        /// unchanged unless it names a channel whose list entry has bModifiedFlag set. Such a line
        /// is kept as a comment and followed by a rebuilt line. The interim file then replaces
        /// strFileName, which is uploaded if anything changed or if the set was loaded locally.
        /// </summary>
        public bool SaveCalibrationFile(string strFileName,ref string strErrMsg)
        {
            string strLine;
            StreamWriter fsWrite = null;
            StreamReader fsRead = null ;
            bool bUpdateRqd = false;
            try
            {
                // Tabs are not separators here, unlike in the loaders. A tab-separated line can
                // therefore count as fewer tokens and be copied unchanged.
                char[] splitter = { ' ', ',' }; 
                string[] strAr = new string[100];
                fsRead = new StreamReader(strFileName);
                fsWrite = new StreamWriter(FILE_INTERIM_SAVENAME);
                while ((strLine = fsRead.ReadLine()) != null)
                {
                    strAr = strLine.Split(splitter, StringSplitOptions.RemoveEmptyEntries);

                    // Lines with fewer than four tokens, including blank ones, are copied as they
                    // are. This check also guarantees that substr is not empty before its first
                    // character is read.
                    if (strAr.Length < 4)
                    {
                        fsWrite.WriteLine(strLine);
                        continue;
                    }
                    string substr = strAr[0].Trim();
                    if (substr[0] == '*')
                    {
                        fsWrite.WriteLine(strLine);
                        continue;
                    }
                    
                    string strChannelId = "";
                    // Three file keys are matched under a different list name: COMMAND_ECHO under
                    // COMMAND, COMMAND_OUT under SPEED, and COMMAND_OUT1 under SPEED1. Every other
                    // key is looked up as written.
                    switch (substr)
                    {
                        case "COMMAND_ECHO":
                            strChannelId = "COMMAND";
                            break;
                        case "COMMAND_OUT":
                            strChannelId = "SPEED";
                            break;
                        case "COMMAND_OUT1":
                            strChannelId = "SPEED1";
                            break;
                        default:
                            strChannelId = substr;
                            break;
                    }

                    int nIndex = -1;
                    // Searches all 16 list positions by name. CalibrateList must already have been
                    // filled by a successful load; otherwise indexing it throws and the save
                    // returns false.
                    for (int i = 0; i < MAX_NUMBER_OF_CHANNELS; i++)
                    {
                        if (CalibrateList[i].strChannelName == strChannelId)
                        {
                            nIndex = i;
                            break;
                        }
                    }
                    // Example: a modified line OIL_TEMP = 0.5, 4.5, 150 (degC) is written first as
                    // * followed by the old line. Then comes OIL_TEMP padded to 15 characters, the
                    // = token, each value padded to nine characters with ", " between them, and
                    // finally (degC). A modified line with only four tokens throws on strAr[4],
                    // and the save fails.
                    if ((nIndex != -1) && CalibrateList[nIndex].bModifiedFlag)
                    {
                        string strRemarks = "* " + strLine;
                        string strPut = "";
                        // Values come from float.ToString in the current culture with no fixed
                        // decimals, so the text written depends on the machine's number format.
                        strAr[2] = CalibrateList[nIndex].fVoltageAtZero.ToString().PadRight(9, ' ') + ", ";
                        strAr[3] = CalibrateList[nIndex].fHighVolts.ToString().PadRight(9, ' ') + ", ";
                        strAr[4] = CalibrateList[nIndex].fHighValue.ToString().PadRight(9, ' ');
                        strPut = strAr[0].PadRight(15, ' ') + strAr[1] + " " ;
                        strPut = strPut + strAr[2] + strAr[3] + strAr[4];

                        // Splitting on ( and rejoining from the second piece restores everything
                        // from the first ( onward, so a trailing note survives the rewrite.
                        char[] splitter1 = { '(' };
                        string[] strDiscard = new string[100];
                        strDiscard = strLine.Split(splitter1);
                        for (int j = 1; j < strDiscard.Length; j++)
                        {
                            strPut = strPut + "(" + strDiscard[j];
                        }

                        fsWrite.WriteLine(strRemarks);
                        fsWrite.WriteLine(strPut);
                        bUpdateRqd = true;
                        continue;
                    }
                    else
                    {
                        fsWrite.WriteLine(strLine);
                        continue;
                    }

                }
                // Both streams are closed before the copy, so all text is flushed and neither file
                // is still open when the interim file is copied over the target.
                fsWrite.Close();
                fsRead.Close();

                // The interim text overwrites the target in place. The interim file stays in the
                // transfer directory, and the next save overwrites it.
                DoFileOveride(FILE_INTERIM_SAVENAME,strFileName);

                // When the set was loaded locally, the file is uploaded even if no line changed.
                // When it came from the remote unit, only a change triggers the put.
                if (bUpdateRqd || (!RemoteFile))
                {
                    strErrMsg = "Commencing Update of File " + strFileName;
                    objLogger.LogToFile(ref strErrMsg);
                    bool status = RemotePutfile(strFileName,ref strErrMsg);
                    if (!status)
                    {
                        strErrMsg =  "File " + strFileName + " : Save Failure (" + strErrMsg + ")";
                        objLogger.LogToFile(ref strErrMsg);
                        return false;
                    }
                    else
                    {
                        strErrMsg = "File " + strFileName + " Updated Successfully";
                        objLogger.LogToFile(ref strErrMsg);
                    }
                }
                return true;
            }
            catch (System.Exception exp)
            {
                string strErr = " Error" + exp.Message;
                // Closes whichever streams were opened before the failure and returns false.
                if (fsWrite != null)
                {
                    fsWrite.Close();
                }
                if (fsRead != null)
                {
                    fsRead.Close();
                }
                return false;
            }

        
        }

        /// <summary>
        /// Copies the first file over the second, overwriting it, and returns false if the copy
        /// throws.
        /// </summary>
        private Boolean DoFileOveride(string strFileOrig, string strFileNameDest)
        {
            try
            {
                File.Copy(strFileOrig, strFileNameDest, true);
                return true;
            }
            catch (System.Exception exp)
            {
                string strErr = " Error" + exp.Message;
            }
            return (false);
       }

        /// <summary>
        /// Rewrites the roller diameter and retarder teeth lines for beds whose list entry is
        /// modified. Each value line is the key padded to 19, then " = ", then the value with one
        /// decimal in invariant culture padded to 9. Bed 1 values must be positive or the save is
        /// aborted; a non-positive bed 2 value is replaced by the bed 1 value.
        /// </summary>
        public bool SaveMechFile(string strFileName,ref string strErrMsg)
        {
            string strLine;
            StreamWriter fsWrite = null;
            StreamReader fsRead = null;
            bool bUpdateRqd = false;
            try
            {
                char[] splitter = { ' ', ',' ,};
                string[] strAr = new string[100];
                fsRead = new StreamReader(strFileName);
                fsWrite = new StreamWriter(FILE_INTERIM_SAVENAME);
                while ((strLine = fsRead.ReadLine()) != null)
                {
                    strAr = strLine.Split(splitter, StringSplitOptions.RemoveEmptyEntries);

                    // Lines with fewer than two tokens are copied unchanged, so a key standing
                    // alone on a line is never rewritten.
                    if (strAr.Length < 2)
                    {
                        fsWrite.WriteLine(strLine);
                        continue;
                    }
                    string substr = strAr[0].Trim();
                    if (substr[0] == '*')
                    {
                        fsWrite.WriteLine(strLine);
                        continue;
                    }

                    float fRollerDia = 0.0f;
                    float fNoOfTeeth = 0.0f;
                    string strFRollerDia = "";
                    string strFNoOfTeeth = "";
                    string strPut = "";
                    switch (substr)
                    {
                        case "ROLLER_DIA":
                            // Position 0 of the sorted list is treated as bed 1 and position 1 as
                            // bed 2. The unsuffixed keys read position 0.
                            if (MechList[0].bModifiedFlag)
                            {
                                fRollerDia = MechList[0].fRollDiameter;
                                if (fRollerDia <= 0)
                                {
                                    // This return happens before the copy step, so the target file
                                    // keeps its old contents. The interim file holds only the
                                    // lines written so far.
                                    strErrMsg = "Invalid Roller Diameter for Bed 1. Abort Saving " + strFileName;
                                    fsWrite.Close();
                                    fsRead.Close();
                                    return false;
                                }
                                // F1 formatting with the invariant culture gives one decimal
                                // place and no group separators, so 1234.56 is written as
                                // "1234.6".
                                strFRollerDia = String.Format(CultureInfo.InvariantCulture, "{0:F1}", fRollerDia);
                                strPut = strAr[0].PadRight(19, ' ') + " = " + strFRollerDia.PadRight(9, ' ');
                                bUpdateRqd = true;
                            }
                            break;
                        case "ROLLER_DIA1":
                            if (MechList[1].bModifiedFlag)
                            {
                                fRollerDia = MechList[1].fRollDiameter;
                                // For bed 2, a non-positive value does not abort the save; the
                                // line takes bed 1's diameter instead. With bed 2 at 0 and bed 1
                                // at 318.5, the line is written with 318.5.
                                if (fRollerDia <= 0)
                                {
                                    strFRollerDia = String.Format(CultureInfo.InvariantCulture, "{0:F1}", MechList[0].fRollDiameter);
                                }
                                else
                                {
                                    strFRollerDia = String.Format(CultureInfo.InvariantCulture, "{0:F1}", MechList[1].fRollDiameter);
                                }

                                strPut = strAr[0].PadRight(19, ' ') + " = " + strFRollerDia.PadRight(9, ' ');
                                bUpdateRqd = true;
                            }
                            break;
                        case "RETARDER_TEETH":
                            if (MechList[0].bModifiedFlag)
                            {
                                fNoOfTeeth = MechList[0].fRetarderNoOfTeeth;
                                if (fNoOfTeeth <= 0)
                                {
                                    strErrMsg = "Invalid Number of Teeth for Bed 1. Abort Saving " + strFileName;
                                    fsWrite.Close();
                                    fsRead.Close();
                                    return false;
                                }
                                strFNoOfTeeth = "";
                                strFNoOfTeeth = String.Format(CultureInfo.InvariantCulture, "{0:F1}", fNoOfTeeth);
                                strPut = strAr[0].PadRight(19, ' ') + " = " + strFNoOfTeeth.PadRight(9, ' ');
                                bUpdateRqd = true;
                            }
                            break;
                        case "RETARDER_TEETH1":
                            if (MechList[1].bModifiedFlag)
                            {
                                fNoOfTeeth = MechList[1].fRetarderNoOfTeeth;
                                // Same fallback for the teeth count: a non-positive bed 2 count
                                // writes bed 1's count, formatted with one decimal.
                                if (fNoOfTeeth <= 0)
                                {
                                    strFNoOfTeeth = String.Format(CultureInfo.InvariantCulture, "{0:F1}", MechList[0].fRetarderNoOfTeeth);
                                }
                                else
                                {
                                    strFNoOfTeeth = String.Format(CultureInfo.InvariantCulture, "{0:F1}", MechList[1].fRetarderNoOfTeeth);
                                }
                                strPut = strAr[0].PadRight(19, ' ') + " = " + strFNoOfTeeth.PadRight(9, ' ');
                                bUpdateRqd = true;
                            }
                            break;
                    }
                    // An empty strPut means the key was not one of the four handled here or its
                    // bed was not modified, so the line is copied unchanged.
                    if (strPut == "")
                    {
                        fsWrite.WriteLine(strLine);
                        continue;
                    }
                    // A rewritten line is preceded by the old one behind "* ", which every loader
                    // skips as a comment. Repeated saves therefore build up a commented history in
                    // the file.
                    string strRemarks = "* " + strLine;
                    char[] splitter1 = { '(' };
                    string[] strDiscard = new string[100];
                    strDiscard = strLine.Split(splitter1);
                    for (int j = 1; j < strDiscard.Length; j++)
                    {
                        strPut = strPut + "(" + strDiscard[j];
                    }
                    fsWrite.WriteLine(strRemarks);
                    fsWrite.WriteLine(strPut);
                }
                fsWrite.Close();
                fsRead.Close();

                DoFileOveride(FILE_INTERIM_SAVENAME, strFileName);
                if (bUpdateRqd || (!RemoteFile))
                {
                    strErrMsg = "Commencing Update of File " + strFileName;
                    objLogger.LogToFile(ref strErrMsg);
                    bool status = RemotePutfile(strFileName,ref strErrMsg);
                    if (!status)
                    {
                        strErrMsg = "File " + strFileName + " : Save Failure (" + strErrMsg + ")";
                        objLogger.LogToFile(ref strErrMsg);
                        return false;
                    }
                    else
                    {
                        strErrMsg = "File " + strFileName + " Updated Successfully";
                        objLogger.LogToFile(ref strErrMsg);
                    }
                }
                return true;
            }
            catch (System.Exception exp)
            {
                string strErr = " Error" + exp.Message;
                if (fsWrite != null)
                {
                    fsWrite.Close();
                }
                if (fsRead != null)
                {
                    fsRead.Close();
                }
                return false;
            }
        }
        /// <summary>
        /// Rewrites LOAD_GAIN from list position 0 and LOAD_GAIN1 from position 1 when those
        /// entries are modified. Which value sits at each position follows LoadMiscFile's fill
        /// order and the list sort, not the key. A non-positive gain aborts the save with the
        /// target untouched. WIN_SPLIT_LOAD and WIN_SPLIT_LOAD1 lines are copied unchanged.
        /// </summary>
        public bool SaveMiscFile(string strFileName,ref string strErrMsg)
        {
            string strLine;
            StreamWriter fsWrite = null;
            StreamReader fsRead = null;
            bool bUpdateRqd = false;
            try
            {
                char[] splitter = { ' ', ',' };
                string[] strAr = new string[100];
                fsRead = new StreamReader(strFileName);
                fsWrite = new StreamWriter(FILE_INTERIM_SAVENAME);
                while ((strLine = fsRead.ReadLine()) != null)
                {
                    strAr = strLine.Split(splitter, StringSplitOptions.RemoveEmptyEntries);

                    if (strAr.Length < 2)
                    {
                        fsWrite.WriteLine(strLine);
                        continue;
                    }
                    string substr = strAr[0].Trim();
                    if (substr[0] == '*')
                    {
                        fsWrite.WriteLine(strLine);
                        continue;
                    }

                    float fLoadGain = 0.0f;
                    string strFLoadGain = "";
                    string strPut = "";
                    switch (substr)
                    {
                        case "LOAD_GAIN":
                            if (MiscList[0].bModifiedFlag)
                            {
                                fLoadGain = MiscList[0].fValue;
                                if (fLoadGain <= 0)
                                {
                                    strErrMsg = "Invalid Load Gain Value. Abort Saving " + strFileName;
                                    fsWrite.Close();
                                    fsRead.Close();
                                    return false;
                                }
                                // String.Format with {0} writes the float in the current culture
                                // with no fixed number of decimals, unlike the one-decimal
                                // invariant format in SaveMechFile.
                                strFLoadGain = String.Format("{0}", fLoadGain);
                                strPut = strAr[0].PadRight(19, ' ') + " = " + strFLoadGain.PadRight(9, ' ');
                                bUpdateRqd = true;
                            }
                            break;
                        case "LOAD_GAIN1":
                            if (MiscList[1].bModifiedFlag)
                            {
                                fLoadGain = MiscList[1].fValue;
                                if (fLoadGain <= 0)
                                {
                                    strErrMsg = "Invalid Load Gain Value. Abort Saving " + strFileName;
                                    fsWrite.Close();
                                    fsRead.Close();
                                    return false;
                                }
                                else
                                {
                                    strFLoadGain = String.Format("{0}", MiscList[1].fValue);
                                }

                                strPut = strAr[0].PadRight(19, ' ') + " = " + strFLoadGain.PadRight(9, ' ');
                                bUpdateRqd = true;
                            }
                            break;
                    }
                    if (strPut == "")
                    {
                        fsWrite.WriteLine(strLine);
                        continue;
                    }
                    string strRemarks = "* " + strLine;
                    char[] splitter1 = { '(' };
                    string[] strDiscard = new string[100];
                    strDiscard = strLine.Split(splitter1);
                    for (int j = 1; j < strDiscard.Length; j++)
                    {
                        strPut = strPut + "(" + strDiscard[j];
                    }
                    fsWrite.WriteLine(strRemarks);
                    fsWrite.WriteLine(strPut);
                }
                fsWrite.Close();
                fsRead.Close();

                DoFileOveride(FILE_INTERIM_SAVENAME, strFileName);
                if (bUpdateRqd || (!RemoteFile))
                {
                    strErrMsg = "Commencing Update of File " + strFileName;
                    objLogger.LogToFile(ref strErrMsg);
                    Boolean bStatus = RemotePutfile(strFileName,ref strErrMsg);
                    if (!bStatus)
                    {
                        strErrMsg = "File " + strFileName + " : Save Failure (" + strErrMsg + ")";
                        objLogger.LogToFile(ref strErrMsg);
                        return false;
                    }
                    else
                    {
                        strErrMsg = "File " + strFileName + " Updated Successfully";
                        objLogger.LogToFile(ref strErrMsg);
                    }
                }
                return true;
            }
            catch (System.Exception exp)
            {
                string strErr = " Error" + exp.Message;
                if (fsWrite != null)
                {
                    fsWrite.Close();
                }
                if (fsRead != null)
                {
                    fsRead.Close();
                }
                return false;
            }
        }
        /// <summary>
        /// Replaces the PARASITIC_POLY value with strFront and the PARASITIC_POLY1 value with
        /// strRear, using the text exactly as given; neither string is parsed. The interim copy,
        /// the starred comment line and the upload step work as in the other save methods.
        /// </summary>
        public bool SaveMiscFile_Poly(string strFileName, ref string strErrMsg,string strFront,string strRear)
        {
            string strLine;
            StreamWriter fsWrite = null;
            StreamReader fsRead = null;
            bool bUpdateRqd = false;
            try
            {
                char[] splitter = { ' ', ',' };
                string[] strAr = new string[100];
                fsRead = new StreamReader(strFileName);
                fsWrite = new StreamWriter(FILE_INTERIM_SAVENAME);
                while ((strLine = fsRead.ReadLine()) != null)
                {
                    strAr = strLine.Split(splitter, StringSplitOptions.RemoveEmptyEntries);

                    if (strAr.Length < 2)
                    {
                        fsWrite.WriteLine(strLine);
                        continue;
                    }
                    string substr = strAr[0].Trim();
                    if (substr[0] == '*')
                    {
                        fsWrite.WriteLine(strLine);
                        continue;
                    }

                    string strPut = "";
                    string strTemp = "";
                    switch (substr)
                    {
                        case "PARASITIC_POLY":
                            // strFront is written whenever the key is present. A null strFront
                            // formats as an empty string, and bUpdateRqd is set even if the text
                            // matches the old value, so the file is always uploaded after this key
                            // is seen.
                            strTemp = String.Format("{0}",strFront);
                            strPut = strAr[0].PadRight(19, ' ') + " = " + strTemp.PadRight(9, ' ');
                            bUpdateRqd = true;
                            break;
                        case "PARASITIC_POLY1":
                            // A null or blank strRear leaves the PARASITIC_POLY1 line as it was.
                            if ((strRear!=null)&&(strRear.Trim() != ""))
                            {
                                strTemp = String.Format("{0}", strRear);
                                strPut = strAr[0].PadRight(19, ' ') + " = " + strTemp.PadRight(9, ' ');
                                bUpdateRqd = true;
                            }
                            break;
                    }
                    if (strPut == "")
                    {
                        fsWrite.WriteLine(strLine);
                        continue;
                    }
                    string strRemarks = "* " + strLine;
                    char[] splitter1 = { '(' };
                    string[] strDiscard = new string[100];
                    strDiscard = strLine.Split(splitter1);
                    for (int j = 1; j < strDiscard.Length; j++)
                    {
                        strPut = strPut + "(" + strDiscard[j];
                    }
                    fsWrite.WriteLine(strRemarks);
                    fsWrite.WriteLine(strPut);
                }
                fsWrite.Close();
                fsRead.Close();

                DoFileOveride(FILE_INTERIM_SAVENAME, strFileName);
                // As in the other save methods, a local load or any rewritten line triggers the
                // upload of the whole file.
                if (bUpdateRqd || (!RemoteFile))
                {
                    strErrMsg = "Commencing Update of File " + strFileName;
                    objLogger.LogToFile(ref strErrMsg);
                    bool status = RemotePutfile(strFileName, ref strErrMsg);
                    if (!status)
                    {
                        strErrMsg = "File " + strFileName + " : Save Failure (" + strErrMsg + ")";
                        objLogger.LogToFile(ref strErrMsg);
                        return false;
                    }
                    else
                    {
                        strErrMsg = "File " + strFileName + " Updated Successfully";
                        objLogger.LogToFile(ref strErrMsg);
                    }
                }
                return true;
            }
            catch (System.Exception exp)
            {
                string strErr = " Error" + exp.Message;
                if (fsWrite != null)
                {
                    fsWrite.Close();
                }
                if (fsRead != null)
                {
                    fsRead.Close();
                }
                return false;
            }
        }
     
        
   
    }
 }
