/*
 * Wraps one CAN packet in a server message: the 6-byte header is followed by an 8-byte payload
 * holding an ID byte, a command byte, four data bytes and a 16-bit timestamp. Each property
 * decodes its field straight from the shared data buffer, so all reads reflect the bytes received
 * or copied in at construction.
 */
using MiriTor.Connection;
using MiriTor.Utilities;

namespace MiriTor.DynoServer
{
	/*
	 * 
	| CMD          | ID | CMD | DATA        | TIMESTAMP  | U8 | U16   | U16       |
	| UINT32   |
	
	 */
	public class CANDataMessage : ServerMessage{
		
		public const uint COMMAND = 0x00000008;
		public const ushort VERSION = 0x0000;
		public const ushort PAYLOAD_SIZE = 8;
		public const int ID_OFFSET = HEADER_SIZE +0;
		public const int CMD_OFFSET = HEADER_SIZE +1;
		public const int DATA_OFFSET = HEADER_SIZE +2;
		public const int TS_OFFSET = HEADER_SIZE +6;
		
		/// <summary>
		/// Builds a DynoCAN_Packet over the 8 payload bytes, starting at the ID byte.
		/// </summary>
		public DynoCAN_Packet Packet{ get {
				return new DynoCAN_Packet(data, ID_OFFSET, PAYLOAD_SIZE);
			}
		}
		
		public static readonly CANDataMessage Heartbeat
			= new CANDataMessage(DynoCAN_Packet.Heartbeat);
		
		/// <summary>
		/// Compares the whole buffer, header included, with the shared Heartbeat instance.
		/// </summary>
		public bool IsHeartbeat{
			get{
				return Parser.ByteArraysEqual(data, Heartbeat.data);
			}
		}
		
		public byte PacketId{
			get{
				return data[ID_OFFSET+0];
			}
		}
		
		/// <summary>
		/// The high nibble of the ID byte is the source; for example, ID 0x21 gives source 2 and
		/// destination 1.
		/// </summary>
		public eDeviceId PacketSource{
			get{
				return (eDeviceId)((data[ID_OFFSET+0] >> 4)&0x0F);
			}
		}
		
		public eDeviceId PacketDestination{
			get{
				return (eDeviceId)((data[ID_OFFSET+0])&0x0F);
			}
		}
		
		public DynoCAN_Packet.eCmd PacketCmd{
			get{
				return (DynoCAN_Packet.eCmd)data[CMD_OFFSET];
			}
		}
		
		/// <summary>
		/// Little-endian: timestamp bytes 0x34, 0x12 give 0x1234.
		/// </summary>
		public ushort PacketTimestamp{
			get{
				return (ushort) ((data[TS_OFFSET+0] + ((data[TS_OFFSET+1])<<8)));
			}
		}
		
		public byte PacketParam{
			get{
				return data[DATA_OFFSET+0];
			}
		}

		public byte PacketFlags{
			get{
				return data[DATA_OFFSET+1];
			}
		}

		/// <summary>
		/// Data bytes 2 and 3 form a little-endian word; for example, 0x10 then 0x02 gives 0x0210.
		/// </summary>
		public ushort PacketData()
		{
			return (ushort) ((256*data[DATA_OFFSET+3]+data[DATA_OFFSET+2]));
		}
		
		public CANDataMessage(byte[] buffer, int offset, int length): base(buffer, offset, length)
		{
		}
		
		public CANDataMessage(DynoCAN_Packet canPacket):base(COMMAND, VERSION, PAYLOAD_SIZE)
		{
			canPacket.CopyToArray(data, ID_OFFSET);
		}
		
		public static new bool IsValid(byte[] buffer, int offset, int length)
		{
			return ((length == HEADER_SIZE + PAYLOAD_SIZE) &&
			        GetCommand(buffer, offset, length)==COMMAND
			        && GetVersion(buffer, offset, length)==VERSION
			       );
		}
	}
}
