using System;
using System.Linq;

using MiriTor.DynoServer;
using MiriTor.Utilities;

namespace MiriTor.DynoServer
{
	// PRODUCER_LIST_REQUEST message
	public class ProducerListRequestMessage : ServerMessage
	{
		#region Constants
			public const UInt32 COMMAND = 4;
			public const UInt16 VERSION = 0;
			/// <summary>
			/// This request carries no payload; the header alone identifies it.
			/// </summary>
			public const UInt16 PAYLOAD_SIZE = 0;
		#endregion

		#region Constructors
			// Construct a message from a packet
			public ProducerListRequestMessage(byte[] buffer, int offset, int length)
			: base(buffer, offset, length)
			{
			}

			// Construct a "blank" message that will be filled later
			public ProducerListRequestMessage() : base(COMMAND, VERSION, PAYLOAD_SIZE)
			{
			}
		#endregion

		#region Static Methods
			// Test to see if byte array is a valid producer list request message
			public static bool IsValid(byte[] buffer, int offset, int length)
			{
				// Any trailing bytes make the request invalid.
				return (length == HEADER_SIZE )
					&& (GetCommand(buffer, offset, length) == COMMAND)
					&& (GetVersion(buffer, offset, length) == VERSION);
			}
		#endregion
	}
}
