using System;

using MiriTor.Connection;
using MiriTor.Utilities;

namespace MiriTor.DynoServer
{
	// REGISTER_CONSUMER_REPLY message
	public class RegisterConsumerReplyMessage : ServerMessage
	{
		// Public structure that represents producer data
		public struct ProducerData
		{
			public UInt16 Handle;
			public byte ConnectStatus;
		}

		#region Constants
			// Constant values
			public const UInt32 COMMAND = 7;
			public const UInt16 VERSION = 0;
			
			// Payload sizes
			private const int COUNT_POS = HEADER_SIZE;
			private const int COUNT_SIZE = 2;
			private const int DATA_POS = COUNT_POS + COUNT_SIZE;

			// Producer data offsets and size
			private const int HANDLE_OFFSET = 0;
			private const int HANDLE_SIZE = 2;
			private const int STATUS_OFFSET = HANDLE_OFFSET + HANDLE_SIZE;
			private const int STATUS_SIZE = 1;
			/// <summary>
			/// Each entry is 3 bytes, so a reply for four producers has a payload of 2 + 4 * 3 = 14
			/// bytes.
			/// </summary>
			private const int PRODUCER_SIZE = HANDLE_SIZE + STATUS_SIZE;
		#endregion

		#region Private Fields
			private readonly int nProducers;
		#endregion

		#region Private Utility Methods
			private static bool ValidateList(byte[] buffer, int offset, int length)
			{
				// Validate message size
				int prodCount = Parser.GetUInt16(buffer, offset + COUNT_POS);
				// The size is computed from the count alone, so an exact length match is the only
				// structural check.
				int length1 = DATA_POS + prodCount * PRODUCER_SIZE;
				
				return (length1 == length );
			}
		#endregion

		#region Constructors
			// Construct a message from a packet
			public RegisterConsumerReplyMessage(byte[] buffer, int offset, int length) : base(buffer, offset, length)
			{
				// The count is read from the stored data at COUNT_POS, not from buffer plus
				// offset.
				nProducers = Parser.GetUInt16(data, COUNT_POS);
			}

			private static int CalcSize(ProducerData[] producers, int nProd)
			{
				if ( nProd < 0 || nProd > producers.Length )
					throw new ArgumentOutOfRangeException();
				
				return COUNT_SIZE + nProd * PRODUCER_SIZE;
			}
			private void SetProducerData(ProducerData[] producers, int nProd)
			{
				if ( nProd < 0 || nProd > producers.Length )
					throw new ArgumentOutOfRangeException();
				
				// The count is written as 16 bits, so the loop below assumes nProd fits in a
				// UInt16.
				Byte[] b = Parser.GetBytes((UInt16)nProd);
				Array.Copy(b, 0, data, COUNT_POS, COUNT_SIZE);
				int pos = DATA_POS;
				for ( int i = 0; i < nProd; ++i )
				{
					b = Parser.GetBytes(producers[i].Handle);
					Array.Copy(b, 0, data, pos, HANDLE_SIZE);
					data[pos + STATUS_OFFSET] = (byte)producers[i].ConnectStatus;

					pos += PRODUCER_SIZE;
				}
			}
			
			// Construct a message from a number of producer data items (and shrink array to just what we need)
			public RegisterConsumerReplyMessage(ProducerData[] producers, int nProd) : base(COMMAND, VERSION, CalcSize(producers, nProd))
			{
				nProducers = nProd;
				SetProducerData(producers, nProducers);
			}

			// Construct a message from array of handle data elements
			public RegisterConsumerReplyMessage(ProducerData[] producers) : this(producers, producers.Length)
			{
			}
		#endregion

		#region Public Methods
			public ProducerData GetProducer(int n)
			{
				// The upper bound admits n equal to nProducers, one past the last entry.
				if ( n < 0 || n > nProducers)
					throw new ArgumentOutOfRangeException();
				
				int pos = DATA_POS + n * PRODUCER_SIZE;
				ProducerData p = new ProducerData();
				p.Handle = Parser.GetUInt16(data, pos);
				p.ConnectStatus = data[pos + STATUS_OFFSET];
				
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

			// Test to see if byte array is valid register consumer reply message
			public static bool IsValid(byte[] buffer, int offset, int length)
			{
				// A zero count with no entries is valid and yields an empty producer list.
				return ( length >= HEADER_SIZE + COUNT_SIZE )
					&& ( GetCommand(buffer, offset, length) == COMMAND )
					&& ( GetVersion(buffer, offset, length) == VERSION )
					&& ValidateList(buffer, offset, length);
			}
		#endregion
	}
}
