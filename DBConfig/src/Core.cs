/*
 * Gives one shared place for the program's registry settings, its database and its log:
 * OpenDatabase and OpenLog take their paths and file names from the Reg instance that ReadRegistry
 * reads into.
 */
using SqlLiteWrapper;

namespace DBConfig
{
    /// <summary>
    /// This class holds the core/main code. 
    /// </summary>
    public class Core
    {
        #region public const
        public const int MAX_BEDS = 2;
        #endregion

        #region public
        public bool ReadRegistry()
        {
            return Reg.Read();
        }
        
        public void OpenDatabase()
        {
            // Builds the file path as folder, backslash, name and ".db", so DbPath C:\data with
            // DbName cfg opens C:\data\cfg.db.
            Database.OpenDatabase(string.Format(@"{0}\{1}.db", Reg.DbPath, Reg.DbName));
        }

        public void OpenLog()
        {
            Log.Open(Reg.LogFileName, false);
            // Logging is switched on only after the log file has been opened.
            Log.Enabled = true;
        }

        public void CloseLog()
        {
            Log.Close();
        }

        public void LogInfo(string message)
        {
            // Each message gets the application's product name and " : " in front of it.
            Log.LogInfo(string.Format("{0} : {1}", System.Windows.Forms.Application.ProductName, message));
        }

        public void LogStatus(string message)
        {
            Log.LogStatus(string.Format("{0} : {1}", System.Windows.Forms.Application.ProductName, message));
        }

        public void LogError(string message)
        {
            Log.LogError(string.Format("{0} : {1}", System.Windows.Forms.Application.ProductName, message));
        }
        #endregion

        #region public readonly
        public readonly DynoDb Database = new DynoDb();
        public readonly DynoRegistry Reg = new DynoRegistry();
        #endregion

        #region Private data
        /// <summary>
        /// Kept private, so callers can only log through the methods above.
        /// </summary>
        readonly MiriTor.Utilities.DDLogger Log = new MiriTor.Utilities.DDLogger(false);
        #endregion
    }
}
