/*
 * Base for the messages carried inside serial frames: a one-byte type at position 0 followed by
 * the payload. Create and MessageType test the subclasses' IsValid checks one after another, stop
 * at the first that accepts the bytes, and return null when none does.
 */
using System;
 
namespace MiriTor.SerialDyno {
	public abstract class DeviceMessage {
		
		public const int TYPE_SIZE = 1;
		public const int TYPE_POS = 0;
		public const int HEADER_SIZE = (TYPE_SIZE);
		public const int PAYLOAD_POS = (TYPE_POS + TYPE_SIZE);
		public const int MAX_SIZE = 256;
		
		/// <summary>
		/// Byte count CopyToArray will write; SerialPacket.ToByteArray uses it to size the frame
		/// buffer.
		/// </summary>
		public abstract int PacketSize();

		/// <summary>
		/// Writes the message at offset and returns the bytes written. SerialPacket stores this as
		/// the frame length byte, so it must stay within 255.
		/// </summary>
		public abstract int CopyToArray(byte[] buffer, int offset, int length);
		
		/// <summary>
		/// The first accepting check wins, so a new message type whose check also accepts an
		/// existing layout must be placed with care. DeviceConnection consumes a null result and
		/// logs it as an unknown message.
		/// </summary>
		public static DeviceMessage Create(byte[] data, int offset, int length) {
			if (DataMessage.IsValid(data, offset, length))
				return new DataMessage(data, offset, length);
			if (GroupDefMessage.IsValid(data, offset, length))
				return new GroupDefMessage(data, offset, length);
			if (GroupDataMessage.IsValid(data, offset, length))
				return new GroupDataMessage(data, offset, length);
			if (GroupDefRequestMessage.IsValid(data, offset, length))
				return new GroupDefRequestMessage(data, offset, length);
			if (SerialNumberMessage.IsValid(data, offset, length))
				return new SerialNumberMessage(data, offset, length);
			if (DynoTypeMessage.IsValid(data, offset, length))
				return new DynoTypeMessage(data, offset, length);
			if (DynoTimeMessage.IsValid(data, offset, length))
				return new DynoTimeMessage(data, offset, length);
			if (DynoTypeReqMessage.IsValid(data, offset, length))
				return new DynoTypeReqMessage(data, offset, length);
			if (DynoTimeReqMessage.IsValid(data, offset, length))
				return new DynoTimeReqMessage(data, offset, length);
			if (SerialNumberReqMessage.IsValid(data, offset, length))
				return new SerialNumberReqMessage(data, offset, length);
			return null;
		}
		
		public static Type MessageType(byte[] data, int offset, int length) {
			if (DataMessage.IsValid(data, offset, length))
				return typeof(DataMessage);
			if (GroupDefMessage.IsValid(data, offset, length))
				return typeof(GroupDefMessage);
			if (GroupDataMessage.IsValid(data, offset, length))
				return typeof(GroupDataMessage);
			if (GroupDefRequestMessage.IsValid(data, offset, length))
				return typeof(GroupDefRequestMessage);
			if (SerialNumberMessage.IsValid(data, offset, length))
				return typeof(SerialNumberMessage);
			if (DynoTypeMessage.IsValid(data, offset, length))
				return typeof(DynoTypeMessage);
			if (DynoTimeMessage.IsValid(data, offset, length))
				return typeof(DynoTimeMessage);
			if (SerialNumberReqMessage.IsValid(data, offset, length))
				return typeof(SerialNumberReqMessage);
			if (DynoTypeReqMessage.IsValid(data, offset, length))
				return typeof(DynoTypeReqMessage);
			if (DynoTimeReqMessage.IsValid(data, offset, length))
				return typeof(DynoTimeReqMessage);
			return null;
		}
		
	}
}
