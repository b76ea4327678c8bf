namespace MiriTor.IO
{
	/// <summary>
	/// Classification of a I/O operation.
	/// </summary>
	public enum IOStatus : int
	{
		/// <summary>
		/// Operation is pending, or is not yet determined.
		/// </summary>
		None = 0,

		/// <summary>
		/// The operation succeeded.
		/// </summary>
		Succeeded= 1,

		/// <summary>
		/// The operation failed.
		/// </summary>
		Failed = 2,

		/// <summary>
		/// The I/O resource was closed (either local or remote).
		/// </summary>
		Closed = 3,

		/// <summary>
		/// Operation failed with an unspecified error.
		/// </summary>
		Error = 4,

		/// <summary>
		/// Operation was started.
		/// </summary>
		Started = 5,

		/// <summary>
		/// Resource is stopped
		/// </summary>
		Stopped = 6,

		/// <summary>
		/// Operation timed out.
		/// </summary>
		Timeout = 7,

		/// <summary>
		/// The I/O resource was busy (user retry should be ok).
		/// </summary>
		Busy
	}
}
