/*
 * Header-only status request: command 0x0A, version 0, no payload, so a valid message is exactly 6
 * bytes long.
 */
using MiriTor.Connection;
using MiriTor.Utilities;

namespace MiriTor.DynoServer
{
	/*
	 * The StatusRequest is a command to fill a MessagePotPourri packet
	 * with diagnostic data. 
	 * 
	| CMD          | 
	| UINT32   | 
	
	 */
	public class StatusRequestMessage : ServerMessage{
		private const uint COMMAND = 0x0000000A;
		private const ushort VERSION = 0x0000;
		private const ushort PAYLOAD_SIZE = 0;
		
		public StatusRequestMessage(byte[] buffer, int offset, int length):base(buffer, offset, length)
		{
		}
		
		public StatusRequestMessage():base(COMMAND, VERSION, 0)
		{
		}
				
		/// <summary>
		/// Any extra trailing byte makes this fail, and Create then falls through to the later
		/// types.
		/// </summary>
		public static new bool IsValid(byte[] buffer, int offset, int length)
		{
			return ((length == HEADER_SIZE + PAYLOAD_SIZE) &&
			        GetCommand(buffer, offset, length)==COMMAND
			        && GetVersion(buffer, offset, length)==VERSION
			       );
		}
	}
}
