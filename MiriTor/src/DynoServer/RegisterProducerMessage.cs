/*
 * Encodes and decodes a fixed-size message that registers a producer: a 2-byte length field
 * followed by an 11-byte producer id made of generation (1 byte), serial (8 bytes) and type (2
 * bytes). The building constructor fills the id through the property setters, which write straight
 * into the inherited data buffer, then stores ID_SIZE in the length field. The getters read back
 * from the same buffer, and the array-valued ones return fresh copies. IsValid accepts a buffer
 * only when its length, command, version and length field all match exactly.
 */
using System;
using System.Text;
using MiriTor.DynoServer;
using MiriTor.Utilities;

namespace MiriTor.DynoServer
{

	// REGISTER_PRODUCER message
	public class RegisterProducerMessage : ServerMessage
	{
		#region Constants
			private const uint COMMAND = 3;
			private const ushort VERSION = 0;

			// Payload sizes
			private const ushort LENGTH_SIZE = 2;
			private const ushort GENERATION_SIZE = 1;
			private const ushort SERIAL_SIZE = 8;
			private const ushort TYPE_SIZE = 2;
			private const ushort ID_SIZE = GENERATION_SIZE + SERIAL_SIZE + TYPE_SIZE;
			/// <summary>
			/// PAYLOAD_SIZE is 2 + 11 = 13; the length field is at HEADER_SIZE, the generation at
			/// +2, the serial at +3 and the type at +11.
			/// </summary>
			private const ushort PAYLOAD_SIZE = LENGTH_SIZE + ID_SIZE;
			
			// Payload field positions
			private const int LENGTH_POS = HEADER_SIZE;
			private const int GENERATION_POS = LENGTH_POS + LENGTH_SIZE;
			private const int SERIAL_POS = GENERATION_POS + GENERATION_SIZE;
			private const int TYPE_POS = SERIAL_POS + SERIAL_SIZE;
			
			/// <summary>
			/// The ASCII space byte, used to pad short serials.
			/// </summary>
			private static readonly byte serialFill = Encoding.ASCII.GetBytes(" ")[0];
		#endregion
		#region Constructors
			// Construct a message from a packet
			public RegisterProducerMessage(byte[] buffer, int offset, int length)
			: base(buffer, offset, length)
			{
			}

			// Construct a "blank" message that will be filled later
			public RegisterProducerMessage(ushort producerType, byte generation, byte[] serial ) : base(COMMAND, VERSION, PAYLOAD_SIZE)
			{
				ProducerType = producerType;
				ProducerGeneration = generation;
				ProducerSerial = serial;
				// The length field always holds 11, the same value IsValid requires.
				byte[] b = Parser.GetBytes(ID_SIZE);
				b.CopyTo(data, LENGTH_POS);
			}
		#endregion
		#region Properties
			// Producer identifier data (generation, serial and type)
			public byte[] ProducerId
			{
				get
				{
					byte[] b = new byte[ID_SIZE];
					// The 11 bytes are copied from the generation onward, so the result holds
					// generation, serial and type in wire order.
					Array.Copy(data, GENERATION_POS, b, 0, ID_SIZE);
					
					return b;
				}
			

			}
			public byte ProducerGeneration
			{
				get
				{
					return data[GENERATION_POS];
				}
				set
				{
					data[GENERATION_POS] = value;
				}
			}
			public byte[] ProducerSerial
			{
				get
				{
					byte[] b = new byte[SERIAL_SIZE];
					Array.Copy(data, SERIAL_POS, b, 0, SERIAL_SIZE);
					
					return b;
				}
				set
				{
					if ( value.Length > SERIAL_SIZE )
						throw new ArgumentException("Array too long", "serial");

					// A serial longer than 8 bytes throws; a shorter one is copied and the rest is
					// space-filled, so a 5-byte serial leaves bytes 5 to 7 as spaces.
					value.CopyTo(data, SERIAL_POS);
					// If string is shorter than field, pad with blanks
					for ( int i = value.Length; i < SERIAL_SIZE; ++i )
						data[SERIAL_POS + i] = serialFill;
				}
			}
			public ushort ProducerType
			{
				get
				{
					return Parser.GetUInt16(data, TYPE_POS);
				}
				set
				{
					byte[] b = Parser.GetBytes(value);
					b.CopyTo(data, TYPE_POS);
				}
			}
		#endregion
		#region Static Methods
			// Test to see if byte array is valid register producer message
			public static bool IsValid(byte[] buffer, int offset, int length)
			{
				// Requiring exact equality means a buffer with trailing bytes is rejected.
				return (length == HEADER_SIZE + PAYLOAD_SIZE)
					&& (GetCommand(buffer, offset, length) == COMMAND)
					&& (GetVersion(buffer, offset, length) == VERSION)
					&& (Parser.GetUInt16(buffer, offset + LENGTH_POS) == ID_SIZE );
			}
		#endregion
	}
}
