/*
 * Models one 8-byte dyno CAN packet and converts it between its field form and three byte forms:
 * the raw 8 bytes, 10 bytes with a CRC16 appended, and a framed form for a byte stream. The public
 * fields hold the packet state, and the properties read and write bit and byte slices of them,
 * with 16-bit values stored low byte first. ToWrappedArray builds on ToByteArrayCRC, which builds
 * on CopyToArray. FromWrappedArray undoes only the escaping step and returns bytes that the
 * constructors can parse back into a packet.
 */
using System;

using MiriTor.Utilities;

namespace MiriTor.Connection
{
    public class DynoCAN_Packet
    {
        /// <summary>
        /// Byte positions in the 8-byte layout: id at 0, cmd at 1, four data bytes at 2 to 5, and
        /// the timestamp at 6 (low) and 7 (high).
        /// </summary>
        public const int ID_OFFSET = 0;
        public const int CMD_OFFSET = ID_OFFSET + 1;
        public const int DATA_OFFSET = CMD_OFFSET + 1;
        public const int TS_OFFSET = DATA_OFFSET + 4;

        // list of main commands
        public enum eCmd : byte
        {

            /// <summary>
            /// These are the codes read back through Cmd. Several of them have a different name in
            /// eNewCmd: 0x0F is CURRENT_STATE here but DATA_VALUE there, and 0x60 is CONTROL_SYSTEM
            /// here but SET_DYNO_MODE there. The enum used to read cmd therefore decides what a
            /// code means.
            /// </summary>
            ECU_DATA = 0xFA,
            OBD2_STATUS = 0xF6,
            OBD2_DATA = 0xF4,
            PING = 0xFB,
            GET_STATE = 0xF0,
            DEVICE_STATUS = 0x25,
            CURRENT_STATE = 0x0F,
            FW_CTRL = 0xE5,
            FW_TRANSFER = 0xE0,
            CONTROL_SYSTEM = 0x60,
            CTRL_STATE = 0x6F,
            DEVICE_CONTROL_1 = 0x30,
            DEVICE_CONTROL_2 = 0x31,
            AWD_CTRL = 0x35,
            CONTROL_COMMAND = 0x80,
            /// <summary>
            /// 0xA0 is also the frame marker of ToWrappedArray, so a packet with this command
            /// always gets one escaped byte when wrapped.
            /// </summary>
            SET_STATE = 0xA0,
            FAN_STATUS = 0x81,
            UNIQUE_ID = 0x5A,
            TIMEMODE = 0xBF,
            ERROR_CODE = 0x70,
            SCRIPT = 0x3B,
            DEBUG_INFO = 0x48,
            HFR_PARAMETER = 0x05,
            SET_CONFIG = 0x2F,
            GET_CONFIG = 0x3F,
            BLUETOOTH_ADDR = 0xD1,

            // Names the dyno links use for the codes above
            Timing = TIMEMODE,
            CalData_D16 = CURRENT_STATE,
            LogMessage = PING,
            /// <summary>
            /// Aliases share their underlying values, so a cast from the byte cannot tell them
            /// apart. DynoStatusRequest and DynoStatusResponse are both 0xF0, the same as
            /// GET_STATE, and two of these names cannot appear as separate case labels in one
            /// switch. ToString on such a value may return any of the matching names.
            /// </summary>
            DynoStatusRequest = GET_STATE,
            DynoStatusResponse = GET_STATE,
            Configuration_Dyno = GET_CONFIG
        }

        /// <summary>
        /// Param (data[0]) values of the dyno link commands.
        /// </summary>
        public enum LogParam : byte { StatusUpdate = 1 }
        /// <summary>
        /// These go in Param (data[0]). Combined with the command through MakeCmdParam, they form
        /// the key that is compared with CmdParam.
        /// </summary>
        public enum DynoStatusRequestParam : byte { Flush = 1 }
        public enum DynoStatusResponseParam : byte { Flush = 1 }
        public enum Configuration_DynoParam : byte { Type = 1 }

        /// <summary>
        /// Cmd exposes only eCmd, so reading a code as eNewCmd means casting the cmd field
        /// directly. SET_OUTPUT here is 0xA0 and is escaped when wrapped, just like eCmd.SET_STATE.
        /// </summary>
        public enum eNewCmd : byte
        {
            PING = 0xFB,
            DEBUG = 0xFE,

            SET_PARAMETER = (byte)0x05,
            GET_PARAMETER = (byte)0x06,

            DATA_VALUE = (byte)0x0F,

            // device messages
            DEVICE_MESSAGE_1 = (byte)0x10,
            DEVICE_MESSAGE_2 = (byte)0x11,
            DEVICE_MESSAGE_3 = (byte)0x12,
            DEVICE_MESSAGE_4 = (byte)0x13,
            DEVICE_MESSAGE_5 = (byte)0x14,
            DEVICE_MESSAGE_6 = (byte)0x15,
            DEVICE_MESSAGE_7 = (byte)0x16,
            DEVICE_MESSAGE_8 = (byte)0x17,
            DEVICE_MESSAGE_9 = (byte)0x18,
            DEVICE_MESSAGE_A = (byte)0x19,
            DEVICE_MESSAGE_B = (byte)0x1A,
            DEVICE_MESSAGE_C = (byte)0x1B,
            DEVICE_MESSAGE_D = (byte)0x1C,
            DEVICE_MESSAGE_E = (byte)0x1D,
            DEVICE_MESSAGE_F = (byte)0x1E,

            OBD2_DATA = (byte)0xF4,
            OBD2_STATUS = (byte)0xF6,
            ECU_DATA = (byte)0xFA,

            BROADCAST_CMD = (byte)0x6F,

            CONTROLLER_MODE = (byte)0x62,

            DYNO_STATUS = (byte)0x24,
            DEVICE_STATUS = (byte)0x25,

            // configuration
            STORE_CONFIG = (byte)0x2E,
            SET_CONFIG = (byte)0x2F,
            GET_CONFIG = (byte)0x3F,

            // device commands
            DEVICE_COMMAND_1 = (byte)0x30,
            DEVICE_COMMAND_2 = (byte)0x31,
            DEVICE_COMMAND_3 = (byte)0x32,
            DEVICE_COMMAND_4 = (byte)0x33,
            DEVICE_COMMAND_5 = (byte)0x34,
            DEVICE_COMMAND_6 = (byte)0x35,
            DEVICE_COMMAND_7 = (byte)0x36,
            DEVICE_COMMAND_8 = (byte)0x37,
            DEVICE_COMMAND_9 = (byte)0x38,
            DEVICE_COMMAND_A = (byte)0x39,
            DEVICE_COMMAND_B = (byte)0x3A,
            DEVICE_COMMAND_C = (byte)0x3B,
            DEVICE_COMMAND_D = (byte)0x3C,
            DEVICE_COMMAND_E = (byte)0x3D,
            DEVICE_COMMAND_F = (byte)0x3E,

            DEBUG_INFO = (byte)0x48,
            UNIQUE_ID = (byte)0x5A,

            TIMEMODE = (byte)0xBF,

            // error code
            ERROR_CODE = (byte)0x70,

            // Added to support firmware update
            FW_CTRL = (byte)0xE5,
            FW_TRANSFER = (byte)0xE0,

            FAN_STATUS = (byte)0x81,


            SET_DYNO_MODE = (byte)0x60,
            GET_DYNO_MODE = (byte)0x61,

            BLUETOOTH_ADDR = (byte)0xD1,
            SET_OUTPUT = (byte)0xA0

        }

        // class constructor
        public DynoCAN_Packet()
        {
            // All other fields stay zero, so a new packet has id 0, cmd 0, zero data and timestamp
            // 0 until they are set.
            data = new byte[4];
        }

        public DynoCAN_Packet(byte[] data, int offset, int length)
        {
            // Only the first 8 bytes from offset are read. Extra bytes, such as the two CRC bytes
            // of a 10-byte array, are ignored and not checked.
            if (length < (8))
                throw new System.ArgumentException("Invalid length");

            if (offset + length > data.Length)
                throw new System.ArgumentException("Invalid length");

            id = data[offset];
            cmd = (data[offset + 1]);
            this.data = new byte[] { (data[offset + 2]), (data[offset + 3]), (data[offset + 4]), (data[offset + 5]) };
            tsl = data[offset + 6];
            tsh = data[offset + 6 + 1];
        }

        /// <summary>
        /// Parses from the start of the array, so an array shorter than 8 bytes throws
        /// ArgumentException.
        /// </summary>
        public DynoCAN_Packet(byte[] data) : this(data, 0, data.Length)
        {
        }

        //return device id
        public eDeviceId SourceId
        {
            // The high nibble is the source and the low nibble the destination, so id 0x52 gives
            // source 5 and destination 2.
            get { return (eDeviceId)((id >> 4) & 0x0F); }
            // Shifts the value into the high nibble and keeps the existing destination nibble.
            set { unchecked { this.id = (byte)((id & 0x0F) | (byte)(((byte)value << 4) & 0xF0)); } }
        }

        public eDeviceId DestId
        {
            get { return (eDeviceId)(id & 0x0F); }
            set { unchecked { this.id = (byte)((id & 0xF0) | (byte)(value)); } }
        }

        // return device command
        public eCmd Cmd
        {
            get { return (eCmd)cmd; }
            set { cmd = (byte)value; }
        }

        //return device parameter
        public byte Param
        {
            get { return data[0]; }
            set { data[0] = value; }
        }

        public int CmdParam
        {
            // Combines command and Param into one int key. For example, cmd 0xF0 with Param 1
            // gives 0xF001, the same value MakeCmdParam returns for that pair.
            get { return (cmd << 8) | data[0]; }
        }

        //return command sub 
        public byte Sub
        {
            get { return data[1]; }
            set { data[1] = value; }
        }

        //return unsigned value from two 8-bit values in data array
        public ushort ValueUnsigned
        {
            // Stored little-endian, with data[2] as the low byte and data[3] as the high byte, so
            // 0x1234 is stored as 0x34, 0x12.
            get { return (ushort)((data[3] << 8) + data[2]); }
            set
            {
                data[2] = (byte)(value & 0xFF);
                data[3] = (byte)((value & 0xFF00) >> 8);
            }
        }

        //return signed value from two 8-bit values in data array
        public Int16 ValueSigned
        {
            // Reads the same two bytes as a signed value. Bytes 0xFE, 0xFF give 0xFFFE, which the
            // cast turns into -2, and the setter writes -2 back as 0xFE, 0xFF.
            get { return (Int16)((data[3] << 8) + data[2]); }
            set
            {
                data[2] = (byte)(value & 0xFF);
                data[3] = (byte)((value & 0xFF00) >> 8);
            }
        }


        //return timestamp of packer, uses tsl, and tsh values
        public ushort Timestamp
        {
            // Uses the same low-byte-first order as the data value, with tsl as the low byte and
            // tsh as the high byte.
            get { return (ushort)((tsh << 8) + tsl); }
            set
            {
                tsl = (byte)(value & 0xFF);
                tsh = (byte)((value & 0xFF00) >> 8);
            }
        }

        //set timestamp of packet
        public void SetTimestamp(ushort ts)
        {
            Timestamp = ts;
        }

        // fill data[2] and data[3] with 16-bit value
        public void SetDataValue(Int16 value)
        {
            // Writes the same bytes as the ValueSigned and ValueUnsigned setters. Both overloads
            // fill only data[2] and data[3], leaving Param and Sub unchanged.
            data[2] = (byte)(value & 0xFF);
            data[3] = (byte)((value & 0xFF00) >> 8);
        }

        public void SetDataValue(UInt16 value)
        {
            data[2] = (byte)(value & 0xFF);
            data[3] = (byte)((value & 0xFF00) >> 8);
        }

        /// <summary>
        /// Builds the same key that CmdParam reads from a packet, so a received packet can be
        /// matched against a command and parameter pair.
        /// </summary>
        public static int MakeCmdParam(eCmd cmd, byte param)
        {
            return (((byte)cmd << 8) | param);
        }

        public void SetId(eDeviceId source, eDeviceId dest)
        {
            // Packs both nibbles at once, with dest masked to 4 bits, so source 5 and dest 2 give
            // id 0x52.
            id = (byte)(((byte)(source) << 4) | ((byte)dest & 0x0F));
        }

        public void CopyToArray(byte[] buffer, int offset)
        {
            // The buffer needs at least offset + 8 bytes. The byte order mirrors the array
            // constructor, so a packet survives a round trip through both.
            buffer[offset + 0] = (byte)(id); // [id]
            buffer[offset + 1] = (byte)(cmd); // [cmd] 
            buffer[offset + 2] = data[0]; // [data[0]]
            buffer[offset + 3] = data[1]; // [data[1]]
            buffer[offset + 4] = data[2]; // [data[2]]
            buffer[offset + 5] = data[3]; // [data[3]]
            buffer[offset + 6] = tsl; // [tsl]
            buffer[offset + 7] = tsh; // [tsh]     
        }

        public byte[] ToByteArray()
        {
            byte[] dataArray = new byte[PACKET_SIZE];
            CopyToArray(dataArray, 0);
            return dataArray;
        }

        public byte[] ToByteArrayCRC()
        {
            byte[] dataArray = new byte[CRC_PACKET_SIZE];
            CopyToArray(dataArray, 0);

            // The CRC comes from CrcCalc over the array with a count of PACKET_SIZE. It is stored
            // low byte first in bytes 8 and 9, which gives the 10-byte form.
            UInt16 crc = CrcCalc.Calculate_CRC16(dataArray, PACKET_SIZE);

            dataArray[PACKET_SIZE + 0] =
                (byte)((crc & 0xff)); // [NUM_CAN_DATA_BYTES]
            dataArray[PACKET_SIZE + 1] =
                (byte)((crc >> 8) & 0xff);  // [NUM_CAN_DATA_BYTES+1]

            return dataArray;
        }


        public byte[] ToWrappedArray()
        {
            // The frame is a 0xA0 marker, then a length byte counting the whole frame including
            // these two header bytes, then the 10 CRC-form bytes with a 0x00 inserted after each
            // 0xA0. With no 0xA0 in the body the length is 12, and with a 0xA0 command it is 13.
            var packetArray = this.ToByteArrayCRC();

            var packetArrayLenth = 2 + packetArray.Length;
            // The first pass counts the escapes so the array is sized once. The CRC bytes are
            // scanned as well, so they can add escapes too.
            foreach (byte b in packetArray)
            {
                if (b == 0xa0)
                    packetArrayLenth++;
            }
            var wrappedArray = new byte[packetArrayLenth];
            wrappedArray[0] = 0xA0;
            wrappedArray[1] = (byte)packetArrayLenth;
            // i starts at 1 and is pre-incremented, so the first body byte lands at index 2, just
            // after the header.
            int i = 1;
            foreach (byte b in packetArray)
            {
                wrappedArray[++i] = b;
                if (b == 0xa0)
                    wrappedArray[++i] = 0x00;
            }
            return wrappedArray;
        }

        public static byte[] FromWrappedArray(byte[] rxBuffer)
        {
            // Turns each 0xA0 0x00 pair back into 0xA0 and copies all other bytes unchanged into a
            // fixed 10-byte array. It does not skip a frame header. A 0xA0 followed by anything
            // other than 0x00, or a 0xA0 as the last byte, stops decoding at that point.
            int len = 0;
            int rxLen = rxBuffer.Length;
            byte[] packetArray = new byte[DynoCAN_Packet.CRC_PACKET_SIZE];
            for (int i = 0; i < rxLen; i++)
            {
                if (rxBuffer[i] == 0xa0)
                {
                    // Checking for the last index first keeps rxBuffer[i + 1] inside the array.
                    // The i++ below then steps over the 0x00 escape byte.
                    if ((i != rxLen - 1) && rxBuffer[i + 1] == 0)
                    {
                        if (len < DynoCAN_Packet.CRC_PACKET_SIZE)
                        {
                            packetArray[len++] = 0xa0;
                            i++;
                            continue;
                        }
                        else
                        {
                            // Errors are only logged to the console, and decoding stops without an
                            // exception. The result keeps the bytes decoded so far, followed by
                            // zeros, so short or corrupt input still returns 10 bytes.
                            string str = string.Format("{0}", "0xA0 length error - Writing out of bounds");
                            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, str);
                            break;
                        }
                    }
                    else
                    {
                        string str = string.Format("{0}", "Unable to Escape 0xA0, data corrupted or 0xA0 at last byte");
                        Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, str);
                        break;

                    }
                }
                else
                {
                    if (len < DynoCAN_Packet.CRC_PACKET_SIZE)
                    {
                        packetArray[len++] = rxBuffer[i];
                    }
                    else
                    {
                        string str = string.Format("{0}", "0x00 length error - Writing out of bounds");
                        Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, str);
                        break;
                    }
                }


            }
            return packetArray;
        }

        // use these values to access the dataArray
        public byte id; // offset 0        
        public byte cmd;// offset 1

        /// <summary>
        /// Holds the four data bytes: Param at [0], Sub at [1] and the 16-bit value at [2] and [3].
        /// The accessors and CopyToArray index all four.
        /// </summary>
        public byte[] data;
        public byte tsl;    // offset 6

        public byte tsh;    // offset 7



        public const byte PING_REQUEST = (byte)0x00;
        public const byte PING_REPLY = (byte)0xff;
        // packet size for comm
        public const int PACKET_SIZE = 8;


        /// <summary>
        /// 8 packet bytes plus 2 CRC bytes.
        /// </summary>
        private const int CRC_PACKET_SIZE = 10;

        /// <summary>
        /// This must stay above Heartbeat, because static initializers run in textual order and
        /// Heartbeat would otherwise be built from a null array. Heartbeat parses these eight 0xFF
        /// bytes, so its source and destination are both 0x0F, cmd is 0xFF and the timestamp is
        /// 0xFFFF. It is one shared instance with public fields, so any change to it is seen by
        /// every user.
        /// </summary>
        private static readonly byte[] ffData = new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };

        // heartbeat packet (no specific destination)
        public static readonly DynoCAN_Packet Heartbeat = new DynoCAN_Packet(ffData);

    }
}
