/*
 * Discovery request whose payload is a 32-byte UTF-8 identifier padded with zero bytes, 38 bytes
 * in total with the header.
 */
using System;
using System.Text;
using MiriTor.Connection;
using MiriTor.Utilities;

namespace MiriTor.DynoServer
{
	public class DiscoveryMessage : ServerMessage{
		/*
		 * 
		| CMD          | DATA                
		| UINT32   | UTF8 string of size 32
		
		 */
		public const uint COMMAND = 0x00000001;
		public const ushort VERSION = 0x0000;
		
		private const int IDENTIFIER_POS = HEADER_SIZE;
		private const int IDENTIFIER_SIZE = 32;
		
		private const int PAYLOAD_SIZE = IDENTIFIER_SIZE;
		
		public DiscoveryMessage(byte[] buffer, int offset, int length):base(buffer, offset, length)
		{
		}
		
		public DiscoveryMessage(string identifier):base(COMMAND, VERSION, PAYLOAD_SIZE)
		{
			Identifier = identifier;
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
		
		/// <summary>
		/// Requires exactly 38 bytes together with command 1 and version 0.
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
