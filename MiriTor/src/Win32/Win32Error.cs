/*
 * Defines Win32 system error codes as ints, for comparison with the values from GetLastWin32Error
 * and GetLastOverlapError.
 */
namespace MiriTor.Win32
{
    public class Win32Error
    {
		public const int ERROR_FILE_NOT_FOUND = 2;
		public const int ERROR_PATH_NOT_FOUND = 3;
		public const int ERROR_INVALID_HANDLE = 6;
		public const int ERROR_INVALID_DRIVE = 15;
        public const int ERROR_GEN_FAILURE = 31;

        //	Winerror.h
        public const int ERROR_PIPE_BUSY = 231;
        public const int ERROR_PIPE_CONNECTED = 535;
        public const int ERROR_PIPE_LISTENING = 536;

        /// <summary>
        /// The overlapped reader and writer branch on these three: cancelled I/O, a result not yet
        /// ready, and I/O queued to complete later.
        /// </summary>
        public const int ERROR_OPERATION_ABORTED = 995;
		public const int ERROR_IO_INCOMPLETE = 996;
		public const int ERROR_IO_PENDING = 997;

	}
}
