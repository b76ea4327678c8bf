using System;
using System.Text;

using MiriTor.Utilities;

namespace MiriTor.DynoServer
{
	// PRODUCER_LIST_REPLY message
	public class ProducerListReplyMessage : ServerMessage
	{
		// Public structure that represents registered producer
		public struct ProducerData
		{
			public UInt16 Handle;
			public byte[] ID;
			public byte Generation;
			public string Serial;
			public UInt16 DynoType;
			public string IDString;
			public bool HasController;
		}

		#region Constants
			// Constant values
			public const UInt32 COMMAND = 5;
			public const UInt16 VERSION = 0;
			
			// Payload sizes
			private const int COUNT_POS = HEADER_SIZE;
			private const int COUNT_SIZE = 2;
			private const int DATA_POS = COUNT_POS + COUNT_SIZE;

			// Producer data offsets and size
			private const int HANDLE_OFFSET = 0;
			private const int HANDLE_SIZE = 2;
			private const int IDLENGTH_OFFSET = HANDLE_OFFSET + HANDLE_SIZE;
			private const int IDLENGTH_SIZE = 2;
			private const int ID_OFFSET = IDLENGTH_OFFSET + IDLENGTH_SIZE;
			/// <summary>
			/// ID_SIZE is declared further down; const fields may reference each other in any
			/// order.
			/// </summary>
			private const int ID_STRING_OFFSET = ID_OFFSET + ID_SIZE;
			private const int ID_STRING_SIZE = 32;
			private const int HASCON_SIZE = 1;
			/// <summary>
			/// BASE_SIZE omits the id bytes because their length is carried per entry: 2 + 2 + 32 +
			/// 1 = 37, so with an 11-byte id each entry is 48 bytes.
			/// </summary>
			private const int BASE_SIZE = HANDLE_SIZE + IDLENGTH_SIZE + ID_STRING_SIZE + HASCON_SIZE;
			// ID sizes
			private const int ID_GENERATION_SIZE = 1;
			private const int ID_SERIAL_SIZE = 8;
			private const int ID_DYNOTYPE_SIZE = 2;
			private const int ID_SIZE = ID_GENERATION_SIZE + ID_SERIAL_SIZE + ID_DYNOTYPE_SIZE;
		#endregion

		#region Private Fields
			private readonly int nProducers;
		#endregion

		#region Private Utility Methods
			/// <summary>
			/// Walks entries using each entry's own id length and accepts the message only if the
			/// last entry ends exactly at the buffer end; any id length other than 11 fails.
			/// </summary>
			private static bool ValidateList(byte[] buffer, int offset, int length)
			{
				
				int prodCount = Parser.GetUInt16(buffer, offset + COUNT_POS);
				int pos = offset + DATA_POS;
				int lastPos = offset + length;
				// Iterate through producer data
				for ( int i = 0; i < prodCount; ++i )
				{
					// Make sure the header fits
					if ( pos + HANDLE_SIZE + IDLENGTH_SIZE > lastPos )
						return false;
					
					// Make sure id length is correct
					int idlength = Parser.GetUInt16(buffer, pos + HANDLE_SIZE);
					if (idlength != ID_SIZE)
						return false; 
					
					// Done with element, move to next
					pos += BASE_SIZE + idlength;
				}
				// Message is only valid if we parsed it in full
				return ( pos == lastPos );
				
			}
		#endregion
		#region Constructors
			// Construct a message from a packet
			public ProducerListReplyMessage(byte[] buffer, int offset, int length)
			: base(buffer, offset, length)
			{
				nProducers = Parser.GetUInt16(buffer, offset + COUNT_POS);
			}
			
			// Construct a message from a max count of producer data items
			private static int CalcSize(ProducerData[] producers, int nProd)
			{
				if ( nProd < 0 || nProd > producers.Length)
					throw new ArgumentOutOfRangeException();
				// Worked size: two producers give 2 + 2 * 48 = 98 payload bytes.
				return COUNT_SIZE + nProd * ( BASE_SIZE + ID_SIZE );
			}
			private void SetProducerData(ProducerData[] producers, int nProd)
			{
				if ( nProd < 0 || nProd > producers.Length)
					throw new ArgumentOutOfRangeException();
				
				// The count is written as 16 bits, so the loop below assumes nProd fits in a
				// UInt16.
				byte[] b = Parser.GetBytes((UInt16)nProd);
				Array.Copy(b, 0, data, COUNT_POS, COUNT_SIZE);
				
				int pos = DATA_POS;
				for ( int i = 0; i < nProd; ++i )
				{
					b = Parser.GetBytes(producers[i].Handle);
					Array.Copy(b, 0, data, pos, HANDLE_SIZE);
					b = Parser.GetBytes((UInt16)ID_SIZE);
					Array.Copy(b, 0, data, pos + IDLENGTH_OFFSET, IDLENGTH_SIZE);
					Array.Copy(producers[i].ID, 0, data, pos + ID_OFFSET, ID_SIZE);
					// The limit is on UTF-8 bytes, so multi-byte characters reduce how many
					// characters fit in the 32 bytes.
					b = System.Text.Encoding.UTF8.GetBytes(producers[i].IDString);
					if ( b.Length > ID_STRING_SIZE )
						throw new ArgumentException("Identifier too long");
					// If string is shorter than field, pad with NUL
					if ( b.Length < ID_STRING_SIZE )
						Array.Clear(data, pos + ID_STRING_OFFSET, ID_STRING_SIZE);   
					b.CopyTo(data, pos + ID_STRING_OFFSET);
					data[pos + ID_STRING_OFFSET + ID_STRING_SIZE] = (byte)( producers[i].HasController ? 1 : 0 );
					pos += BASE_SIZE + ID_SIZE;
				}
			}
			
			// Construct a message from a number of producer data items (and shrink array to just what we need)
			public ProducerListReplyMessage(ProducerData[] producers, int nProd) : base(COMMAND, VERSION, CalcSize(producers, nProd))
			{
				nProducers = nProd;
				SetProducerData(producers, nProducers);
			}

			// Construct a message from array of producer data elements
			public ProducerListReplyMessage(ProducerData[] producers) : this(producers, producers.Length)
			{
			}
		#endregion

		#region Public Methods
			// Get a specific producer list item
			public ProducerData GetProducer(int n)
			{
				// The upper bound admits n equal to nProducers, one past the last entry.
				if ( n < 0 || n > nProducers )
					throw new ArgumentOutOfRangeException();
				int pos = DATA_POS;
				// Skip past preceding items in list
				for ( int i = 0; i < n; ++i )
				{
					int idSize = Parser.GetUInt16(data, pos + IDLENGTH_OFFSET);
					pos += BASE_SIZE + idSize;
				}
				// Now we're at the item we want
				ProducerData p = new ProducerData();
				p.Handle = Parser.GetUInt16(data, pos + HANDLE_OFFSET);
				int IDLength = Parser.GetUInt16(data, pos + IDLENGTH_OFFSET);

				if ( IDLength != ID_SIZE )
					throw new System.ApplicationException("Bad message format");
				p.ID = new byte[IDLength];
				Array.Copy(data, pos + ID_OFFSET, p.ID, 0, IDLength);
				p.Generation = data[pos + ID_OFFSET];
				// The serial is trimmed of NULs only; space padding, as RegisterProducerMessage
				// writes it, stays in the string.
				p.Serial = Encoding.ASCII.GetString(data, pos + ID_OFFSET + ID_GENERATION_SIZE, ID_SERIAL_SIZE).TrimEnd(zeroCharArray);
				p.DynoType = Parser.GetUInt16(data, pos + ID_OFFSET + ID_GENERATION_SIZE + ID_SERIAL_SIZE);
				// Chop off trailing NUL characters from ID string
				p.IDString = Encoding.UTF8.GetString(data, pos + ID_OFFSET + IDLength, ID_STRING_SIZE).TrimEnd(zeroCharArray);
				// HASCON follows the 32-byte identifier; any nonzero byte means true.
				Byte b = data[pos + IDLENGTH_SIZE + HANDLE_SIZE + IDLength + ID_STRING_SIZE];
				p.HasController = ( b != 0 ? true : false);
				
				return p;
			}

			// Turn payload into a producer data array
			public ProducerData[] GetProducers()
			{
				ProducerData[] a = new ProducerData[nProducers];
				for ( int i = 0; i < nProducers; ++i )
					a[i] = GetProducer(i);
				
				return a;
			}

			public int ProducerCount
			{
				get
				{
					return nProducers;
				}
			}

			// Test to see if byte array is valid producer list message
			public static bool IsValid(byte[] buffer, int offset, int length)
			{
				return ( length >= HEADER_SIZE + COUNT_SIZE )
					&& ( GetCommand(buffer, offset, length) == COMMAND )
					&& ( GetVersion(buffer, offset, length) == VERSION )
					&& ValidateList(buffer, offset, length);
			}
		#endregion
	}
}
