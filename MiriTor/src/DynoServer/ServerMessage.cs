/*
 * Base class for every server message: a 4-byte command and a 2-byte version form a 6-byte header,
 * followed by a payload of up to 1024 bytes. Each instance owns a data array that subclasses read
 * and write at fixed offsets. Incoming bytes are routed by Create, which tries each subclass's
 * IsValid in a fixed order and builds the first match. Outgoing messages start from the
 * command/version constructor, which sizes data exactly and pre-writes the header.
 */
using System;
using MiriTor.Utilities;
using MiriTor.Connection;

namespace MiriTor.DynoServer
{
	public class MessageVersion{
		public byte Major;
		public byte Minor;
		public byte Sub;
		
		/// <summary>
		/// Each part is narrowed to a byte, so only its low 8 bits are kept, and Revision becomes
		/// Sub.
		/// </summary>
		public MessageVersion(Version v)
		{
			Major = (byte) v.Major;
			Minor = (byte) v.Minor;
			Sub   = (byte) v.Revision;
		}
	}
	
	public class ServerMessage {

		/*
		 * MESSAGE FORMAT:
		 * -----------------------------
		 * | CMD | VERSION | PAYLOAD |
		 * -----------------------------
		 * 
		 */
		public const int COMMAND_SIZE = 4;
		public const int VERSION_SIZE = 2;
		public const int HEADER_SIZE  = COMMAND_SIZE+VERSION_SIZE;
		
		public const int COMMAND_POS = 0;
		public const int VERSION_POS = 4;
		public const int PAYLOAD_POS = 6;
		
		public const int MAX_PAYLOAD_SIZE = 1024;
		public const int MAX_SIZE = MAX_PAYLOAD_SIZE + HEADER_SIZE;
		
		public static byte[] zeroByteArray = new byte[1]; //defaults to full of zeros
		/// <summary>
		/// A single '\0' character that subclasses pass to TrimEnd to strip padding from fixed-size
		/// string fields.
		/// </summary>
		public static char[] zeroCharArray = System.Text.ASCIIEncoding.ASCII.GetChars(zeroByteArray);
		
		protected readonly byte[] data;
		
		#region StaticBuilderMethods
		/// <summary>
		/// Order matters: the first type whose IsValid accepts the bytes wins. Any other buffer
		/// with a valid header length still becomes a plain ServerMessage, and null is returned
		/// only when the header check fails. For example, 14 bytes with command 8 and version 0
		/// yield a CANDataMessage.
		/// </summary>
		public static ServerMessage Create(byte[] data, int offset, int length)
		{
			if(CANDataMessage.IsValid(data, offset, length)){
				return new CANDataMessage(data, offset, length);
			}else if(FieldDataMessage.IsValid(data, offset, length)){
				return new FieldDataMessage(data, offset, length);
			}else if(DiscoveryMessage.IsValid(data, offset, length)){
				return new DiscoveryMessage(data, offset, length);
			}else if(DiscoveryReplyMessage.IsValid(data, offset, length)){
				return new DiscoveryReplyMessage(data, offset, length);
			}else if(VerboseMessage.IsValid(data, offset, length)){
				return new VerboseMessage(data, offset, length);
			}else if(StatusRequestMessage.IsValid(data, offset, length)){
				return new StatusRequestMessage(data, offset, length);
			}else if(StatusResponseMessage.IsValid(data, offset, length)){
				return new StatusResponseMessage(data, offset, length);
			}else if(RegisterProducerMessage.IsValid(data, offset, length)){
				return new RegisterProducerMessage(data, offset, length);
			}else if(ProducerListRequestMessage.IsValid(data, offset, length)){
				return new ProducerListRequestMessage(data, offset, length);
			}else if(ProducerListReplyMessage.IsValid(data, offset, length)){
				return new ProducerListReplyMessage(data, offset, length);
			}else if(RegisterConsumerMessage.IsValid(data, offset, length)){
				return new RegisterConsumerMessage(data, offset, length);
			}else if(RegisterConsumerReplyMessage.IsValid(data, offset, length)){
				return new RegisterConsumerReplyMessage(data, offset, length);
			} else if(IsValidHeader(data, offset, length)){
				return new ServerMessage(data, offset, length);
			}
			return null;
		}
		
		/// <summary>
		/// Mirrors the order in Create; both chains must list the same types in the same order, or
		/// the type reported can differ from the type built.
		/// </summary>
		public static Type MessageType(byte[] data, int offset, int length)
		{
			if(CANDataMessage.IsValid(data, offset, length)){
				return typeof(CANDataMessage);
			}else if(FieldDataMessage.IsValid(data, offset, length)){
				return typeof(FieldDataMessage);
			}else if(DiscoveryMessage.IsValid(data, offset, length)){
				return typeof(DiscoveryMessage);
			}else if(DiscoveryReplyMessage.IsValid(data, offset, length)){
				return typeof(DiscoveryReplyMessage);
			}else if(VerboseMessage.IsValid(data, offset, length)){
				return typeof(VerboseMessage);
			}else if(StatusRequestMessage.IsValid(data, offset, length)){
				return typeof(StatusRequestMessage);
			}else if(StatusResponseMessage.IsValid(data, offset, length)){
				return typeof(StatusResponseMessage);
			}else if(RegisterProducerMessage.IsValid(data, offset, length)){
				return typeof(RegisterProducerMessage);
			}else if(ProducerListRequestMessage.IsValid(data, offset, length)){
				return typeof(ProducerListRequestMessage);
			}else if(ProducerListReplyMessage.IsValid(data, offset, length)){
				return typeof(ProducerListReplyMessage);
			}else if(RegisterConsumerMessage.IsValid(data, offset, length)){
				return typeof(RegisterConsumerMessage);
			}else if(RegisterConsumerReplyMessage.IsValid(data, offset, length)){
				return typeof(RegisterConsumerReplyMessage);
			} else if(IsValidHeader(data, offset, length)){
				return typeof(ServerMessage);
			}
			return null;
		}
		#endregion
		
		/// <summary>
		/// Allocates exactly header plus payload bytes, so the payload starts zeroed and PacketSize
		/// equals HEADER_SIZE + payloadSize.
		/// </summary>
		protected ServerMessage(uint command, ushort version, int payloadSize)
		{
			//avoid garbage collection re-allocation by pre-allocating data
			data = new byte[HEADER_SIZE + payloadSize];
			
			//force write command into byte[]
			byte[] tmp = Parser.GetBytes(command);
			tmp.CopyTo(data, COMMAND_POS);

			//force write version into byte[]
			tmp = Parser.GetBytes(version);
			tmp.CopyTo(data, VERSION_POS);
		}
		
		protected ServerMessage(byte[] buffer, int offset, int length)
		{
			// Copies length bytes from offset into a private array, so later changes to the
			// caller's buffer do not affect this message.
			if(!IsValidHeader(buffer, offset, length))
				throw new ArgumentException("Invalid Length");
			
			data = new Byte[length];
			Array.Copy(buffer, offset, data, 0, length);
		}
		
		public uint Command
		{
			get{
				return Parser.GetUInt32(data, COMMAND_POS);
			} private set{
				byte[] tmp = Parser.GetBytes(value);
				tmp.CopyTo(data, COMMAND_POS);
			}
		}
		
		public ushort Version
		{
			get{
				return Parser.GetUInt16(data, VERSION_POS);
			} private set{
				byte[] tmp = Parser.GetBytes(value);
				tmp.CopyTo(data, VERSION_POS);
			}
		}
		
		/// <summary>
		/// Length of the payload of Message as specified by the command (no longer than MAX_PAYLOAD_SIZE)
		/// </summary>
		/// <returns></returns>
		public int PayloadSize()
		{
			// For example, a 14-byte CAN message has a payload size of 8.
			return PacketSize() - HEADER_SIZE;
		}
		
		/// <summary>
		/// Length of the Message as specified by the command (no longer than MAX_SIZE)
		/// </summary>
		/// <returns></returns>
		public int PacketSize()
		{
			return data.Length;
		}
		
		/// <summary>
		/// length must be at least the message size; the bytes go to buffer starting at offset, and
		/// the number written is returned.
		/// </summary>
		public int CopyToArray(byte[] buffer, int offset, int length)
		{
			if(length < data.Length)
				throw new ArgumentOutOfRangeException("Invalid buffer size");
			
			data.CopyTo(buffer, offset);
			return data.Length;
		}
		
		/// <summary>
		/// Accepts lengths from 6 to 1030 that also fit in the buffer after offset; a 20-byte
		/// buffer with offset 10 and length 12 fails because only 10 bytes remain.
		/// </summary>
		public static bool IsValidHeader(byte[] buffer, int offset, int length)
		{
			return IsValidHeaderLength(length) && (length <= buffer.Length - offset);
		}
		
		public static bool IsValidHeaderLength(int length)
		{
			return length>=HEADER_SIZE && length<=MAX_SIZE;
		}
		
		protected static uint GetCommand(byte[] buffer, int offset, int length)
		{
			return Parser.GetUInt32(buffer, offset);
		}
		/// <summary>
		/// The version sits 4 bytes after the command, relative to the message's own offset.
		/// </summary>
		protected static ushort GetVersion(byte[] buffer, int offset, int length)
		{
			return Parser.GetUInt16(buffer, VERSION_POS+offset);
		}
	}
}
