using System;
using System.Text;

using MiriTor.Utilities;

namespace MiriTor.DynoServer
{
	/// <summary>
	/// Message send to respond to broadcast UDP Server launch message
	/// with information about launched server.
	/// </summary>
	/// <remarks>
	///   UDPPAYLOAD_SERVER_FOUND
	///   byte[]  identifier    - UTF8 encoded
	///   byte[3] DynoVersion
	///   UINT32  Server connections
	///   UINT32  Runtime             //  In seconds 
	///   byte    Heartbeat mode      //  0 - Slow = 90 seconds, 1 - Fast 10 seconds
	///   UINT32  IP on server       
	/// </remarks>
	public class ServerAvailableReplyMessage : ServerMessage
	{
		#region Constants
			public const UInt32 COMMAND = 16;
			/// <summary>
			/// This is the only message here at version 1; IsValid rejects version 0 replies.
			/// </summary>
			public const UInt16 VERSION = 1;

			private const int IDENTIFIER_SIZE = 32;
			private const int DYNOVERSION_SIZE = 3;
			private const int SERVERCONNECTIONS_SIZE = 4;
			private const int RUNTIME_SIZE = 4;
			private const int HEARTBEAT_SIZE = 1;
			private const int IPADDRESS_SIZE = 4;
			
			private const int IDENTIFIER_POS = HEADER_SIZE;
			private const int DYNOVERSION_POS = IDENTIFIER_POS + IDENTIFIER_SIZE;
			private const int SERVERCONNECTIONS_POS = DYNOVERSION_POS + DYNOVERSION_SIZE;
			private const int RUNTIME_POS = SERVERCONNECTIONS_POS + SERVERCONNECTIONS_SIZE;
			private const int HEARTBEAT_POS = RUNTIME_POS + RUNTIME_SIZE;
			private const int IPADDRESS_POS = HEARTBEAT_POS + HEARTBEAT_SIZE;
			/// <summary>
			/// Worked size: 32 + 3 + 4 + 4 + 1 + 4 = 48 payload bytes.
			/// </summary>
			private const int PAYLOAD_SIZE = IDENTIFIER_SIZE + DYNOVERSION_SIZE + SERVERCONNECTIONS_SIZE + RUNTIME_SIZE + HEARTBEAT_SIZE + IPADDRESS_SIZE;
		#endregion
		
		/// <summary>
		/// The constructor always writes this value, so replies built here advertise a heartbeat
		/// mode of 1.
		/// </summary>
		private readonly Byte heartbeat = 1;	//	always send fast heartbeats
		
		public ServerAvailableReplyMessage(byte[] buffer, int offset, int length) : base(buffer, offset, length)
		{
		}
		
		public ServerAvailableReplyMessage (string identifier, byte[] dynoVersion, int connectionCount, UInt32 runtime, UInt32 ServerIPAddrees)
			: base(COMMAND, VERSION, PAYLOAD_SIZE)
		{
			Identifier = identifier;
			DynoVersion = dynoVersion;
			ConnectionCount = connectionCount;
			Runtime = runtime;
			Heartbeat = heartbeat;
			IpAddress = ServerIPAddrees;
		}

		#region Public Methods
			public string Identifier
			{
				get
				{
					return System.Text.UTF8Encoding.UTF8.GetString(data, IDENTIFIER_POS, IDENTIFIER_SIZE).TrimEnd(zeroCharArray);
				}
				protected set
				{	//	the trick throw away string trailing '0'
					byte[] temp = System.Text.UTF8Encoding.UTF8.GetBytes (value);
					if (temp.Length > IDENTIFIER_SIZE)
						throw new ArgumentException("Identifier too long");
					// The field is cleared first so a shorter identifier leaves NUL padding, which
					// the getter trims.
					if (temp.Length < IDENTIFIER_SIZE)
						Array.Clear(data, IDENTIFIER_POS, IDENTIFIER_SIZE);
					temp.CopyTo(data, IDENTIFIER_POS);
				}
			}
			
			public byte[] DynoVersion
			{
				get
				{
					byte[] temp = new byte[DYNOVERSION_SIZE];
					Array.Copy(data, DYNOVERSION_POS, temp, 0, DYNOVERSION_SIZE);
					return temp;
				}
				set
				{
					if (value.Length > DYNOVERSION_SIZE)
						throw new ArgumentException("Array too long", "DynoVersion");
					value.CopyTo(data, DYNOVERSION_POS);
				}
			}
			
			//	Count of IP connections to UDP data server
			public Int32 ConnectionCount
			{
				get
				{
					// The setter writes 4 bytes and the getter reads all 4 of them.
					return (Int32)Parser.GetUInt32(data, SERVERCONNECTIONS_POS);
				}
				set
				{
					byte[] temp = Parser.GetBytes((UInt32)value);
					temp.CopyTo(data, SERVERCONNECTIONS_POS);
				}
			}
			
			//	Time server has been runnning
			public UInt32 Runtime
			{
				get
				{
					return Parser.GetUInt32(data, RUNTIME_POS);
				}
				set
				{
					byte[] temp = Parser.GetBytes(value);
					temp.CopyTo(data, RUNTIME_POS);
				}
			}
			
			//	Client heartbeat speed
			public byte Heartbeat
			{
				get
				{
					return data[HEARTBEAT_POS];
				}
				set
				{
					data[HEARTBEAT_POS] = value;
				}
			}
			
			//	IP address of the TCP Dyno Server
			public UInt32 IpAddress
			{
				get
				{
					return Parser.GetUInt32(data, IPADDRESS_POS);
				}
				set
				{
					byte[] temp = Parser.GetBytes(value);
					temp.CopyTo(data, IPADDRESS_POS);
				}
			}
		#endregion
		#region Static Methods
			// Test to see if byte array is valid server available reply message
			public static bool IsValid(byte[] buffer, int offset, int length)
			{
				return (length == HEADER_SIZE + PAYLOAD_SIZE)
					&& (GetCommand(buffer, offset, length) == COMMAND)
					&& (GetVersion(buffer, offset, length) == VERSION);
			}
		#endregion
	}
}
