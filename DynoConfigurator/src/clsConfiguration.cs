/*
 * Holds shared download-progress state, the function-to-mode permission pair, and the on-disk
 * folder layout of the configurator. Every path is built from the data path that DynoRegistry
 * returns. CreateDirectories checks that this base exists and then makes the transfer, firmware,
 * log and common folders. CreateConfig needs the common folder to exist before it writes the
 * default serial config file, so CreateDirectories has to run first. A clsConfiguration instance
 * only wraps a DynoRegistry and an optional logger.
 */
using System.Xml.Serialization;
using System.IO;

namespace DynoConfigurator
{
	/// <summary>
	/// Static fields shared across the process for a file download: a callback delegate, a packet
	/// counter, progress and error text, and the file size.
	/// </summary>
	internal static class ClsDownLoadHolder
	{
        static public DelegateMethod pFrm = null;

        static string strProgressMsg = "";
        /// <summary>
        /// Reads and writes nDownLoadCounter, which is declared at the bottom of the class.
        /// </summary>
        public static int PacketCounter { get { return nDownLoadCounter; } set { nDownLoadCounter = value; } }
        public static string GlobalProgressMsg { get { return strProgressMsg; } set { strProgressMsg = value; } }

        static string strErrMsg = "";
        public static string GlobalErrMsg { get { return strErrMsg; } set { strErrMsg = value; } }

        static long nFileSize = 0;
        public static long FileSize { get { return nFileSize; } set { nFileSize = value; } }

        static int nDownLoadCounter = 0;
	}


    /// <summary>
    /// Pairs a console function with the mode stored as its eMinMode; clsGlobalDefinitions.UserPerm
    /// is built from these pairs.
    /// </summary>
    public struct sUserPermission
    {
        public WinConsoleFunctions eFunctType;
        public eMode eMinMode;

        public sUserPermission(WinConsoleFunctions usr, eMode per)
        {
            eFunctType = usr;
            eMinMode = per;
        }

    };

    public class clsConfiguration
    {
        public const string DIR_THIS = "SerialDynoConfigurator";
        public const string DIR_TRANSFER = DIR_THIS + "\\DataTransfer";
        public const string DIR_LOGS = DIR_THIS + "\\Logs";
        public const string DIR_COMMON = "\\Common";
        public static readonly string SERIAL_CONFIG_FILENAME = "DynoClientSerial.cfg";
        private static string FILENAME_TEMP_CONFIG = "FileConfig.$FT";

        private clsLogger pLogger;
		private DynoRegistry reg=new DynoRegistry();

        public clsConfiguration() { }
        public clsConfiguration(clsLogger pLog) { SetLoggerObject(pLog); }
        public void SetLoggerObject(clsLogger pLog) { pLogger = pLog; }

        /// <summary>
        /// Drops the message silently when no logger was given through the constructor or
        /// SetLoggerObject.
        /// </summary>
        private void LogMessage(string strMsg)
        {
            if (pLogger != null) pLogger.LogToFile(ref strMsg);
        }

        public bool CheckDependencies(ref string strMsg)
        {
            strMsg = "";
            return true;
        }

        #region >> PROPERTIES <<

        public DynoRegistry DynoReg { get { return reg; } }

        #endregion

        #region >> CONFIGURATION METHODS <<

        /// <summary>
        /// Passes C:\DynoData to DynoRegistry.GetDataPath, and every path below builds on the
        /// result. With that base, the transfer folder is
        /// C:\DynoData\SerialDynoConfigurator\DataTransfer, and the firmware folder adds \Firmware.
        /// The config file is C:\DynoData\Common\DynoClientSerial.cfg, because DIR_COMMON already
        /// begins with a backslash.
        /// </summary>
        public static string GetDataPath() { return DynoRegistry.GetDataPath("C:\\DynoData"); }
        public static string GetDynoSerialConfigPath() { return GetDataPath() + DIR_COMMON; }
        public static string GetDynoSerialConfigName() { return SERIAL_CONFIG_FILENAME; }
        public static string GetDynoSerialConfigPathName() { return GetDynoSerialConfigPath() + "\\" + SERIAL_CONFIG_FILENAME; }
        public static string GetTransferDirectory() { return GetDataPath() + "\\" + DIR_TRANSFER; }
        public static string GetFirmwareTransferDirectory() { return GetTransferDirectory() + "\\Firmware"; }
        public static string GetLogDirectory() { return GetDataPath() + "\\" + DIR_LOGS; }

        public static string GetInterimTransferFile()
        {
            return GetTransferDirectory() + "\\" + clsGlobalDefinitions.FILE_FILETRANSFER;
        }

        public bool LoadRegistry()
        {
            return reg.Read();
        }

        /// <summary>
        /// Fails with a message, and creates nothing, when the base data path is empty or missing;
        /// the base folder itself is never created here.
        /// </summary>
        public static bool CreateDirectories(ref string errMsg)
        {
            string strBasePath = GetDataPath();

            if (string.IsNullOrEmpty(strBasePath) || !Directory.Exists(strBasePath))
            {
                errMsg = "no data directory found";
                return false;
            }

            DoCreateDirectories();
            return true;
        }

        /// <summary>
        /// Needs the common folder, so CreateDirectories must have run first; an existing config
        /// file is left untouched, and only a missing one is written.
        /// </summary>
        public static bool CreateConfig(bool overWrite, ref string errMsg)
		{
            string strBasePath = GetDynoSerialConfigPath();

            if (strBasePath == null || !Directory.Exists(strBasePath))
            {
                errMsg = "no config directory found";
                return false;
            }

            // Create a single file to be used later on.
			// The Settings are not important. Just the default file is being created.
            // These Settings will BE passed over. GetCommandLine or some other means is used to
            // Overwrite these Settings so that the data can pass over the serial link.
            CreateDefaultConfigFile(false);
			return true;
		}

        #endregion

        #region >> CONFIGURATION HELPER METHODS <<

        /// <summary>
        /// Creates each folder only when it is absent; Directory.CreateDirectory also makes missing
        /// parents, so SerialDynoConfigurator appears along with its first child.
        /// </summary>
        private static void DoCreateDirectories()
        {
            string strTransferDir = GetTransferDirectory();

            if (!Directory.Exists(strTransferDir))
            {
                Directory.CreateDirectory(strTransferDir);
            }

            strTransferDir = GetFirmwareTransferDirectory();
            if (!Directory.Exists(strTransferDir))
            {
                Directory.CreateDirectory(strTransferDir);
            }

            strTransferDir = GetLogDirectory();
            if (!Directory.Exists(strTransferDir))
            {
                Directory.CreateDirectory(strTransferDir);
            }

            strTransferDir = GetDynoSerialConfigPath();
            if (!Directory.Exists(strTransferDir))
            {
                Directory.CreateDirectory(strTransferDir);
            }
        }

        public static bool DoesConfigurationFileExist()
        {
            return File.Exists(GetDynoSerialConfigPathName());
        }

        private static void CreateDefaultConfigFile(bool overwrite)
        {
            string fileName = GetDynoSerialConfigPathName();

            if (overwrite || !File.Exists(fileName))
            {
                // Opens the file in append mode; the using block disposes the writer even if a
                // write throws.
                StreamWriter sw = new StreamWriter(fileName, true);

                using (sw)
                {
                    sw.WriteLine("*** Default serial config ***");
                    sw.WriteLine("SERIAL_PORT=COM2");
                    sw.WriteLine("SERIAL_BAUD_RATE=57600");
                    sw.Close();
                }
            }
        }

        #endregion
    }
}
