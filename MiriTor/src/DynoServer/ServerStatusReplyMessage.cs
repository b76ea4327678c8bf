/*
 * Encodes and decodes a fixed-size status reply whose payload is a 3-byte DynoVersion followed by
 * four 32-bit counters for consumers, producers, registrations and server connections. The
 * building constructor sizes the base buffer from PAYLOAD_SIZE, then assigns each value through
 * its property. Every setter writes into its own non-overlapping range of the inherited data
 * buffer, and every getter reads back from that range. The packet constructor only wraps received
 * bytes, so callers are expected to check IsValid before reading the properties.
 */
using System;
using System.Text;

using MiriTor.Utilities;

namespace MiriTor.DynoServer
{
	// STATUS_REPLY message
	public class ServerStatusReplyMessage : ServerMessage
	{
		//	Constant values
		public const UInt32 COMMAND = 14;
		public const UInt16 VERSION = 0;
		
		// Payload sizes
		private const int DYNOVERSION_SIZE = 3;
		private const int CONSUMER_COUNT_SIZE = 4;
		private const int PRODUCER_COUNT_SIZE = 4;
		private const int REGISTRATION_COUNT_SIZE = 4;
		private const int SERVERCONNECTIONS_SIZE = 4;
		
		private const int DYNOVERSION_POS = HEADER_SIZE;
		private const int CONSUMER_COUNT_POS = DYNOVERSION_POS + DYNOVERSION_SIZE;
		private const int PRODUCER_COUNT_POS = CONSUMER_COUNT_POS + CONSUMER_COUNT_SIZE;
		private const int REGISTRATION_POS = PRODUCER_COUNT_POS + PRODUCER_COUNT_SIZE;
		private const int SERVERCONNECTIONS_POS = REGISTRATION_POS + REGISTRATION_COUNT_SIZE;
		/// <summary>
		/// PAYLOAD_SIZE is 3 + 4 * 4 = 19; relative to HEADER_SIZE, the version is at 0, consumers
		/// at 3, producers at 7, registrations at 11 and server connections at 15.
		/// </summary>
		private const int PAYLOAD_SIZE = DYNOVERSION_SIZE + CONSUMER_COUNT_SIZE + PRODUCER_COUNT_SIZE + REGISTRATION_COUNT_SIZE + SERVERCONNECTIONS_SIZE;
		
		#region Constructors
			//	Construct a message from a packet
			public ServerStatusReplyMessage(byte[] buffer, int offset, int length)
			: base(buffer, offset, length)
			{
			}
			//	Construct a "blank" message that will be filled later
			public ServerStatusReplyMessage(byte[] dynoVersion, UInt32 consumerCount, UInt32 producerCount, 
				UInt32 regCount, UInt32 serverCount)
			: base(COMMAND, VERSION, PAYLOAD_SIZE)
			{
				// The fields do not overlap, so the order of these assignments does not affect the
				// result.
				DynoVersion = dynoVersion;
				ConsumerCount = consumerCount;
				ProducerCount = producerCount;
				RegistrationCount = regCount;
				ServerConnections = serverCount;
			}
						#endregion
		#region Public Fields
		
		public byte[] DynoVersion
			{
				get
				{
					// A new array is returned, so changing it does not change the message.
					byte[] temp = new byte[DYNOVERSION_SIZE];
					Array.Copy(data, DYNOVERSION_POS, temp, 0, DYNOVERSION_SIZE);
					return temp;
				}
				set
				{
					// A value shorter than 3 bytes writes only its own bytes; the remaining
					// version bytes stay as they were.
					if (value.Length > DYNOVERSION_SIZE)
						throw new ArgumentException("Array too long", "DynoVersion");
					value.CopyTo(data, DYNOVERSION_POS);
				}
			}
		
		public UInt32 ConsumerCount
			{
				get
				{
					return Parser.GetUInt32(data, CONSUMER_COUNT_POS);
				}
				set
				{
					// Every byte that Parser.GetBytes returns is copied, starting at the field's
					// position.
					byte[] temp = Parser.GetBytes(value);
					temp.CopyTo(data, CONSUMER_COUNT_POS);
				}
			}
			
		public UInt32 ProducerCount
			{
				get
				{
					return Parser.GetUInt32(data, PRODUCER_COUNT_POS);
				}
				set
				{
					byte[] temp = Parser.GetBytes(value);
					temp.CopyTo(data, PRODUCER_COUNT_POS);
				}
			}
		public UInt32 RegistrationCount
			{
				get
				{
					return Parser.GetUInt32(data, REGISTRATION_POS);
				}
				set
				{
					byte[] temp = Parser.GetBytes(value);
					temp.CopyTo(data, REGISTRATION_POS);
				}
			}
		public UInt32 ServerConnections
			{
				get
				{
					return Parser.GetUInt32(data, SERVERCONNECTIONS_POS);
				}
				set
				{
					byte[] temp = Parser.GetBytes(value);
					temp.CopyTo(data, SERVERCONNECTIONS_POS);
				}
			}
		#endregion
			#region Static Methods
			// Test to see if byte array is valid status reply message
			public static bool IsValid(byte[] buffer, int offset, int length)
			{
				// The length must equal the header plus 19 bytes exactly; a longer or shorter
				// buffer is rejected.
				return (length == HEADER_SIZE + PAYLOAD_SIZE)
					&& (GetCommand(buffer, offset, length) == COMMAND)
					&& (GetVersion(buffer, offset, length) == VERSION);
			}
		#endregion
	}
}
