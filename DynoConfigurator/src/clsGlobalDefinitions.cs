/*
 * Collects program-wide constants and mutable statics for the serial link to the dyno. These cover
 * timeout values, user-facing error texts, the command and reply tokens exchanged over the line,
 * fixed file names, and the table that maps each console function to a user mode. Every member is
 * static, so any field that is neither const nor readonly can be changed by any caller, and the
 * change is seen by all others. clsConfiguration builds the interim transfer path from
 * FILE_FILETRANSFER.
 */
using System;

namespace DynoConfigurator
{
    static class clsGlobalDefinitions
    {
        /// <summary>
        /// Each value is the named number of seconds times 1000; for example, HALF is 500,
        /// ONEQUARTER is 250 and MAX is 15000.
        /// </summary>
        public const int TIMEOUT_SECONDS_ONE = 1000;
        public const int TIMEOUT_SECONDS_TWO = 2000;
        public const int TIMEOUT_SECONDS_THREE = 3000;
        public const int TIMEOUT_SECONDS_TEN = 10000;
        public const int TIMEOUT_SECONDS_MAX = 15000;
        public const int TIMEOUT_SECONDS_HALF = 500;
        public const int TIMEOUT_SECONDS_ONETENTH = 100;
        public const int TIMEOUT_SECONDS_ONEQUARTER = 250;

        // Error Messages ...
        public const string ERR_NOT_IN_CONSOLEMODE = "Dyno Application Running. Please revert to Console Mode";
        /// <summary>
        /// Two of these texts, ERR_INVALID_SYNTAX and ERR_INVALID_ARGS_NO, begin with a space,
        /// which shows when they are joined to other text.
        /// </summary>
        public const string ERR_USER_INTERRUPT = "The Selection or Operation has been Interrupted by User.";
        public const string ERR_ALREADY_IN_CONSOLEMODE = "Application is already in Console Mode . Ignore Command";
        public const string ERR_INVALID_SYNTAX = " Arguments have unknown syntax or specification unknown";
        public const string ERR_DIR_INVALIDSYNTAX = "Invalid Directory Syntax";
        public const string ERR_COMMANDSYNTAX = "Invalid Command Line Syntax";
        public const string ERR_PATHINGSYNTAX = "Invalid Pathing Syntax";
        public const string ERR_INVALID_ARGS_NO = " Invalid No of Arguments";
        public const string ERR_FILEDOESNOTEXIST = "FileName does not exist";
        public const string ERR_NO_AIO_BOARDS_PRESENT = "No AIO Cards have not been found";
        public const string ERR_CONNECTION = "No Response has been received. Check Communication Line.";
        public const string ERR_UNEXPECTED_MESSAGERCV = "An unexpected Message has been received";
        public const string ERR_TIMEOUT_RCV = "Timeout has occured whilst Receiving Data. Check Communication Line.";
        public const string ERR_FILENAME_DOS8_3 = "Filename is not in the DOS Filename format (XXXXXXXX.YYY).";

        // Message Definitions ...

        public const string FILE_FILETRANSFER = "GETFILE.$FT";

        /// <summary>
        /// Unlike the tokens below, this one is a byte array of eight values that mixes hex bytes
        /// with character codes, so no char-to-byte conversion applies to it.
        /// </summary>
        public static readonly byte[] MESSAGE_TX_DYNO_APP_EXIT = { 0x37, 0x55, 0xa0, 0x3, (byte)'E', (byte)'N', (byte)'D', 0xf9 };

        /// <summary>
        /// Tokens are held as char arrays: going by their names, TX arrays are written out and RX
        /// arrays are matched against replies. Their lengths are fixed by the literals; HELLO? and
        /// HELLO! are both six chars and differ only in the last one.
        /// </summary>
        public static readonly char[] MESSAGE_TX_SYNCREMOTE = { 'H', 'E', 'L', 'L', 'O', '?' }; // Done 6 Bytes...
        public static readonly char[] MESSAGE_RX_SYNCREMOTE = { 'H', 'E', 'L', 'L', 'O', '!' }; // Done 6 Bytes...
        public static readonly char[] MESSAGE_TX_EXIT_CONSOLE = { 'E', 'X', 'I', 'T' }; // Done 4 Bytes...
        public static readonly char[] MESSAGE_TX_CD = { 'C', 'D' }; // 2 Bytes...
        public static readonly char[] MESSAGE_TX_GETPC104SERIALNO = { 'G', 'E', 'T', 'S', 'E', 'R','I','A','L','N','U','M','B','E','R' }; // 15 Bytes...
        public static readonly char[] MESSAGE_TX_GETCRCS = { 'G', 'E', 'T', 'F', 'I', 'L', 'E', 'C', 'R','C' }; // 10 Bytes...
        /// <summary>
        /// Ends in a space, unlike CD, so any text placed after DIR is already separated from it.
        /// </summary>
        public static readonly char[] MESSAGE_TX_GETDIR = { 'D', 'I', 'R',' ' }; // 4 Bytes...
        public static readonly char[] MESSAGE_TX_INPUTS = { 'I', 'N', 'P', 'U', 'T', 'S' }; // 6 Bytes...
        /// <summary>
        /// Several replies are the same two chars, Ok (for inputs, raw data, put and run), so a
        /// received Ok alone does not say which command it answers; the caller has to track what it
        /// last sent.
        /// </summary>
        public static readonly char[] MESSAGE_RX_INPUTS_ACK = { 'O', 'k' }; // 2 Bytes...

        public static readonly char[] MESSAGE_TX_RAWDATA = { 'R', 'A', 'W', 'D', 'A', 'T', 'A' };
        public static readonly char[] MESSAGE_RX_RAWDATA_ACK = { 'O', 'k' };

        /// <summary>
        /// Held as a string, while the other reply tokens are char arrays, so comparing a reply
        /// with it needs the reply as a string.
        /// </summary>
        public static readonly string MESSAGE_RX_DYNOEXITRCV = "BYE!"; // 4 Bytes...
        /// <summary>
        /// A single byte, 0x1b, which is the ASCII escape code.
        /// </summary>
        public static readonly byte[] MESSAGE_TX_ESCAPE = { 0x1b }; // Done 1 Byte...
        public static readonly char[] MESSAGE_TX_GETFILE = { 'G', 'E', 'T' }; // Done 3 Bytes...
        public static readonly char[] MESSAGE_TX_DELETE = { 'D', 'E', 'L' }; // Done 3 Bytes...
        public static readonly char[] MESSAGE_TX_RENAME = { 'R', 'E', 'N' }; // Done 3 Bytes..
        public static readonly char[] MESSAGE_TX_PUTFILE = { 'P', 'U', 'T' }; // Done 3 Bytes...
        public static readonly char[] MESSAGE_RX_PUT_ACK = { 'O', 'k' }; // Done 2 Bytes...
        public static readonly char[] MESSAGE_TX_RUN = { 'R', 'U', 'N' }; // Done 3 Bytes...
        public static readonly char[] MESSAGE_RX_RUN_ACK = { 'O', 'k' }; // Done 2 Bytes...
        /// <summary>
        /// Same text as TRANSFER_ERRORKEY, which holds it as a string.
        /// </summary>
        public static readonly char[] MESSAGE_RX_ERROR = { 'E', 'R', 'R', 'O', 'R', '!' }; // Done 6 Bytes...
		/// <summary>
		/// Mixed case, unlike most tokens here, so a case-sensitive match needs Receiving spelled
		/// exactly this way.
		/// </summary>
		public static readonly char[] MESSAGE_RX_RECV_FILE_ACK = {'R','e','c','e','i','v','i','n','g'};

        public static readonly char[] MESSAGE_TX_FILE_ACK = { 'O', 'k' };
        public static readonly char[] MESSAGE_TX_FILEVERSION = { 'F', 'T', 'V', 'E', 'R' };
        /// <summary>
        /// Ten chars ending in a space, longer than the five-char FTVER request.
        /// </summary>
        public static readonly char[] MESSAGE_RX_FILEVERSION = { 'F', 'T', 'V', 'E', 'R', 'S', 'I', 'O', 'N', ' ' };

        public static readonly char[] MESSAGE_TX_DYNOVERSION = { 'D', 'Y', 'N', 'O', 'V', 'E', 'R', };




        #region >> COMMAND AND FILE DEFINITIONS <<

        public const string TRANSFER_ERRORKEY = "ERROR!";
        public const string DIR_FILETRANSFER = ".";
        /// <summary>
        /// Begins with a backslash and has no drive letter, so Windows resolves it against the
        /// current drive.
        /// </summary>
        public const string FULLPATHFILEEXE_DYNOCLIENTSERIAL = "\\Users\\jdoe\\Documents\\Visual Studio 2005\\testProjects\\DynoClientSerial\\DynoClientSerial\\bin\\Debug";
        public const string FILENAME_DYNOCLIENTSERIAL = "DynoClientSerial";
        public const string FILEEXE_DYNOCLIENTSERIAL = "DynoClientSerial.exe";

        /// <summary>
        /// Mutable statics rather than constants: any code may set them, and the change is seen
        /// everywhere.
        /// </summary>
        public static DateTime dtCheckTime;

        public static bool bPutDynoInConsoleMode = false; // set to true to Make DynoClient in Console Mode
        public static int nInValidDataCount = 0;
        public static int nBufferExceeded = 0;

        public enum sWindowOpen { eMain, eNone, eDownLoad };


        /// <summary>
        /// Unlike the const timeouts above, these two are plain statics and can be changed at run
        /// time.
        /// </summary>
        public static int TIMEOUTDYNOCHECK = 90;
        public static int TIMEOUT_RAW_DATA_TIMEOUT = 20;

        /// <summary>
        /// Starts at MODE_CUSTOMER until some code assigns another mode.
        /// </summary>
        public static eMode eCurrentUserMode = eMode.MODE_CUSTOMER;

        public static int MESSAGE_HANDLER_ID = 1999;

        public static int nVerifyIterations = 20;
        public static int SAFETY_MARGIN = 3;

        public static sWindowOpen eWinState = sWindowOpen.eNone;

        public const string FILE_DYNO_ANALOG = "dyno.anl";
        public const string FILE_DYNO_CALIBRATION = "dyno.cal";
        public const string FILE_DYNO_MECHANICAL = "dyno.mec";
        public const string FILE_DYNO_DIGITAL = "dyno.dig";
        public const string FILE_DYNO_OPT = "dyno.opt";
        /// <summary>
        /// Fixed names of the five dyno config files. strCRCConfigFiles lists them in a different
        /// order, with calibration first, so code that walks that array meets them in that order.
        /// </summary>
        public const string FILE_TRANSFERFILENAME = "TempFile.$FT";

        /// <summary>
        /// The FILE_DYNO_* names, listed for CRC requests and config transfers.
        /// </summary>
        public static string [] strCRCConfigFiles = {
													    FILE_DYNO_CALIBRATION,
                                                        FILE_DYNO_ANALOG,
                                                        FILE_DYNO_DIGITAL,
                                                        FILE_DYNO_MECHANICAL,
                                                        FILE_DYNO_OPT
												    };

        public const string TEST_DUMMYSERIALNO = "DUMMY SERIAL NO.";


        /// <summary>
        /// Pairs each function with its eMinMode. MODE_SUPER covers rename, delete and run command.
        /// MODE_SERVICE covers get and put file, zip put, config-only get and put, calibration and
        /// log-only get. The rest are MODE_CUSTOMER. FUNCTION_DIR and FUNCTION_CD each appear
        /// twice, both times at MODE_CUSTOMER, so a lookup that finds either entry gets the same
        /// mode.
        /// </summary>
        public static sUserPermission [] UserPerm = 
        {
            new sUserPermission(WinConsoleFunctions.FUNCTION_CD, eMode.MODE_CUSTOMER),
            new sUserPermission(WinConsoleFunctions.FUNCTION_DIR, eMode.MODE_CUSTOMER),
            new sUserPermission(WinConsoleFunctions.FUNCTION_CONNECT, eMode.MODE_CUSTOMER), 
            new sUserPermission(WinConsoleFunctions.FUNCTION_FILE_RENAME, eMode.MODE_SUPER),
            new sUserPermission(WinConsoleFunctions.FUNCTION_FILE_DELETE, eMode.MODE_SUPER),
            new sUserPermission(WinConsoleFunctions.FUNCTION_FILE_VIEW, eMode.MODE_CUSTOMER),
            new sUserPermission(WinConsoleFunctions.FUNCTION_FILE_EDIT, eMode.MODE_CUSTOMER),
            new sUserPermission(WinConsoleFunctions.FUNCTION_RUN_COMMAND, eMode.MODE_SUPER),
            new sUserPermission(WinConsoleFunctions.FUNCTION_GETFILE, eMode.MODE_SERVICE),
            new sUserPermission(WinConsoleFunctions.FUNCTION_GET_CONFIGFILESONLY, eMode.MODE_SERVICE),
            new sUserPermission(WinConsoleFunctions.FUNCTION_PUTFILE, eMode.MODE_SERVICE),
            new sUserPermission(WinConsoleFunctions.FUNCTION_PUTZIPFILE, eMode.MODE_SERVICE),
            new sUserPermission(WinConsoleFunctions.FUNCTION_RAWINPUT, eMode.MODE_CUSTOMER),
            new sUserPermission(WinConsoleFunctions.FUNCTION_CALIBRATE_COMMAND, eMode.MODE_SERVICE),
            new sUserPermission(WinConsoleFunctions.FUNCTION_GET_FULLBACKUP, eMode.MODE_CUSTOMER),
            new sUserPermission(WinConsoleFunctions.FUNCTION_GET_LOGFILESONLY, eMode.MODE_SERVICE),
            new sUserPermission(WinConsoleFunctions.FUNCTION_DIR, eMode.MODE_CUSTOMER),
            new sUserPermission(WinConsoleFunctions.FUNCTION_CD, eMode.MODE_CUSTOMER),            
            new sUserPermission(WinConsoleFunctions.FUNCTION_PUT_CONFIGFILESONLY, eMode.MODE_SERVICE),
            new sUserPermission(WinConsoleFunctions.FUNCTION_VERIFY, eMode.MODE_CUSTOMER),
            new sUserPermission(WinConsoleFunctions.FUNCTION_VERIFY_ACCESS, eMode.MODE_CUSTOMER),
            new sUserPermission(WinConsoleFunctions.FUNCTION_ALLVERSIONNO, eMode.MODE_CUSTOMER),
            new sUserPermission(WinConsoleFunctions.FUNCTION_START, eMode.MODE_CUSTOMER),
            new sUserPermission(WinConsoleFunctions.FUNCTION_STOP, eMode.MODE_CUSTOMER),
            new sUserPermission(WinConsoleFunctions.FUNCTION_SYNC_REMOTE, eMode.MODE_CUSTOMER),
            new sUserPermission(WinConsoleFunctions.FUNCTION_EXIT_CONSOLE, eMode.MODE_CUSTOMER),
            new sUserPermission(WinConsoleFunctions.FUNCTION_DYNOVERSIONNO, eMode.MODE_CUSTOMER),
            new sUserPermission(WinConsoleFunctions.FUNCTION_VERSIONNO, eMode.MODE_CUSTOMER),
            new sUserPermission(WinConsoleFunctions.FUNCTION_CUSTOMERDATAVIEW, eMode.MODE_CUSTOMER),
            new sUserPermission(WinConsoleFunctions.FUNCTION_PERFORMFIRMWAREUPGRADE, eMode.MODE_CUSTOMER),
            new sUserPermission(WinConsoleFunctions.FUNCTION_PC104_SERIALNO, eMode.MODE_CUSTOMER),
            new sUserPermission(WinConsoleFunctions.FUNCTION_GETCRCS, eMode.MODE_CUSTOMER),
			new sUserPermission(WinConsoleFunctions.FUNCTION_RESTART,eMode.MODE_CUSTOMER)
        };

        #endregion
    }
}
