using System;

namespace MiriTor.GasAnalyzer
{
	/// <summary>
	/// Message sent by gas analyzer subsystem or sent to gas analyzer.
	/// </summary>
	public class GasMessage
	{
        // The minimum number of bytes required for a valid message.
        private const Int32 MIN_NUM_OF_BYTES = 4;

        // The maximum number of bytes that can be in a valid message.
        private const Int32 MAX_NUM_OF_BYTES = 100;

        // The maximum response value
        private const Int32 MAX_RESP_VALUE = 16;

        // Acknowledge character starting a valid response.
        private const Byte ACK = 0x06;

        // Negative acknowledge character starting a rejected response.
        private const Byte NAK = 0x15;

		// The network id for the gas analyzer.
		public  const Byte GAS_ANALYZER_ID				= 0x10;

		// The network id for the gas analyzer subsystem.
		public  const Byte GAS_SUBSYSTEM_ID				= 0x80;

		// The on/off command for the pump.
		public  const Byte PUMP_ON_OFF					= 0x01;

		// Command to get the status of the gas analyzer
		public const Byte GAS_CMD_SYSTEM_STATUS				= 0x01;

		// Command to reset the calibration span gas points
		public const Byte GAS_CMD_RESET_SPAN				= 0x22;

		// Command to start a calibration
		public const Byte GAS_CMD_CALIBRATE					= 0xA2;

		// Command to turn the pump on/off
		public const Byte GAS_CMD_PUMP_ONOFF				= 0xA5;

		// Command to get the status of the gas analyzer subsystem
		public const Byte GAS_CMD_SUBSYSTEM_STATUS			= 0xAA;

		// Command to reset the gas analyzer subsystem
		public const Byte GAS_CMD_RESET						= 0xAB;

		// Command to start sending data packets from analyzer.
		public const Byte GAS_CMD_START_DATA				= 0xBC;

		// Command to stop sending data packets from analyzer.
		public const Byte GAS_CMD_STOP_DATA					= 0xBD;

		// Analyzer is active.
		public const UInt16 GAS_STATUS_ACTIVE				= 0x0001;

		// Analyzer is warming up.
		public const UInt16 GAS_STATUS_WARMING				= 0x0002;

		// Analyzer is getting zeroed.
		public const UInt16 GAS_STATUS_ZEROING				= 0x0004;

		// Analyzer is running.
		public const UInt16 GAS_STATUS_RUNNING				= 0x0008;

		// Analyzer requested zeroing.
		public const UInt16 GAS_STATUS_REQ_ZEROING			= 0x0010;

		// Pump is on.
		public const UInt16 GAS_STATUS_PUMPON				= 0x0020;

		// Subystem communications lost.
		public const UInt16 GAS_STATUS_LOST_COMMS			= 0x0040;

		// Low flow detected.
		public const UInt16 GAS_STATUS_LOW_FLOW				= 0x0080;

		// Critical temperature detected.
		public const UInt16 GAS_STATUS_CHECK_TEMP			= 0x0100;

		// Critical pressure detected.
		public const UInt16 GAS_STATUS_CHECK_PRESSURE		= 0x0200;

		// Analyzer gas monitors invalid.
		public const UInt16 GAS_STATUS_CHECK_GASES			= 0x0400;

		// Subsystem is in fault state.
		public const UInt16 GAS_STATUS_SUBSYSTEM_FAULT		= 0x0800;

		// Analyzer zero failed.
		public const UInt16 GAS_STATUS_ZERO_FAIL			= 0x1000;

		// Analyzer span calibration failed.
		public const UInt16 GAS_STATUS_SPAN_FAIL			= 0x2000;

		// Analyzer leak test failed.
		public const UInt16 GAS_STATUS_LEAK_TEST_FAIL		= 0x4000;

		// System fault detected.
		public const UInt16 GAS_STATUS_SYSTEM_FAULT			= 0x8000;

        // The parse status for the message.
        public enum ParseStatus
        {
            /// <summary>
            /// The message is invalid.
            /// </summary>
            InvalidSize = 0,

            /// <summary>
            /// The message has invalid crc.
            /// </summary>
            BadCrc,

            /// <summary>
            /// The message has invalid start character.
            /// </summary>
            BadSynch,

            /// <summary>
            /// Need more data.
            /// </summary>
            MoreData,

            /// <summary>
            /// The message is a nack.
            /// </summary>
            Nack,

            /// <summary>
            /// Message is done parsing.
            /// </summary>
            Done
        }

        /// <summary>
        /// The message.
        /// </summary>
        public Byte[] data = new Byte[MAX_RESP_VALUE];

        /// <summary>
        /// Creates a new message.
        /// </summary>
        public GasMessage()
		{
		}

        /// <summary>
        /// Parse messages from the received buffer.
        /// </summary>
        /// <param name="data">An array of data.</param>
        /// <param name="length">Number of bytes to parse.</param>
        /// <param name="offset">Offset within array to begin.</param>
        /// <param name="msg">An array of data to be filled in.</param>
        /// <param name="nUsed">A count of the number of bytes taken from the buffer to 
        /// form this message.</param>
        /// <returns>An indication of how the parse went.</returns>
        public static ParseStatus Parse(Byte[] data, Int32 offset, Int32 length, out Byte[] msg, out Int32 nUsed)
		{
			// Both outputs start as null and zero, so every early return other than a complete
			// reply leaves nothing for the caller to consume.
			msg = null;
			nUsed = 0;
			Int32 i = 0;
			Int32 dataLen = 0;
			Int32 cmdIndex = -1;
			Int32 endIndex = 0;
			Int32 remain = 0;

			// Fewer than four bytes cannot hold an acknowledge byte, command, length and checksum,
			// so the caller should wait for more data.
			if (length < MIN_NUM_OF_BYTES)
			{
				return ParseStatus.MoreData;
			}

			// A window larger than 100 bytes is rejected outright without scanning.
			if (length > MAX_NUM_OF_BYTES)
			{
				return ParseStatus.InvalidSize;
			}

            try
            {
                // An acknowledge byte anywhere in the window wins over a negative acknowledge. If
                // the offset and length do not fit the array, the exception is swallowed and
                // cmdIndex stays -1, so parsing falls through to the NAK search.
                cmdIndex = Array.IndexOf<Byte>(data, ACK, offset, length);
            }
            catch { }

			if (cmdIndex == -1)
			{
				cmdIndex = Array.IndexOf<Byte>(data, NAK, offset, length);

				if (cmdIndex != -1)
				{
					if ((cmdIndex - offset) + 5 > length)
					{
						return ParseStatus.MoreData;
					}

					// A rejected reply is taken as five bytes starting at the NAK. nUsed also
					// counts any bytes skipped before it, so the caller drops that leading data
					// together with the reply.
					nUsed = (cmdIndex - offset) + 5;
					msg = new Byte[5];

					for (i = 0; i < 5; i++)
					{
						msg[i] = data[cmdIndex + i];
					}

					return ParseStatus.Nack;
				}

				return ParseStatus.MoreData;
			}

			// The command byte after the acknowledge byte must be present before it can be
			// switched on.
			if (length - (cmdIndex - offset) < 2)
			{
				return ParseStatus.MoreData;
			}

			//Next byte is the command identifier.
            Byte cmdId = data[cmdIndex + 1];

			switch (cmdId)
			{
				// Get status
				case GAS_CMD_SYSTEM_STATUS:
					dataLen = 14;
					break;

				case GAS_CMD_CALIBRATE:
					dataLen = 4;
					break;

				// Get status
				case GAS_CMD_SUBSYSTEM_STATUS:
					dataLen = 10;
					break;

				// Get data
				case GAS_CMD_START_DATA:
					dataLen = 17;
					break;

				case GAS_CMD_RESET:
				case GAS_CMD_PUMP_ONOFF:
				case GAS_CMD_STOP_DATA:
					dataLen = 4;
					break;

				default:
					// Consuming up to and including the acknowledge byte lets the next call search
					// past this unrecognised frame.
					nUsed = (cmdIndex - offset) + 1;
					return ParseStatus.BadSynch;
			}

			remain = length - (cmdIndex - offset);

			// dataLen is the smallest frame expected for each command, at least four bytes.
			// Checking it first also guarantees that the length byte at cmdIndex + 2 is inside the
			// window.
			if (remain < dataLen)
			{
				return ParseStatus.MoreData;
			}

			Byte testCrc = 0;
			// The length byte counts only payload bytes. Adding 4 covers the acknowledge byte,
			// command, length and checksum, so a length of 10 gives a 14-byte frame.
			Int32 msgLen = data[cmdIndex + 2];
			//Accounting for command identifier, crc, and size.
			msgLen += 4;

			if (remain < msgLen)
			{
				return ParseStatus.MoreData;
			}

			if ((cmdIndex - offset) + msgLen - 1 > data.Length - cmdIndex)
			{
				return ParseStatus.MoreData;
			}

			// nUsed includes the bytes skipped before the acknowledge byte, so one consume call
			// discards the leading data and the frame.
			nUsed = cmdIndex - offset + msgLen;
			
			//Crc is calculated from command identifier to data ending characters.
			endIndex = cmdIndex + (msgLen - 1);

			// The checksum is the two's-complement of the byte sum, wrapping modulo 256 in a Byte.
			// For the frame 06 A5 00, the sum is 0xAB, so the expected checksum is 0x100 - 0xAB =
			// 0x55.
			for (i = cmdIndex; i < endIndex; i++)
			{
				testCrc -= data[i];
			}

			// The copied message starts at the acknowledge byte and includes the checksum byte.
			if (testCrc == data[endIndex])
			{
				msg = new Byte[msgLen];

				for (i = 0; i < msgLen; i++)
				{
					msg[i] = data[cmdIndex + i];
				}
			}
			else
			{
				return ParseStatus.BadCrc;
			}
		
			return ParseStatus.Done;
		}

        /// <summary>
        /// Parse messages from the buffer.
        /// </summary>
        /// <param name="data">An array of data.</param>
        /// <param name="msg">An array of data to be filled in.</param>
        /// <param name="nUsed">A count of the number of bytes taken from the buffer to 
        /// form this message.</param>
        /// <returns>An indication of how the parse went.</returns>
        public static ParseStatus Parse(Byte[] data, out Byte[] msg, out Int32 nUsed)
		{
			// Parses the whole array starting at index zero.
			return GasMessage.Parse(data, 0, data.Length, out msg, out nUsed);
		}
	}
}
