/*
 * Encodes and decodes a message carrying a list of fixed-size field records: each record is a
 * 16-bit id, one type byte and a 32-bit float, written and read little-endian through Parser's _LE
 * helpers. To build a message from values, the constructor first has CalcSize give the base class
 * the payload size, then SetData writes the records one after another into the inherited data
 * buffer, starting at DATA_POS. To read a received message, IsValid checks its length, command,
 * version and record layout, and GetField then decodes record n directly at its computed position.
 */
using System;

using MiriTor.Utilities;

namespace MiriTor.DynoServer
{
	// FIELD_DATA message
	public class FieldDataMessage : ServerMessage
	{
		/// <summary>
		/// One decoded record; Type is copied byte for byte and is not interpreted here.
		/// </summary>
		public struct FieldValue
		{
			public UInt16 Id;
			public byte Type;
			public Single Value;
		}

		#region Constants
			public const UInt32 COMMAND = 8;
			public const UInt16 VERSION = 0;
		#endregion

		#region Private Constants
			private const int DATA_POS = 6;
			
			// Field data offsets and size
			private const int ID_OFFSET = 0;
			private const int ID_SIZE = 2;
			private const int TYPE_OFFSET = ID_OFFSET + ID_SIZE;
			private const int TYPE_SIZE = 1;
			private const int VALUE_OFFSET = TYPE_OFFSET + TYPE_SIZE;
			private const int VALUE_SIZE = 4;
			/// <summary>
			/// FIELD_SIZE is 2 + 1 + 4 = 7, so within a record the id sits at 0, the type at 2 and
			/// the value at 3.
			/// </summary>
			private const int FIELD_SIZE = ID_SIZE + TYPE_SIZE + VALUE_SIZE;
			
		#endregion

		#region Private Fields
			private readonly Int32 nFields;
		#endregion
		
		#region Private Methods
			private static bool ValidateList(byte[] buffer, int offset, int length)
			{
				// The length past DATA_POS must be a positive whole number of records: 20 gives n
				// = 2 and 6 + 14 = 20, so it is valid; 22 also gives n = 2 but 20 != 22, so it
				// fails; anything under 13 gives n = 0 and fails.
				int n = ((length - DATA_POS) / FIELD_SIZE);
				
				return ( n > 0 && length == DATA_POS + n * FIELD_SIZE);
			}
		#endregion

		#region Contructors
			// Construct a message from a packet
			public FieldDataMessage(byte[] buffer, int offset, int length) : base(buffer, offset, length)
			{
				nFields = ( length / FIELD_SIZE );
			}

			//	Payload size for a count of field data items
			private static Int32 CalcSize(FieldValue[] fields, Int32 nFields)
			{
				// Zero records is allowed and yields a zero payload; 3 records yield 21 bytes.
				if ( nFields < 0 || nFields > fields.Length )
					throw new ArgumentOutOfRangeException();
				
				return nFields * FIELD_SIZE;
			}
			private void SetData(FieldValue[] fields, Int32 nFields)
			{
				if ( nFields < 0 || nFields > fields.Length )
					throw new ArgumentOutOfRangeException();
				
				Int32 pos = DATA_POS;
				for ( Int32 i = 0; i < nFields; ++i )
				{
					Byte[] b = Parser.GetBytes_LE(fields[i].Id);
					Array.Copy(b, 0, data, pos, ID_SIZE);
					data[pos + TYPE_OFFSET] = fields[i].Type;
					b = Parser.GetBytes_LE(fields[i].Value);
					Array.Copy(b, 0, data, pos + VALUE_OFFSET, VALUE_SIZE);
					// Each pass writes one 7-byte record, with the id at pos, the type at pos + 2
					// and the float at pos + 3.
					pos += FIELD_SIZE;
				}
			}
			
			// Construct a message from a number of field data items (and shrink array to just what we need)
			public FieldDataMessage(FieldValue[] fields, Int32 nFields) : base(COMMAND, VERSION, CalcSize(fields, nFields))
			{
				// By now the base constructor has sized data from CalcSize, so SetData can write
				// every record without growing the buffer.
				this.nFields = nFields;
				SetData(fields, nFields);
			}

			public FieldDataMessage(FieldValue[] fields) : this(fields, fields.Length)
			{
			}
		#endregion

		#region Public Methods
			public FieldValue GetField(int n)
			{
				if ( n < 0 || n > nFields)
					throw new ArgumentOutOfRangeException();
				// Record n starts at DATA_POS + 7n; for example, n = 2 starts at 20.
				int pos = DATA_POS + n * FIELD_SIZE;
				FieldValue f;
				f.Id = Parser.GetUInt16_LE(data, pos);
				f.Type = data[pos + TYPE_OFFSET];
				f.Value = Parser.GetFloat32_LE(data, pos + VALUE_OFFSET);
				
				return f;
			}

			public int FieldCount
			{
				get
				{
					return nFields;
				}
			}

			// Test to see if byte array is valid field data message
			public static bool IsValid(byte[] buffer, int offset, int length)
			{
				// The && chain short-circuits, so ValidateList runs only after the length, command
				// and version checks pass.
				return ( length >= ServerMessage.HEADER_SIZE + FIELD_SIZE )
					&& ( GetCommand(buffer, offset, length) == COMMAND )
					&& ( GetVersion(buffer, offset, length) == VERSION )
					&& ValidateList(buffer, offset, length);
			}
		#endregion
	}
}
