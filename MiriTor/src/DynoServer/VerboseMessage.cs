/*
 * Carries a 32-bit verbosity value at offset 6, 10 bytes in total. SetLogLevel turns the value's
 * bit flags into a DDLogger level and applies it to a logger.
 */
using System;
using System.Text;
using MiriTor.Connection;
using MiriTor.Utilities;

namespace MiriTor.DynoServer
{
	public class VerboseMessage : ServerMessage{
		/*
		 * 
		| CMD          | DATA                
		| UINT32   | U32
		
		 */
		public const uint COMMAND = 0x00000009;
		public const ushort VERSION = 0x0000;
		public const int VALUE_POS = ServerMessage.HEADER_SIZE;
		public const ushort PAYLOAD_SIZE = 4;
		
		/// <summary>
		/// LOG Settings:
		/// 	Log Nothing:  0x0001
		/// 	Log Error:    0x0004 (also Warning and Exception)
		/// 	Log Status:   0x0008
		/// 	Log Threads:  0x0010
		/// 	Log Debug:    0x0020 (also Info)
		/// 	Log Data:     0x0040
		/// 	Log  All:     0xFFFE
		/// </summary>
		#region LOG SETTINGS
		
		public const uint Log_Nothing  = 0x0001;
		public const uint Log_Error    = 0x0004;
		public const uint Log_Status   = 0x0008;
		public const uint Log_Thread   = 0x0010;
		public const uint Log_Debug    = 0x0020;
		public const uint Log_Data     = 0x0040;
		public const uint Log_All      = 0xFFFE;
		
		#endregion
		
		public VerboseMessage(byte[] buffer, int offset, int length):base(buffer, offset, length)
		{
		}
		
		/// <summary>
		/// The value is written straight into the payload through the Value setter.
		/// </summary>
		public VerboseMessage(uint value):base(COMMAND, VERSION, PAYLOAD_SIZE)
		{
			Value = value;
		}
		
		public uint Value
		{
			get{
				return Parser.GetUInt32(data, VALUE_POS);
			} set{
				byte[] tmp = Parser.GetBytes(value);
				tmp.CopyTo(data, VALUE_POS);
			}
		}
		

		public static new bool IsValid(byte[] buffer, int offset, int length)
		{
			return ((length == HEADER_SIZE + PAYLOAD_SIZE) &&
			        GetCommand(buffer, offset, length)==COMMAND
			        && GetVersion(buffer, offset, length)==VERSION
			       );
		}
		
		/// <summary>
		/// The level is rebuilt from NONE on every call, so any earlier level is replaced rather
		/// than merged.
		/// </summary>
		public void SetLogLevel(DDLogger log)
		{
			uint val = Value;
			
			DDLogger.eLogLevel level = DDLogger.eLogLevel.NONE;
			
			// Only the exact value 0xFFFE means all levels; 0xFFFF has the Log_Nothing bit set, so
			// it leaves the level at NONE.
			if(val == VerboseMessage.Log_All)
			{
				level = DDLogger.eLogLevel.ALL;
			}
			else if((val & VerboseMessage.Log_Nothing) !=0)
			{
				level = level; //no change
			}
			else
			{
				// Flags combine: 0x0024 gives ALL_ERRORS | DEBUG | INFO. Bit 0x0002 maps to
				// nothing.
				if((val & VerboseMessage.Log_Error) != 0)
					level |= DDLogger.eLogLevel.ALL_ERRORS; // WARNING | ERROR | EXCEPTION
				if((val & VerboseMessage.Log_Status) != 0)
					level |= DDLogger.eLogLevel.STATUS;
				if((val & VerboseMessage.Log_Debug) != 0)
					level |= DDLogger.eLogLevel.DEBUG | DDLogger.eLogLevel.INFO;
				if((val & VerboseMessage.Log_Data) != 0)
					level |= DDLogger.eLogLevel.DATA;
				// This only ever sets WriteThreadId; no branch clears it, so it stays on across
				// later calls.
				if((val & VerboseMessage.Log_Thread) != 0)
					log.WriteThreadId = true;
			}
			log.LogLevel = level;
		}
	}
}
