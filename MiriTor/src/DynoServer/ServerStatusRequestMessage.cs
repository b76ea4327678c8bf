namespace MiriTor.DynoServer
{
	/// <summary>
	/// Status Request Message for UDP server.
	/// </summary>
	public class ServerStatusRequestMessage : ServerMessage
	{
		#region Constants
			/// <summary>
			/// The status request is header-only; the reply uses command 14.
			/// </summary>
			private const uint COMMAND = 13;
			private const ushort VERSION = 0;
			private const ushort PAYLOAD_SIZE = 0;
		#endregion
		#region Constructors
			// Construct a message from a packet
			public ServerStatusRequestMessage(byte[] buffer, int offset, int length)
			: base(buffer, offset, length)
			{
			}

			// Construct a "blank" message that will be filled later
			public ServerStatusRequestMessage() : base(COMMAND, VERSION, PAYLOAD_SIZE)
			{
			}
		#endregion
		#region Static Methods
			// Test to see if byte array is a valid status request message
			public static bool IsValid(byte[] buffer, int offset, int length)
			{
				// The exact length is required, so padded requests are rejected.
				return (length == HEADER_SIZE)
					&& (GetCommand(buffer, offset, length) == COMMAND)
					&& (GetVersion(buffer, offset, length) == VERSION);
			}
		#endregion
	}
}
