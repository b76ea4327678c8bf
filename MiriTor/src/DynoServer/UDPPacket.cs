/*
 * Wraps server messages into UDP datagrams and unwraps them, using a 14-byte sync field that holds
 * "MiriTor" padded with NULs. GetRxStatus classifies a received length before any parsing.
 * GetMessage and MessageType check the sync field, then hand the remaining bytes to ServerMessage.
 * GetMessage throws on failure, while MessageType returns null. CopyToArray and ToByteArray write
 * the sync field first and then the message bytes.
 */
using System;
using System.Text;

namespace MiriTor.DynoServer
{
	/// <summary>
	/// Class handles system of conversions between UDP packets and
	/// server messages
	/// </summary>
	public static class UDPPacket
	{
		#region Constants
			// Constant values
			private const string SYNC_STRING = "MiriTor\0";
			
			// SYNC string offsets and size
			private const int SYNC_STRING_POS = 0;
			/// <summary>
			/// The 8-character sync constant, including its own NUL, is padded to 14 bytes on the
			/// wire.
			/// </summary>
			private const int SYNC_STRING_SIZE = 14;
			private const int HEADER_SIZE = SYNC_STRING_SIZE;
			private const int MAX_SIZE = 1044;  //	max packet size of UDP per svr spec
		#endregion
		public enum RxStatus
		{
			BadParam,
			InvalidSize,
			MoreData,
			Done
		}
		#region Public Methods
		public static RxStatus GetRxStatus(byte[] data, int offset, int length)
		{
			// Checks run in this order: a buffer smaller than offset + length gives BadParam,
			// under 14 bytes gives MoreData, and over 1044 gives InvalidSize. For example, a
			// 10-byte datagram gives MoreData.
			if (data.Length - offset < length)
				return RxStatus.BadParam;
			
			if (length < HEADER_SIZE)
				return RxStatus.MoreData;
			
			if (length > MAX_SIZE)
				return RxStatus.InvalidSize;
			
			return RxStatus.Done;
		}
		
		public static RxStatus GetRxStatus(byte[] data)
		{
			return GetRxStatus(data, 0, data.Length);
		}
		
		public static ServerMessage GetMessage(byte[] data, int offset, int length)
		{
			if (data.Length - offset < length || length < HEADER_SIZE)
				throw new ArgumentException("Invalid Length","data");
			// The sync field is 14 bytes, NUL-padded; it is compared without the padding.
			string s = Encoding.ASCII.GetString(data, offset, SYNC_STRING_SIZE);
			// Trailing NULs are trimmed from both sides, so "MiriTor" followed only by NULs
			// matches.
			if (s.TrimEnd('\0') != SYNC_STRING.TrimEnd('\0'))
				throw new ArgumentException("Invalid sync string");
			return ServerMessage.Create(data, offset + HEADER_SIZE, length - HEADER_SIZE);
		}
		
		public static ServerMessage GetMessage(byte[] data)
		{
			return GetMessage(data, 0, data.Length);
		}
		public static Type MessageType(byte[] data, int offset, int length)
		{
			// Unlike GetMessage, bad input yields null here instead of an exception.
			if (data.Length - offset < length || length < HEADER_SIZE)
				return null;
			string s = Encoding.ASCII.GetString(data, offset, SYNC_STRING_SIZE);
			if (s.TrimEnd('\0') != SYNC_STRING.TrimEnd('\0'))
				return null;
			return ServerMessage.MessageType(data, offset + HEADER_SIZE, length - HEADER_SIZE);
		}
		
		public static Type MessageType(byte[] data)
		{
			return MessageType(data, 0, data.Length);
		}
		
		public static int CopyToArray(ServerMessage msg, byte[] buffer, int offset, int length)
		{
			if (length > buffer.Length - offset || length < HEADER_SIZE)
				throw new ArgumentOutOfRangeException("Invalid buffer size");
			// The sync string is padded with NULs to fill its SYNC_STRING_SIZE bytes.
			Array.Copy(Encoding.ASCII.GetBytes(SYNC_STRING.PadRight(SYNC_STRING_SIZE, '\0')), 0, buffer, offset, SYNC_STRING_SIZE);
			// The return value is the total bytes written: the 14 sync bytes plus whatever
			// msg.CopyToArray reports.
			return SYNC_STRING_SIZE + msg.CopyToArray(buffer, offset + SYNC_STRING_SIZE, length - SYNC_STRING_SIZE);
		}
		
		public static Byte[] ToByteArray(ServerMessage msg)
		{
			// The buffer is sized exactly to the sync field plus msg.PacketSize(), which passes
			// the length check in CopyToArray.
			Byte[] b = new Byte[HEADER_SIZE + msg.PacketSize()];
			CopyToArray(msg, b, 0, b.Length);
			
			return b;
		}
		#endregion
	}
}
