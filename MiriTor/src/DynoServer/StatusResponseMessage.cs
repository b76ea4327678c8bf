/*
 * Status response whose 7-byte payload holds the major, minor and sub version bytes at offsets 6,
 * 7 and 8, followed by a 32-bit error count at offsets 9–12, for 13 bytes in all. The
 * parameterless constructor leaves every field zero, and callers fill the fields in through the
 * setters, which write straight into data.
 */
using System;
using System.Text;
using MiriTor.Connection;
using MiriTor.Utilities;

namespace MiriTor.DynoServer
{
	/*
	 * The StatusResponse carries the diagnostic data: version and error count. 
	 * 
	| CMD          | U8 | U8 | U8 | U32
	| UINT32   |
	
	 */
	public class StatusResponseMessage : ServerMessage{
		
		private const uint COMMAND = 0x0000000B;
		private const ushort VERSION = 0x0000;
		private const ushort PAYLOAD_SIZE = 7;
		
		private const int MAJOR_POS  = HEADER_SIZE + 0;
		private const int MINOR_POS  = HEADER_SIZE + 1;
		private const int SUBVER_POS = HEADER_SIZE + 2;
		private const int ERRORS_POS = HEADER_SIZE + 3;
		
		public StatusResponseMessage(byte[] buffer, int offset, int length):base(buffer, offset, length)
		{
		}
		
		public StatusResponseMessage():base(COMMAND, VERSION, PAYLOAD_SIZE)
		{
			
		}

		public byte VersionMajor
		{
			get{
				return data[MAJOR_POS];
			} set{
				data[MAJOR_POS] = value;
			}
		}
		
		public byte VersionMinor
		{
			get{
				return data[MINOR_POS];
			} set{
				data[MINOR_POS] = value;
			}
		}

		public byte VersionSub
		{
			get{
				return data[SUBVER_POS];
			} set{
				data[SUBVER_POS] = value;
			}
		}

		/// <summary>
		/// Read and written through Parser over the four bytes that follow the version bytes.
		/// </summary>
		public uint ErrorCount
		{
			get{
				return Parser.GetUInt32(data, ERRORS_POS);
			} set{
				byte[] tmp = Parser.GetBytes(value);
				tmp.CopyTo(data, ERRORS_POS);
			}
		}
		
		/// <summary>
		/// Exact length 13 with command 0x0B and version 0.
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
