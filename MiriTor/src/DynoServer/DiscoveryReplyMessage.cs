/*
 * Reply to a discovery request that carries the server's 32-byte zero-padded UTF-8 identifier at
 * offset 6 and a 16-bit port at offset 38, for 40 bytes in all. Clients connect to the port read
 * from this reply.
 */
using System;
using System.Text;
using MiriTor.Connection;
using MiriTor.Utilities;

namespace MiriTor.DynoServer
{
	public class DiscoveryReplyMessage : ServerMessage{
		/*
		 * 
		| CMD          | DATA                
		| UINT32   | UTF8 string of size 32 | U16
		
		 */
		public const uint COMMAND = 0x00000002;
		public const ushort VERSION = 0x0000;
		
		private const int IDENTIFIER_SIZE = 32;
		private const int PORTNUMBER_SIZE = 2;
		
		private const int IDENTIFIER_POS = HEADER_SIZE + 0;
		private const int PORTNUMBER_POS = IDENTIFIER_POS + IDENTIFIER_SIZE;
		
		
		private const int PAYLOAD_SIZE = IDENTIFIER_SIZE + PORTNUMBER_SIZE;
		
		public DiscoveryReplyMessage(byte[] buffer, int offset, int length):base(buffer, offset, length)
		{
		}
		/// <summary>
		/// The identifier is written first; its zero-fill covers only the 32 identifier bytes, so
		/// the port written next is not disturbed.
		/// </summary>
		public DiscoveryReplyMessage(string identifier, ushort portNumber):base(COMMAND, VERSION, PAYLOAD_SIZE)
		{
			Identifier  = identifier;
			PortNumber  = portNumber;
		}
		
		public string Identifier
		{
			get{
				return Encoding.UTF8.GetString(data, IDENTIFIER_POS, IDENTIFIER_SIZE).TrimEnd(zeroCharArray);
			} protected set{
				byte[] tmp = (Encoding.UTF8.GetBytes(value));

				if(tmp.Length > IDENTIFIER_SIZE)
					throw new System.ArgumentException("Identifier too long");
				
				//ensure buffer is cleared before copying
				if(tmp.Length < IDENTIFIER_SIZE)
					Array.Clear(data, IDENTIFIER_POS, IDENTIFIER_SIZE);
				
				tmp.CopyTo(data, IDENTIFIER_POS);
			}
		}

		public ushort PortNumber
		{
			get{
				// Decoded by Parser from the two bytes right after the identifier.
				return Parser.GetUInt16(data, PORTNUMBER_POS);
			} set{
				byte[] tmp = Parser.GetBytes(value);
				tmp.CopyTo(data, PORTNUMBER_POS);
			}
		}
		
		/// <summary>
		/// Exact length 40 with command 2 and version 0.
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
