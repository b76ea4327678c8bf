/*
 * Defines the shared vocabulary of the configurator: callback delegates, status and error enums,
 * process exit codes, and structs for serial settings, a user request and a processing result.
 * sUserInput pairs a WinConsoleFunctions value and its text with a DelegateMethod handler, whose
 * parameter type is sUserProcessInfo. Program casts eExitCodes values to int as the batch-mode
 * exit code. EventCallback lives in a separate SerialHandler namespace.
 */
using System;
using System.Collections;
using System.IO.Ports;

namespace DynoConfigurator
{
    /// <summary>
    /// The handler receives the result record by value: because sUserProcessInfo is a struct, a
    /// handler's changes to its fields do not reach the caller's copy, though objArrayData still
    /// refers to the same list.
    /// </summary>
    public delegate void DelegateMethod(sUserProcessInfo data);

    /// <summary>
    /// Same shape as the standard EventHandler but a distinct delegate type, so the two cannot be
    /// assigned to each other without wrapping.
    /// </summary>
    public delegate void EventMethod(object sender, EventArgs e);

    internal delegate void SetTextCallback(string text);

    /// <summary>
    /// Values are implicit and sequential from 0, so NOTHING is also the value of an unassigned
    /// field.
    /// </summary>
    public enum DownLoadStatus
    {
        NOTHING = 0,
        SUCCESS,
        INTERRUPTED,
        FAILURE
    }

    /// <summary>
    /// ERR_NONE is 0 and the rest count up by one in declaration order, so inserting a member
    /// shifts the numeric value of every later one wherever these values are cast to int or stored.
    /// </summary>
    public enum FtErrReponses
    {
        ERR_NONE = 0,
        ERR_GENERAL,
        ERR_INVALIDFILESIZE,
        ERR_FILEDOESNOTEXIST,
        ERR_INVALIDCHECKSUM,
        ERR_NOTINCONSOLEMODE,
        ERR_INVALIDSYNTAX,
        ERR_COMMUNICATIONS,
        ERR_FAILURECONNECTION,
        ERR_FTVERSIONUNKNOWN,
        ERR_DYNOVERSIONUNKNOWN,
        ERR_ALLVERSIONSUNKNOWN,
        ERR_SERIALUNKNOWN,
        ERR_USERINTERRUPTED,
        ERR_CONNECT,
        ERR_RUNCOMMAND,
        ERR_EDITFILE,
        ERR_VIEWFILE,
        ERR_RCVTIMEOUT,
        ERR_SENDTIMEOUT
    }

    public enum ServiceTestStatus
    {
        eNone = 0,
        eNotInstalled,
        eSuccess,
        eServiceException
    }

    /// <summary>
    /// Starts at 1, so default(UserResponses), which is 0, matches no named member.
    /// </summary>
    public enum UserResponses
    {
        RESP_NONE = 1,
        RESP_TEST,
        RESP_STATUSUPDATE,
        RESP_START,
        RESP_SYNC_REMOTE,
        RESP_CONNECT,
        RESP_EXIT_CONSOLE,
        RESP_CD,
        RESP_DIR,
        RESP_ALLVERSIONNO,
        RESP_VERSION,
        RESP_SERIALNO,
        RESP_GETCRCS,
        RESP_DYNOVERSION,
        RESP_MAKE_DIR,
        RESP_REMOVE_DIR,
        RESP_PUTFILE,
        RESP_GETFILE,
        RESP_PUTZIPFILE,
        RESP_PERFORMFIRMWAREUPGRADE,
        RESP_PUT_CONFIGFILESONLY,
        RESP_GET_CONFIGFILESONLY,
        RESP_GET_LOGFILESONLY,
        RESP_GET_FULLBACKUP,
        RESP_RAWINPUTSTART,
        RESP_RAWINPUTCONTROL,
        RESP_RAWINPUTDATA,
        RESP_RAWINPUTCOMPLETE,
        RESP_CALIBRATEINPUTSTART,
        RESP_CALIBRATEINPUTCONTROL,
        RESP_CALIBRATEINPUTDATA,
        RESP_CALIBRATEINPUTCOMPLETE,
        RESP_RUN_COMMAND,
        RESP_FILE_DELETE,
        RESP_FILE_RENAME,
        RESP_FILE_EDIT,
        RESP_FILE_VIEW,
        RESP_USER_GO,
        RESP_UNKNOWN,
        RESP_STOP,
        RESP_INTERRUPT,
        RESP_BATCHTEST,
        RESP_STARTCOMMS,
        RESP_STOPCOMMS,
        RESP_FILEDOWNLOADCOMPLETE,
        RESP_PARTIALCOMMAND
    }

    /// <summary>
    /// Also starts at 1, so an unassigned field of this type holds 0, which is not a named
    /// function.
    /// </summary>
    public enum WinConsoleFunctions
    {
        FUNCTION_SYNC_REMOTE = 1,
        FUNCTION_CONNECT,
        FUNCTION_BATCHCONNECT,
        FUNCTION_EXIT_CONSOLE,
        FUNCTION_CD,
        FUNCTION_DIR,
        FUNCTION_ALLVERSIONNO,
        FUNCTION_VERSIONNO,
        FUNCTION_DYNOVERSIONNO,
        FUNCTION_PC104_SERIALNO,
        FUNCTION_MAKE_DIR,
        FUNCTION_REMOVE_DIR,
        FUNCTION_PUTFILE,
        FUNCTION_GETFILE,
        FUNCTION_PUTZIPFILE,
        FUNCTION_PUT_CONFIGFILESONLY,
        FUNCTION_GET_LOGFILESONLY,
        FUNCTION_GET_FULLBACKUP,
        FUNCTION_GET_CONFIGFILESONLY,
        FUNCTION_CALIBRATE_COMMAND,
        FUNCTION_RAWINPUT,
        FUNCTION_RUN_COMMAND,
        FUNCTION_FILE_DELETE,
        FUNCTION_FILE_RENAME,
        FUNCTION_FILE_EDIT,
        FUNCTION_FILE_VIEW,
        FUNCTION_USER_GO,
        FUNCTION_UNKNOWN,
        FUNCTION_START,
        FUNCTION_STOP,
        FUNCTION_INTERRUPT,
        FUNCTION_BATCHTEST,
        FUNCTION_STARTCOMMS,
        FUNCTION_STOPCOMMS,
        FUNCTION_VERIFY,
        FUNCTION_VERIFY_ACCESS,
        FUNCTION_CUSTOMERDATAVIEW,
        FUNCTION_PERFORMFIRMWAREUPGRADE,
        FUNCTION_GETCRCS,
        FUNCTION_RESTART
    }

    public enum eCommErrorDiag
    {
        PROGRAM_NONE = 0,
        PROGRAM_ABORT,
        PROGRAM_RETRY
    }

    /// <summary>
    /// Values are explicit and grouped in bands: 0 to 7 for general outcomes, the 100s for dyno
    /// version checks, the 200s for FT version checks and the 300s for missing files. Changing a
    /// number changes what calling scripts see.
    /// </summary>
    public enum eExitCodes
    {
        EXIT_SUCCESS = 0,
        EXIT_COMMAND_SYNTAX = 1,
        EXIT_UNKNOWNBATCHCOMMAND = 2,
        EXIT_TOO_MANY_ARGS = 3,
        EXIT_CONNECTIONFAILURE = 4,
        EXIT_COM_PORT_UNAVAILABLE = 5,
        EXIT_PROGRAM_START_FAILURE = 6,
        EXIT_GENERAL_FAILURE = 7,
        EXIT_DYNO_VERSION_LATER = 100,
        EXIT_DYNO_VERSION_EQUAL = 101,
        EXIT_DYNO_VERSION_EARLIER = 102,
        EXIT_DYNO_VERSION_DEVICE_INVALIDVERSIONNO = 103,
        EXIT_DYNO_VERSION_INPUTSYNTAX = 104,
        EXIT_FT_VERSION_LATER = 200,
        EXIT_FT_VERSION_EQUAL = 201,
        EXIT_FT_VERSION_EARLIER = 202,
        EXIT_FT_VERSION_DEVICE_INVALIDVERSIONNO = 203,
        EXIT_FT_VERSION_INPUTSYNTAX = 204,
        EXIT_PUTZIP_FILEDOESNOTEXIST = 300,
        EXIT_FIRMFILE_DOESNOT_EXIST = 301
    }

    /// <summary>
    /// Declared in ascending numeric order, from INFO at 0 to FATAL at 3.
    /// </summary>
    public enum eLogType
    {
        INFO = 0,
        WARNING,
        CRITICAL,
        FATAL
    }

    public enum eLogUserCriteria
    {
        LOG_ALL = 0,
        LOG_ONLY_INFO,
        LOG_ONLY_WARNING,
        LOG_ONLY_CRITICAL,
        LOG_ONLY_FATAL,
        LOG_ONLY_WARNING_AND_ABOVE,
        LOG_ONLY_CRITICAL_AND_ABOVE
    }

    public enum eMode
    {
        MODE_NONE_SELECTED = 0,
        MODE_CUSTOMER,
        MODE_SERVICE,
        MODE_SUPER
    }

    public enum eSyncCheckBox
    {
        NONE = 0,
        CHK_INTERFACEBOX,
        CHK_LAPTOLAP,
        CHK_IGNORE_AND_CHANGEMODE
    }

    public enum eTestPortStatus
    {
        ePortOpenOk = 0,
        ePortUnableToOpen,
        eOtherError
    }

    /// <summary>
    /// Mixes System.IO.Ports enum types with plain ints; being a struct, it is copied on
    /// assignment, so editing a copy leaves the original settings unchanged.
    /// </summary>
    public struct sSerialConfig
    {
        public string strPortName;
        public StopBits eStopBits;
        public int nSerialBaudRate;
        public Parity eParity;
        public int nDataBits;
        public Handshake eHandshake;
    }

    /// <summary>
    /// In a default instance strData, strParts and ClassFunctionHandler are null and eFunctNo is 0,
    /// which is not a named WinConsoleFunctions value; nothing here keeps strData and strParts in
    /// step.
    /// </summary>
    public struct sUserInput
    {
        public WinConsoleFunctions eFunctNo;
        public string strData;
        public string[] strParts;
        public bool bInterruptable;
        public DelegateMethod ClassFunctionHandler;
    }

    /// <summary>
    /// objArrayData is an untyped ArrayList, so readers must cast each element. By default
    /// eResponseCode is ERR_NONE and eUserUpdateType is 0, which lies outside the named
    /// UserResponses values.
    /// </summary>
    public struct sUserProcessInfo
    {
        public FtErrReponses eResponseCode;
        public WinConsoleFunctions eFunctNo;
        public UserResponses eUserUpdateType;
        public string strStatusMsg;
        public ArrayList objArrayData;
    }
}

namespace SerialHandler
{
    /// <summary>
    /// Declared in its own SerialHandler namespace, so code in DynoConfigurator needs a using
    /// directive or a qualified name to refer to it; it takes no arguments and returns nothing.
    /// </summary>
    public delegate void EventCallback();
}
