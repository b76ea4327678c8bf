/*
 * Message classes that read and write the payload of one framed packet: the type byte sits at
 * offset and the fields follow from PAYLOAD_POS. For each class, the static IsValid checks the
 * length, the type byte and, for type 5 and 6, the command word. The buffer constructor then reads
 * fields without any checks of its own, so IsValid must come first. For sending,
 * SerialPacket.CopyToArray calls CopyToArray and writes its return value as the frame's length
 * byte, so that value must equal the bytes actually written. The type 6 replies share one type
 * byte and differ only in the command word.
 */
using System;
using System.Text;

namespace MiriTor.SerialDyno {
	
	/// <summary>
	/// Group definition: a group index, then (sourceId, fieldId) byte pairs. A 7-byte payload holds
	/// 3 fields.
	/// </summary>
	public class GroupDefMessage : DeviceMessage {
		/// <summary>
		/// IsValid compares buffer[offset] with this value, and CopyToArray writes it to the same
		/// byte.
		/// </summary>
		public const int MSG_TYPE = 2;
		
		public const int GROUP_SIZE = 1;
		public const int GROUP_POS = PAYLOAD_POS;
				
		/// <summary>
		/// The (sourceId, fieldId) pairs start right after the group index byte.
		/// </summary>
		public const int FIELD_POS = (GROUP_POS + GROUP_SIZE);
		
		public byte groupIndex;
		
		public struct FieldDef {
			public byte sourceId;
			public byte fieldId;
		}
					
		/// <summary>
		/// Sized by the constructor from the payload length; PacketSize and CopyToArray both follow
		/// its length, so replacing the array changes the packet size.
		/// </summary>
		public FieldDef[] fieldList;
		
		public GroupDefMessage(byte[] buffer, int offset, int length) {
			groupIndex = buffer[offset + GROUP_POS];
			// A trailing odd byte is ignored by the integer division.
			int fieldCount = (length - (GROUP_SIZE + TYPE_SIZE)) / 2;
			fieldList = new FieldDef[fieldCount];
			int pos = offset + FIELD_POS;
			for (int i = 0; i < fieldCount; i++) {
				fieldList[i].sourceId = buffer[pos++];
				fieldList[i].fieldId = buffer[pos++];
			}
		}

		/// <summary>
		/// The length checks come first, so buffer[offset] is read only when at least GROUP_SIZE
		/// plus one bytes lie inside the buffer past offset.
		/// </summary>
		public static bool IsValid(byte[] buffer, int offset, int length) {
			return (length <= buffer.Length - offset &&
				length >= (1+GROUP_SIZE) &&
				buffer[offset] == MSG_TYPE);
		}

		/// <summary>
		/// Two bytes per pair plus the index and type bytes. With 3 pairs that is 6 + GROUP_SIZE +
		/// TYPE_SIZE.
		/// </summary>
		public override int PacketSize() {
			return (2 * fieldList.Length) + GROUP_SIZE + TYPE_SIZE;
		}
		
		/// <summary>
		/// The length argument is not checked here; the caller must leave room for PacketSize bytes
		/// from offset.
		/// </summary>
		public override int CopyToArray(byte[] buffer, int offset, int length) {
			buffer[offset] = (byte)MSG_TYPE;
			buffer[offset + GROUP_POS] = groupIndex;
			int pos = offset + FIELD_POS;
			foreach (FieldDef def in fieldList) {
				buffer[pos++] = def.sourceId;
				buffer[pos++] = def.fieldId;
			}
			return PacketSize();
		}
		
	}
	
	/// <summary>
	/// Group data: index, a 16-bit timestamp split into low and high bytes, then 16-bit field
	/// values. An 8-byte payload holds 2 values.
	/// </summary>
	public class GroupDataMessage : DeviceMessage {
		public const int MSG_TYPE = 3;
		
		public const int GROUP_SIZE = 1;
		public const int TSL_SIZE = 1;
		public const int TSH_SIZE = 1;

		public const int GROUP_POS = PAYLOAD_POS;
		public const int TSL_POS = (GROUP_POS + GROUP_SIZE);
		public const int TSH_POS = (TSL_POS + TSL_SIZE);
		/// <summary>
		/// Field values begin after the index byte and the two timestamp bytes.
		/// </summary>
		public const int FIELD_POS = (TSH_POS + TSH_SIZE);
		
		public byte groupIndex;
		public byte tsl;
		public byte tsh;
		/// <summary>
		/// Each value takes two bytes in the packet.
		/// </summary>
		public ushort[] fieldData;
		
		public UInt16 Timestamp {
			get {
				// tsh holds the high byte, so tsl 0x34 with tsh 0x12 gives 0x1234.
				return (UInt16) (tsl + (tsh << 8));
			}
			// The setter splits the value: 0x1234 stores 0x34 in tsl and 0x12 in tsh.
			set {
				tsl = (byte)(value & 0xff);
				tsh = (byte)((value & 0xff00) >> 8);
			}
		}
		
		
		public GroupDataMessage(byte[] buffer, int offset, int length) {
			groupIndex = buffer[offset + GROUP_POS];
			tsl = buffer[offset + TSL_POS];
			tsh = buffer[offset + TSH_POS];
			// Everything after the four header bytes is split into two-byte values, and an odd
			// trailing byte is dropped. With five bytes left, fieldCount is 2.
			int fieldCount = (length - (GROUP_SIZE + TSL_SIZE + TSH_SIZE + TYPE_SIZE)) / 2;
			fieldData = new ushort[fieldCount];
			int pos = offset + FIELD_POS;
			for (int i = 0; i < fieldCount; i++) {
				// Values are read with Parser.GetUInt16 and written with Parser.GetBytes in
				// CopyToArray, so those two must keep the same byte order for a round trip.
				fieldData[i] = Utilities.Parser.GetUInt16(buffer, pos);
				pos += 2;
			}
		}

		/// <summary>
		/// The smallest accepted packet has the type, index and both timestamp bytes and carries no
		/// field values.
		/// </summary>
		public static bool IsValid(byte[] buffer, int offset, int length) {
			return (length <= buffer.Length - offset &&
				length >= (1+GROUP_SIZE+TSL_SIZE+TSH_SIZE) &&
				buffer[offset] == MSG_TYPE);
		}

		public override int PacketSize() {
			return (2 * fieldData.Length) + GROUP_SIZE + TSL_SIZE + TSH_SIZE + TYPE_SIZE;
		}

		public override int CopyToArray(byte[] buffer, int offset, int length) {
			buffer[offset] = (byte)MSG_TYPE;
			buffer[offset + GROUP_POS] = groupIndex;
			buffer[offset + TSL_POS] = tsl;
			buffer[offset + TSH_POS] = tsh;
			int pos = offset + FIELD_POS;
			foreach (ushort field in fieldData) {
				byte[] b = Utilities.Parser.GetBytes(field);
				b.CopyTo(buffer, pos);
				// pos moves two bytes per value, which matches the stride the constructor reads
				// and the size PacketSize counts.
				pos += 2;
			}
			return PacketSize();
		}
		
	}
	
	/// <summary>
	/// A fixed-size type 4 request that carries only a group index. The byte constructor builds one
	/// for sending; the buffer constructor parses a received one.
	/// </summary>
	public class GroupDefRequestMessage : DeviceMessage {
		public const int MSG_TYPE = 4;
		
		public const int GROUP_SIZE = 1;
		public const int GROUP_POS = PAYLOAD_POS;

		public const int TOTAL_SIZE = (TYPE_SIZE + GROUP_SIZE);
		
		public byte groupIndex;
		
		public GroupDefRequestMessage(byte groupIndex) {
			this.groupIndex = groupIndex;
		}
		
		public GroupDefRequestMessage(byte[] buffer, int offset, int length) {
			groupIndex = buffer[offset + GROUP_POS];
		}
		
		/// <summary>
		/// Extra bytes beyond TOTAL_SIZE pass the check and are ignored by the constructor.
		/// </summary>
		public static bool IsValid(byte[] buffer, int offset, int length) {
			return (length <= buffer.Length - offset && 
				length >= TOTAL_SIZE &&
				buffer[offset] == MSG_TYPE);
		}

		public override int PacketSize() {
			return TOTAL_SIZE;
		}

		public override int CopyToArray(byte[] buffer, int offset, int length) {
			buffer[offset] = (byte)MSG_TYPE;
			buffer[offset + GROUP_POS] = groupIndex;
			return TOTAL_SIZE;
		}
	}
	
	/// <summary>
	/// Type 5 request. A 4-byte little-endian command word selects what is asked for; subclasses
	/// fix its value.
	/// </summary>
	public abstract class Group5ReqMessage : DeviceMessage {
		public const int MSG_TYPE = 5;
		
		public const int COMMAND_SIZE = 4;
		public const int COMMAND_POS = PAYLOAD_POS;

		public const int TOTAL_SIZE = (TYPE_SIZE + COMMAND_SIZE);
		
		/// <summary>
		/// Set only by the constructors. Each subclass passes its own COMMAND_VALUE, and the base
		/// class never changes it.
		/// </summary>
		private uint cmd;
		
		public Group5ReqMessage(uint cmd) {
			this.cmd = cmd;
		}
		
		/// <summary>
		/// Any command value is accepted here; only the subclass IsValid methods select one.
		/// </summary>
		public Group5ReqMessage(byte[] buffer, int offset, int length) {
			this.cmd = Utilities.Parser.GetUInt32_LE(buffer, offset + COMMAND_POS);
		}
		
		public static bool IsValid(byte[] buffer, int offset, int length) {
			return (length <= buffer.Length - offset && 
				length >= TOTAL_SIZE &&
				buffer[offset] == MSG_TYPE);
		}

		public override int PacketSize() {
			return TOTAL_SIZE;
		}

		public override int CopyToArray(byte[] buffer, int offset, int length) {
			buffer[offset] = (byte)MSG_TYPE;
			// The command is written as four little-endian bytes, which is how the buffer
			// constructor reads it back.
			byte[] nums = Utilities.Parser.GetBytes_LE(cmd);
			nums.CopyTo(buffer, offset + COMMAND_POS);
			return TOTAL_SIZE;
		}
	}
		
	/// <summary>
	/// A type 5 request with command word 0.
	/// </summary>
	public class SerialNumberReqMessage : Group5ReqMessage {
		public const uint COMMAND_VALUE = 0;
	
		public SerialNumberReqMessage() : base(COMMAND_VALUE) {}
		
		public SerialNumberReqMessage(byte[] buffer, int offset, int length)
			: base(buffer, offset, length) {}
			
		/// <summary>
		/// This hides the base IsValid with new, so a call through Group5ReqMessage.IsValid accepts
		/// every command. The base check runs first, so the command word is read only once
		/// TOTAL_SIZE bytes are known to be present.
		/// </summary>
		public new static bool IsValid(byte[] buffer, int offset, int length) {
			return (Group5ReqMessage.IsValid(buffer, offset, length) &&
				Utilities.Parser.GetUInt32_LE(buffer, offset + COMMAND_POS) == COMMAND_VALUE);
		}
			
	}
	
	public class DynoTypeReqMessage : Group5ReqMessage {
		public const uint COMMAND_VALUE = 1;
	
		public DynoTypeReqMessage() : base(COMMAND_VALUE) {}
		
		public DynoTypeReqMessage(byte[] buffer, int offset, int length)
			: base(buffer, offset, length) {}
			
		public new static bool IsValid(byte[] buffer, int offset, int length) {
			return (Group5ReqMessage.IsValid(buffer, offset, length) &&
				Utilities.Parser.GetUInt32_LE(buffer, offset + COMMAND_POS) == COMMAND_VALUE);
		}
			
	}
	
	public class DynoTimeReqMessage : Group5ReqMessage {
		public const uint COMMAND_VALUE = 2;
	
		public DynoTimeReqMessage() : base(COMMAND_VALUE) {}
		
		public DynoTimeReqMessage(byte[] buffer, int offset, int length)
			: base(buffer, offset, length) {}
			
		public new static bool IsValid(byte[] buffer, int offset, int length) {
			return (Group5ReqMessage.IsValid(buffer, offset, length) &&
				Utilities.Parser.GetUInt32_LE(buffer, offset + COMMAND_POS) == COMMAND_VALUE);
		}
			
	}
	
	/// <summary>
	/// A type 6 reply with command 0, followed by up to SERIAL_SIZE serial bytes.
	/// </summary>
	public class SerialNumberMessage : DeviceMessage {
		public const int MSG_TYPE = 6;

		public const uint COMMAND_VALUE = 0;

		public const int COMMAND_SIZE = 4;	
		public const int SERIAL_SIZE = 8;
		public const int MIN_MSG_SIZE = TYPE_SIZE + COMMAND_SIZE;
		public const int STD_MSG_SIZE = TYPE_SIZE + COMMAND_SIZE + SERIAL_SIZE;
		
		public const int COMMAND_POS = PAYLOAD_POS;
		public const int SERIAL_POS = COMMAND_POS + COMMAND_SIZE;
		
		/// <summary>
		/// A serial number shorter than SERIAL_SIZE is padded with spaces to 8 bytes.
		/// </summary>
		private static readonly byte serialFill = Encoding.ASCII.GetBytes(" ")[0];
		/// <summary>
		/// After parsing it always holds exactly SERIAL_SIZE bytes.
		/// </summary>
		public byte [] serialId;
			
		public SerialNumberMessage(byte[] buffer, int offset, int length) {
			serialId = new byte[SERIAL_SIZE];
			// IsValid caps the length at STD_MSG_SIZE, so bytes is between 0 and 8.
			int bytes = length - (TYPE_SIZE + COMMAND_SIZE);
			// If length carries 5 serial bytes, indexes 0 to 4 are copied and 5 to 7 are filled
			// with spaces. When bytes is 0, nothing is copied and all eight are spaces.
			Array.Copy(buffer, offset + SERIAL_POS, serialId, 0, bytes);
			for (int i = bytes; i < SERIAL_SIZE; i++) 
				serialId[i] = serialFill;
		}
		
		/// <summary>
		/// Unlike the other type 6 replies, this one also caps the length, so a serial part longer
		/// than 8 bytes is rejected.
		/// </summary>
		public static bool IsValid(byte[] buffer, int offset, int length) {
			return (length <= buffer.Length - offset && 
				length >= MIN_MSG_SIZE &&
				length <= TYPE_SIZE+COMMAND_SIZE+SERIAL_SIZE &&
				buffer[offset] == MSG_TYPE &&
				Utilities.Parser.GetUInt32_LE(buffer, offset + COMMAND_POS) == COMMAND_VALUE);
		}
		
		/// <summary>
		/// This is always the full size, so a short serial received earlier is sent back padded to
		/// 8 bytes.
		/// </summary>
		public override int PacketSize() {
			return STD_MSG_SIZE;
		}
		
		public override int CopyToArray(byte[] buffer, int offset, int length) {
			buffer[offset] = (byte)MSG_TYPE;
			byte[] nums = Utilities.Parser.GetBytes_LE(COMMAND_VALUE);
			nums.CopyTo(buffer, offset + COMMAND_POS);
			// Eight bytes are copied from serialId, so it must hold at least that many.
			Array.Copy(serialId, 0, buffer, offset + SERIAL_POS, 8);
			return STD_MSG_SIZE;
		}		
	}
	
	/// <summary>
	/// Shares MSG_TYPE 6 with the serial number and time replies; only COMMAND_VALUE 1 tells them
	/// apart.
	/// </summary>
	public class DynoTypeMessage : DeviceMessage {
		/// <summary>
		/// The command word decides which type 6 class a packet matches.
		/// </summary>
		public const int MSG_TYPE = 6;

		public const uint COMMAND_VALUE = 1;

		public const int COMMAND_SIZE = 4;	
		public const int DYNOTYPE_SIZE = 2;
		public const int TOTAL_SIZE = COMMAND_SIZE + DYNOTYPE_SIZE + TYPE_SIZE;
		
		public const int COMMAND_POS = PAYLOAD_POS;
		public const int DYNOTYPE_POS = COMMAND_POS + COMMAND_SIZE;
		
		public ushort dynoType;
		
		/// <summary>
		/// Only the two bytes after the command word are read; the command itself is checked in
		/// IsValid and not stored.
		/// </summary>
		public DynoTypeMessage(byte[] buffer, int offset, int length) {
			dynoType = Utilities.Parser.GetUInt16_LE(buffer, offset + DYNOTYPE_POS);
		}
		
		public static bool IsValid(byte[] buffer, int offset, int length) {
			return (length <= buffer.Length - offset && 
				length >= TOTAL_SIZE &&
				buffer[offset] == MSG_TYPE &&
				Utilities.Parser.GetUInt32_LE(buffer, offset + COMMAND_POS) == COMMAND_VALUE);
		}
		
		public override int PacketSize() {
			return TOTAL_SIZE;
		}
		
		public override int CopyToArray(byte[] buffer, int offset, int length) {
			buffer[offset] = (byte)MSG_TYPE;
			byte[] nums = Utilities.Parser.GetBytes_LE(COMMAND_VALUE);
			nums.CopyTo(buffer, offset + COMMAND_POS);
			nums = Utilities.Parser.GetBytes_LE(dynoType);
			// Only the low two bytes of the converted value are kept.
			Array.Resize(ref nums, DYNOTYPE_SIZE);
			nums.CopyTo(buffer, DYNOTYPE_POS + offset);
			return TOTAL_SIZE;
		}		
	}

	/// <summary>
	/// A type 6 reply with command 2 and a four-byte timestamp after the command word.
	/// </summary>
	public class DynoTimeMessage : DeviceMessage {
		public const int MSG_TYPE = 6;

		public const uint COMMAND_VALUE = 2;

		public const int COMMAND_SIZE = 4;	
		public const int TIMESTAMP_SIZE = 4;
		public const int TOTAL_SIZE = COMMAND_SIZE + TIMESTAMP_SIZE + TYPE_SIZE;
		
		public const int COMMAND_POS = PAYLOAD_POS;
		public const int TIMESTAMP_POS = COMMAND_POS + COMMAND_SIZE;
		
		public uint timeStamp;
		
		public DynoTimeMessage(byte[] buffer, int offset, int length) {
			// The stored command is not kept; IsValid must already have confirmed it is 2.
			timeStamp = Utilities.Parser.GetUInt32_LE(buffer, offset + TIMESTAMP_POS);
		}
		
		public static bool IsValid(byte[] buffer, int offset, int length) {
			return (length <= buffer.Length - offset && 
				length >= TOTAL_SIZE &&
				buffer[offset] == MSG_TYPE &&
				Utilities.Parser.GetUInt32_LE(buffer, offset + COMMAND_POS) == COMMAND_VALUE);
		}
		
		public override int PacketSize() {
			return TOTAL_SIZE;
		}
		
		public override int CopyToArray(byte[] buffer, int offset, int length) {
			buffer[offset] = (byte)MSG_TYPE;
			byte[] nums = Utilities.Parser.GetBytes_LE(COMMAND_VALUE);
			nums.CopyTo(buffer, offset + COMMAND_POS);
			nums = Utilities.Parser.GetBytes_LE(timeStamp);
			// Resizing keeps the first four bytes of the converted value, so exactly
			// TIMESTAMP_SIZE bytes are written after the command.
			Array.Resize(ref nums, TIMESTAMP_SIZE);
			nums.CopyTo(buffer, TIMESTAMP_POS + offset);
			return TOTAL_SIZE;
		}		
	}
}
