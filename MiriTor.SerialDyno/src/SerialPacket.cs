/*
 * Frames and unframes device messages as three sync bytes, one length byte counting the message
 * bytes, the message, then a checksum byte. The checksum starts at 0xFF and subtracts every sync,
 * length and message byte modulo 256; if those bytes sum to 0x12E, the checksum is 0xD1.
 * GetRxStatus checks a buffer prefix without decoding, GetMessage checks again and decodes, and
 * CopyToArray and ToByteArray build outgoing frames.
 */
using System;
namespace MiriTor.SerialDyno {
	public static class SerialPacket {
		public enum RxStatus {
			BadParam = 0,	// Invalid input parameter
			BadSync = 1,	// Sync bytes did not match
			BadCheck = 2,	// Checksum didn't match
			InvalidSize = 3, // Message size valuse was invalid
			MoreData = 4, // Not enough data bytes received yet
			Done = 5 // Ready to accept a packet
		}
		
		static readonly byte [] SYNC = new byte[] { (byte) 0x37,  (byte) 0x55,  (byte) 0xA0 };
		const int SYNC_SIZE = 3;
		const int LENGTH_SIZE = 1;
		const int HEADER_SIZE = 4;	// SYNC_SIZE+LENGTH_SIZE
		const int MAX_SIZE = 260; // HEADER_SIZE + max packet payload size
		
		const int CHECK_SIZE = 1;
		
		const int SYNC_POS = 0;
		const int LENGTH_POS = 3; // SYNC_POS+SYNC_SIZE

		/// <summary>
		/// Checks run in order: buffer bounds, at least a full header, sync, a nonzero length, the
		/// whole frame present (a length byte of 10 needs 15 bytes), then the checksum.
		/// </summary>
		public static RxStatus GetRxStatus(byte[] data, int offset, int length) {
			if (data.Length - offset < length) 
				return RxStatus.BadParam;
			if (length < HEADER_SIZE)
				return RxStatus.MoreData;
			if (data[offset] != SYNC[0] || data[offset+1] != SYNC[1] || data[offset+2] != SYNC[2])
				return RxStatus.BadSync;
			byte len = data[LENGTH_POS + offset];
			if (len < 1)
				return RxStatus.InvalidSize;
			if (length < HEADER_SIZE + len + CHECK_SIZE)
				return RxStatus.MoreData;
			byte chksum = 0xff;
			for (int i = 0; i < HEADER_SIZE + len; i++)
				chksum -= data[offset + i];
			if (chksum != data[HEADER_SIZE + offset + len])
				return RxStatus.BadCheck;
			return RxStatus.Done;
		}
		
		public static RxStatus GetRxStatus(byte[] data) {
			return GetRxStatus(data, 0, data.Length);
		}
		
		/// <summary>
		/// bytesUsed is set only on success. A null message with a positive bytesUsed means the
		/// frame was sound but its type unrecognised.
		/// </summary>
		public static DeviceMessage GetMessage(byte[] data, int offset, int length, out int bytesUsed) {
			if (data.Length - offset < length || length < HEADER_SIZE)
				throw new ArgumentException("Invalid Length", "data");
			byte len = data[LENGTH_POS + offset];
			if (len < 1 || HEADER_SIZE + len + CHECK_SIZE > length)
				throw new ArgumentException("Invalid length in packet");
			byte chksum = 0xff;
			int i;
			for (i = 0; i < HEADER_SIZE + len; i++)
				chksum -= data[offset + i];
			if (chksum != data[HEADER_SIZE + offset + len])
				throw new ArgumentException("Invalid checksum");
			DeviceMessage msg = DeviceMessage.Create(data, offset + HEADER_SIZE, len);
			// bytesUsed includes the checksum byte.
			bytesUsed = len + HEADER_SIZE + CHECK_SIZE;
			return (msg);
		}
		
		public static DeviceMessage GetMessage(byte[] data, out int bytesUsed) {
			return GetMessage(data, 0, data.Length, out bytesUsed);
		}
		
		public static Type MessageType(byte[] data, int offset, int length) {
			if (data.Length - offset < length || length < HEADER_SIZE)
				return null;
			byte len = data[LENGTH_POS + offset];
			if (len > length || len < 1)
				return null;
			return DeviceMessage.MessageType(data, offset + HEADER_SIZE, len);
		}
		
		public static Type MessageType(byte[] data) {
			return MessageType(data, 0, data.Length);
		}
		
		/// <summary>
		/// Reads the length byte without checking sync or bounds.
		/// </summary>
		public static int MessageSize(byte[] data, int offset, int length) {
			return HEADER_SIZE + data[LENGTH_POS + offset] + CHECK_SIZE;
		}
		
		public static int MessageSize(byte[] data) {
			return MessageSize(data, 0, data.Length);
		}
		
		/// <summary>
		/// The message is written first, after the header space, so its returned size can fill the
		/// length byte before sync and checksum are added. The buffer needs room for the header,
		/// the message and the checksum byte.
		/// </summary>
		public static int CopyToArray(DeviceMessage msg, byte[] buffer, int offset, int length) {
			if (length > buffer.Length - offset  || length < (HEADER_SIZE+1))
				throw new ArgumentOutOfRangeException("Invalid buffer size");
			int len = msg.CopyToArray(buffer, offset + HEADER_SIZE, length - HEADER_SIZE);
			buffer[LENGTH_POS + offset] = (byte)len;
			for (int i = 0; i < SYNC.Length; i++)
				buffer[offset + i] = SYNC[i];
			len += HEADER_SIZE;
			byte chksum = 0xff;
			for (int i = 0; i < len; i++)
				chksum -= buffer[i + offset];
			buffer[offset + len] = chksum;
			len++;
			return len;
		}
		
		public static byte[] ToByteArray(DeviceMessage msg) {
			byte[] bytes = new byte[HEADER_SIZE + msg.PacketSize() + CHECK_SIZE];
			CopyToArray(msg, bytes, 0, bytes.Length);
			return bytes;
		}	
	
	}
}
