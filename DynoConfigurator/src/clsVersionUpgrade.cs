/*
 * Compares dotted three-part version strings and, when a version is below a required minimum,
 * takes the user through a firmware upgrade. Each instance holds a version string plus its parsed
 * major, minor and build numbers. The comparison operators reparse both operands before comparing
 * field by field. PerformVersionCheck uses >= against the minimum to decide whether an upgrade is
 * needed. It then runs the permission, file-browse, copy and download dialogs in turn and reports
 * the outcome through its ref flags.
 */
using System;

namespace DynoConfigurator
{
    class clsVersionUpgrade
    {
        /// <summary>
        /// Must be in the three-part form that GetVersionNumber accepts, so it parses to major 1,
        /// minor 13 and build 14.
        /// </summary>
        public static readonly string strFTMinVersion = "1.13.14";

        /// <summary>
        /// These parsed parts stay 0 until ConvertToVersionFormat or one of the comparison
        /// operators parses strVersionNo.
        /// </summary>
        private int nMinMajorVersionNo = 0;
        private int nMinMinorVersionNo = 0;
        private int nMinBuildVersionNo = 0;

        private string strVersionNo;

        private clsWinSerialManager objManager;
        private clsLogger objLogger;

        /// <summary>
        /// The serial manager and logger are only stored here; PerformVersionCheck later hands them
        /// to the download form.
        /// </summary>
        public clsVersionUpgrade(ref clsWinSerialManager pMan, ref clsLogger pLogger, string strVersion)
        {
            objManager = pMan;
            objLogger = pLogger;

            strVersionNo = strVersion;
        }

        public bool ConvertToVersionFormat()
        {
            // An empty string fails without parsing, and a null string would throw in Split.
            if (strVersionNo == "")
                return false;

            return GetVersionNumber(strVersionNo, ref nMinMajorVersionNo, ref nMinMinorVersionNo, ref nMinBuildVersionNo);
        }
        
        private bool IsUpgradeRequired(clsVersionUpgrade objMinVersion)
        {
            // An upgrade is needed only when this version is strictly lower, because >= returns
            // true when all three parts are equal.
            return !(this >= objMinVersion);
        }

        /// <summary>
        /// Returns false only when the user cancels the file selection or the manager is not in
        /// console mode. bFullSupport is only ever set to true here, so the caller must initialise
        /// it first.
        /// </summary>
        public bool PerformVersionCheck(clsVersionUpgrade objMinVersion,ref bool bFullSupport, ref bool bUpgradeRequired, ref bool bUpgradePerformed)
        {
            string strCmd;
            string strTransferFileName;
            string strBrowsedLocation;
            bool bRet;

            FrmFileBrowser objFileBrowser;
            FrmDownLoad frmDownLoad;
            FrmErrorMsg frmErrorMsg;
            FrmFirmwareUpgradePermission frmPermit;

            string strCurrentLocation;

            bUpgradePerformed = false;
            bUpgradeRequired = IsUpgradeRequired(objMinVersion);

            if (bUpgradeRequired)
            {
                frmPermit = new FrmFirmwareUpgradePermission();
                frmPermit.ShowDialog();

                // If the user declines, an error is shown and true is returned, with
                // bUpgradeRequired still true and bFullSupport left unchanged.
                if (frmPermit.bProceed)
                {
                    strTransferFileName = "firm$001.zip";

                    //form to browse the file
                    objFileBrowser = new FrmFileBrowser("FtHos*.zip", true);
                    objFileBrowser.ShowDialog();

                    if (!objFileBrowser.bProceed)
                    {
                        frmErrorMsg = new FrmErrorMsg();
                        frmErrorMsg.strErrorMsg = "The User Failed to Select an appropriate Ft Host Version. Exiting Program";
                        frmErrorMsg.ShowDialog();

                        return false;
                    }
                    else
                    {
                        /* Copying the Browsed File to Current Transfer FLoder as
                         * "firm$001.zip"
                        */
                        strBrowsedLocation = objFileBrowser.GetTransferDirectory();
                        strCurrentLocation = clsConfiguration.GetTransferDirectory();

                        // The chosen archive is copied under the fixed transfer name, overwriting
                        // any earlier copy. The command built next therefore names the fixed file,
                        // whatever the browsed file was called.
                        System.IO.File.Copy(strBrowsedLocation + "\\" + objFileBrowser.strFileName, strCurrentLocation + "\\" + strTransferFileName, true);
                        strCmd = "PerformFirmwareUpgrade " + strTransferFileName;
                        
                        // This check runs after the copy, so the copied file stays in the transfer
                        // directory even when false is returned.
                        if (!objManager.bConsoleMode)
                        {
                            frmErrorMsg=new FrmErrorMsg();
                            frmErrorMsg.strErrorMsg="Dyno Application Running. Please revert to Console Mode";
                            frmErrorMsg.ShowDialog();

                            return false;
                        }
                        else
                        {
                            frmDownLoad = new FrmDownLoad(true, true);

                            frmDownLoad.Init(ref objManager, ref objLogger, ref strCmd, true, false, objFileBrowser.strFileName, strBrowsedLocation);
                            frmDownLoad.ShowDialog();

                            // Once the download dialog closes, the global window state is set back
                            // to the main window.
                            clsGlobalDefinitions.eWinState = clsGlobalDefinitions.sWindowOpen.eMain;

                            // SUCCESS marks full support. INTERRUPTED clears bUpgradeRequired, so
                            // the caller treats the upgrade as not needed. Any other status leaves
                            // bUpgradeRequired true and bFullSupport as it was.
                            switch (frmDownLoad.eCompletionStatus)
                            {
                                case (DownLoadStatus.SUCCESS):
                                    bUpgradePerformed = true;
                                    bFullSupport = true;
                                    break;
                                case (DownLoadStatus.INTERRUPTED):
                                    bUpgradePerformed = false;
                                    bUpgradeRequired = false;
                                    break;
                                default:
                                    bUpgradePerformed = false;
                                    break;

                            }
                        }
                    }
                }
                else
                {
                    frmErrorMsg = new FrmErrorMsg();
                    frmErrorMsg.strErrorMsg = "Failure to upload new FtHost Version. Continuing with partially supported version anyway";
                    frmErrorMsg.ShowDialog();
                    return true;
                }


            }
            else
            {
                bFullSupport = true;

            }

            return true;
        }
        public static bool operator <= (clsVersionUpgrade objValue, clsVersionUpgrade objTmp)
        {
            // As a side effect, both operands' parsed fields are overwritten. The parse results
            // are ignored, so a string that fails to parse is compared using whatever the fields
            // already held, which starts at 0.
            GetVersionNumber(objValue.strVersionNo, ref objValue.nMinMajorVersionNo, ref objValue.nMinMinorVersionNo, ref objValue.nMinBuildVersionNo);
            GetVersionNumber(objTmp.strVersionNo, ref objTmp.nMinMajorVersionNo, ref objTmp.nMinMinorVersionNo, ref objTmp.nMinBuildVersionNo);

            // The parts are compared as numbers from major down to build. For example, "1.9.20" <=
            // "1.13.14" is true because the majors tie and 9 < 13, even though "9" sorts after
            // "13" as text.
            if (objValue.nMinMajorVersionNo < objTmp.nMinMajorVersionNo)
                return true;
            else if (objValue.nMinMajorVersionNo > objTmp.nMinMajorVersionNo)
                return false;
            else
            {
                if (objValue.nMinMinorVersionNo < objTmp.nMinMinorVersionNo)
                    return true;
                else if (objValue.nMinMinorVersionNo > objTmp.nMinMinorVersionNo)
                    return false;
                else
                {
                    // When all three parts are equal, the result is true, so <= also holds for
                    // identical versions.
                    if (objValue.nMinBuildVersionNo < objTmp.nMinBuildVersionNo)
                        return true;
                    else if (objValue.nMinBuildVersionNo > objTmp.nMinBuildVersionNo)
                        return false;
                    else
                        return true;
                }
            }
        }

        public static bool operator >= (clsVersionUpgrade objValue, clsVersionUpgrade objTmp)
        {
            GetVersionNumber(objValue.strVersionNo, ref objValue.nMinMajorVersionNo, ref objValue.nMinMinorVersionNo, ref objValue.nMinBuildVersionNo);
            GetVersionNumber(objTmp.strVersionNo, ref objTmp.nMinMajorVersionNo, ref objTmp.nMinMinorVersionNo, ref objTmp.nMinBuildVersionNo);

            // This mirrors <= with the tests reversed. For example, "1.13.14" >= "1.13.14" reaches
            // the build comparison, finds a tie and returns true.
            if (objValue.nMinMajorVersionNo > objTmp.nMinMajorVersionNo)
                return true;
            else if (objValue.nMinMajorVersionNo < objTmp.nMinMajorVersionNo)
                return false;
            else
            {
                if (objValue.nMinMinorVersionNo > objTmp.nMinMinorVersionNo)
                    return true;
                else if (objValue.nMinMinorVersionNo < objTmp.nMinMinorVersionNo)
                    return false;
                else
                {
                    if (objValue.nMinBuildVersionNo > objTmp.nMinBuildVersionNo)
                        return true;
                    else if (objValue.nMinBuildVersionNo < objTmp.nMinBuildVersionNo)
                        return false;
                    else
                        return true;

                }
            }
               
        }

        public static bool GetVersionNumber(string strVersion, ref int nMajorNo, ref int nMinorNo, ref int nBuildNo)
        {
            string[] strTokens;
            int nTmp;
            int i;

            strTokens = strVersion.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);

            if (strTokens.Length != 3)
                return false;

            try
            {
                for (i = 0; i < strTokens.Length; i++)
                {
                    // Convert.ToInt32 throws on non-numeric or out-of-range text, and the catch
                    // below turns that into false. Parts parsed before the failing token have
                    // already been written to the ref outputs.
                    nTmp = Convert.ToInt32(strTokens[i]);
                    switch (i)
                    {
                        case 0:
                            nMajorNo = nTmp;
                            break;
                        case 1:
                            nMinorNo = nTmp;
                            break;
                        case 2:
                            nBuildNo = nTmp;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                string strErrorMsg = ex.Message;
                return false;
            }

            return true;
        }
    }
}
