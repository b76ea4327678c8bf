using System;

namespace MiriTor.USBDyno
{
    using Connection;
	using MiriTor.Utilities;

	// This represents a message sent/received by the interface device in USB format.
	// It's principal job is to convert a rx'd set of bytes into a packet
	public class USBMessage
	{
		#region DATA_MEMBERS
		public enum ParseStatus {BadParam=0, BadCheck=1, BadSync=2, InvalidSize=3, MoreData=4, Done=5};
		public const int CAN_PACKET_STD_SIZE = 8;				// Standard CAN packet length
		/// <summary>
		/// The 8 CAN bytes plus a 2-byte CRC make 10 bytes, and pktData is this size.
		/// </summary>
		public const int CAN_PACKET_CRC_SIZE = (CAN_PACKET_STD_SIZE+2);	// CAN Packet length + 2 bytes CRC16
		/// <summary>
		/// Sync and length bytes plus one packet give 12 bytes; the maximum of 22 leaves room for a
		/// second 10-byte block.
		/// </summary>
		public const int CAN_PACKET_MIN_LENGTH = (2+CAN_PACKET_CRC_SIZE);
		public const int CAN_PACKET_MAX_LENGTH = (2+CAN_PACKET_CRC_SIZE+CAN_PACKET_CRC_SIZE);
		private const int MIN_NUM_OF_BYTES = 1;
		private const int MAX_NUM_OF_BYTES = 512;

		private bool pktValid;
		public bool IsPktValid 
		{
			get {return pktValid;}
		}
		
		public DynoCAN_Packet Packet
		{
			// Returns a new packet on each read, or null when the CRC check failed.
			get {return pktValid ? new DynoCAN_Packet(pktData) : null;}
		}
	 	
		private const byte SYNCH = 0xa0;

		// The location of each field in the packet.
		/*
		 --- Data Frame ---
		 ID : 8bit
		 CMD : 8bit
		 Param: 8bit
		 Data 1: 8bit
		 Data 2: 8bit
		 Data 3: 8bit
		 Timestamp low: 8bit
		 Timestamp high: 8bit
		 CRC16 low: 8bit
		 CRC16 high: 8bit

		 ID (1byte) = Sender's ID (4bit) + Receiver's ID (4bit)
		 ID 0x23 => Sender's ID = 0x2, Receiver's ID = 0x3

		 CMD (1byte) = Command/Message type

		 Param (1byte) = defined by CMD

		 CRC is calculated over the first 8 bytes
		*/

		public bool IsFlushResponse()
		{
			return pktValid &&
				pktData[1] == (byte) DynoCAN_Packet.eCmd.DynoStatusResponse &&
				pktData[2] == (byte) DynoCAN_Packet.DynoStatusResponseParam.Flush &&
				pktData[4] == 0xa5 && pktData[5] == 0x55;
		}

		public bool IsDynoTypeResponse()
		{
			return pktValid &&
				pktData[0] == 0x20 &&
				pktData[1] == (byte) DynoCAN_Packet.eCmd.Configuration_Dyno &&
				pktData[2] == (byte) DynoCAN_Packet.Configuration_DynoParam.Type &&
				((pktData[3] & 0x80) == 0);
		}

		//so we can read the packet build up in cvs file...
		public byte Id {get {return pktData[0];}}

		/// <summary>
		/// The high nibble of the ID byte is the sender and the low nibble the receiver, e.g. 0x23
		/// gives source 2, destination 3.
		/// </summary>
		public eDeviceId SourceId {get {return (eDeviceId)((Id >> 4) & 0x0F); }}
		public eDeviceId DestId {get {return (eDeviceId)(Id & 0x0F); }}
		
		public DynoCAN_Packet.eCmd Cmd {get {return (DynoCAN_Packet.eCmd) (pktData[DynoCAN_Packet.CMD_OFFSET]);}}
		
		public byte Param {get {return pktData[2];}}

		// The CAN bus timestamp
		private byte tsl
		{
			get {return pktData[6];}
			set {pktData[6] = value;}
		}

		private byte tsh
		{
			get { return pktData[7]; }
			set { pktData[7] = value; }
		}
		
		public UInt16 Timestamp 
		{
			// Little-endian, e.g. tsl 0x34 and tsh 0x12 give 0x1234.
			get {return (UInt16) ((tsh << 8) + tsl); }
			set
			{	
				tsl = (byte) (value & 0x00ff);
				tsh = (byte) ((value & 0xff00) >> 8);
			}
		}

		// Used by all packets.
		public readonly byte[] pktData = new byte[CAN_PACKET_CRC_SIZE];
		#endregion
		
		public USBMessage(byte[] rxBuffer)
		{			
			pktValid = false;
		
			// Replaces the field initialiser's array, so pktData holds whatever FromWrappedArray
			// returns.
			pktData = DynoCAN_Packet.FromWrappedArray(rxBuffer);
			
			// Get CRC from end of rx'd buffer (highest byte first)
			UInt16 valueCRC = (UInt16)(pktData[9] << 8);
			valueCRC += pktData[8];
			
			// Check CRC
			UInt16 usCRC = CrcCalc.Calculate_CRC16(pktData, CAN_PACKET_STD_SIZE);
			if (valueCRC == usCRC)
			{                
				pktValid = true;
			}
			else
			{
				string msg = string.Format("CRC Error");                
				Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, msg);
			}	
		}
		
		public static ParseStatus Parse(byte[] data, int offset, int length, out USBMessage msg, out int nUsed)
		{
			msg = null;
			nUsed = 0;
            if (length < 1)
            {
                return ParseStatus.BadParam;
            }

			// Look for the start token (which can appear in following bytes)
			int offs = Array.IndexOf(data, SYNCH, offset, length);
            if (offs == -1)
            {
                nUsed = length;
                return ParseStatus.MoreData;
            }

			int size = length - (offs-offset);
			if (size < 2)
			{
				nUsed = offs-offset;
				return ParseStatus.MoreData;
			}

			// The byte after the sync token holds the message length
			int l = data[offs+1];

			// Caution: Sync value can appear in length field
			// Just assume invalid rather than break!
			if (l == 0)
			{
				nUsed = offs-offset+1;
				return ParseStatus.BadSync;
			}

			// Values outside 12..22 are rejected here, so they never reach the copy.
			if (l < CAN_PACKET_MIN_LENGTH || l > CAN_PACKET_MAX_LENGTH)            
			{
				nUsed = offs-offset+1;
				return ParseStatus.InvalidSize;
			}

			// Check for insufficient data...
			if (l > size) 
				return ParseStatus.MoreData;

            // Copy (and discard) the sync count and length...
            // And decode the result...
			byte[] msgData = new byte[l-2];
			Array.Copy(data, offs+2, msgData, 0, l-2);
			msg = new USBMessage(msgData);
			// On a CRC failure only up to the sync byte is consumed, so a sync byte inside the
			// rejected bytes can start the next parse.
			nUsed = msg.pktValid ? (offs-offset+l) : (offs-offset+1);
			return ParseStatus.Done;
		}

		public static ParseStatus Parse(byte[] data, out USBMessage msg,  out int nUsed)
		{
			return Parse(data, 0, data.Length, out msg, out nUsed);
		}
		
	}
}
