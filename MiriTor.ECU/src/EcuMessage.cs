/*
 * Decodes CAN packets from several ECU and adaptor families into arrays of 16-bit values.
 * Multi-packet frames take one of two paths. Haltech V1 and Motec set 1 packets go through
 * EcuTypeFound, which sets ecuType and PacketsInFrame, then ProcessPacket, which checks markers
 * and an additive checksum. Motec set 3 packets go through CheckForStartOfFrame, then
 * ProcessMotecSet3Packet, which checks a CRC32. Each verified frame is cloned into the shared
 * frameQ, and UnpackFrame or UnpackMotecSet3Message later dequeues it. The Haltech V2, Motec V8SC,
 * IO expander and thermocouple decoders each work on one packet and keep no state.
 */
using System;
using System.Timers;
using MiriTor.CAN;
using MiriTor.Utilities;

namespace MiriTor.ECU
{
    /// <summary>
    /// Each instance keeps its own partial frames, so packets from two different sources fed to one
    /// instance would be stored into the same slots.
    /// </summary>
    public class EcuMessage
    {
        // ------------------ IO Expander message IDs -----------------------
        public const uint IOEXP_A_ID_1 = 0x2C0;
        public const uint IOEXP_A_ID_2 = 0x2C2;
        public const uint IOEXP_A_ID_3 = 0x2C4;
        public const uint IOEXP_B_ID_1 = 0x2C1;
        public const uint IOEXP_B_ID_2 = 0x2C3;
        public const uint IOEXP_B_ID_3 = 0x2C5;
        public const uint IOEXP_A_STS = 0x2C6;
        public const uint IOEXP_B_STS = 0x2C7;
        /// <summary>
        /// This range covers 0x2C0–0x2C7 only, so the ID_4 and ID_5 messages at 0x2D0–0x2D3 lie
        /// outside it.
        /// </summary>
        public const uint IOEXP_FIRST_FRAME_ID = 0x2C0;		// First message in frame
        public const uint IOEXP_LAST_FRAME_ID = 0x2C7;		// Last message in frame
        public const uint IOEXP_A_ID_4 = 0x2D0;
        public const uint IOEXP_B_ID_4 = 0x2D1;
        public const uint IOEXP_A_ID_5 = 0x2D2;
        public const uint IOEXP_B_ID_5 = 0x2D3;
        /// <summary>
        /// Length of the array returned by UnpackIOExpData for every ID, known or not.
        /// </summary>
        public const uint IOEXP_NUM_OF_VALUES = 4;

        // ----------------- Thermocouple Adaptor message IDs --------------------------
        public const uint TC2A_ID = 0x2D8;
        public const uint TC2B_ID = 0x2D9;
        public const uint TC4A_ID = 0x2DC;
        public const uint TC4B_ID = 0x2DD;
        public const uint TC2A_STS = 0x2DA;
        public const uint TC2B_STS = 0x2DB;
        public const uint TC4A_STS = 0x2DE;
        public const uint TC4B_STS = 0x2DF;
        /// <summary>
        /// TC2 and TC4 input counts size the array UnpackTCData returns; any ID other than TC4A_ID
        /// or TC4B_ID gets the two-element size.
        /// </summary>
        public const uint TC2_NUM_OF_INPUTS = 2;
        public const uint TC4_NUM_OF_INPUTS = 4;

        // -----------------Haltech V1 message IDs ------------------------
        public const int HALTECH_FRAME_SIZE = 5;
        /// <summary>
        /// VerifyMarkers expects this count in byte b6 of the fourth Haltech packet, just before
        /// the three marker bytes.
        /// </summary>
        public const int NUMOFBYTES_HALTECH = 30;
        public const uint HALTECH_FIRST_FRAME_ID = 0x10;   // First message in frame
        public const uint HALTECH_LAST_FRAME_ID = 0x14;    // Last message in frame
        /// <summary>
        /// Length of the array UnpackHaltechMessage builds: 3 + 4 + 3 + 3 words from the first four
        /// packets.
        /// </summary>
        public const int NUMOFCHANS_HALTECH = 13;
        public const int NUMOFCHANS_HALTECH_V2 = 23;       // 23 x 16 bit channels in a Haltech Message

        // -----------------Haltech V2 message IDs ------------------------
        public const uint HALTECH_V2_PKT1 = 0x360;
        public const uint HALTECH_V2_PKT2 = 0x361;
        public const uint HALTECH_V2_PKT3 = 0x362;
        public const uint HALTECH_V2_PKT4 = 0x363;
        public const uint HALTECH_V2_PKT5 = 0x368;
        public const uint HALTECH_V2_PKT6 = 0x369;
        public const uint HALTECH_V2_PKT7 = 0x36A;
        public const uint HALTECH_V2_PKT8 = 0x36B;
        public const uint HALTECH_V2_PKT9 = 0x36C;
        public const uint HALTECH_V2_PKT10 = 0x36D;
        public const uint HALTECH_V2_PKT11 = 0x36E;
        public const uint HALTECH_V2_PKT12 = 0x36F;
        public const uint HALTECH_V2_PKT13 = 0x370;
        public const uint HALTECH_V2_PKT14 = 0x371;
        public const uint HALTECH_V2_PKT15 = 0x372;
        public const uint HALTECH_V2_PKT16 = 0x373;
        public const uint HALTECH_V2_PKT17 = 0x374;
        public const uint HALTECH_V2_PKT18 = 0x375;
        /// <summary>
        /// The last five V2 IDs sit in a separate 0x3E0 block, but UnpackHaltechV2Data tests
        /// PKT1..PKT22 as one range, so any ID from 0x360 to 0x3E3 is decoded, including IDs not
        /// listed here.
        /// </summary>
        public const uint HALTECH_V2_PKT19 = 0x3E0;
        public const uint HALTECH_V2_PKT20 = 0x3E1;
        public const uint HALTECH_V2_PKT21 = 0x3E2;
        public const uint HALTECH_V2_PKT22 = 0x3E3;
        public const uint HALTECH_V2_PKT23 = 0x3E4;
        public const uint HALTECH_V2_FIRST_FRAME_ID = 0x360;   // First message in frame
        public const uint HALTECH_V2_LAST_FRAME_ID = 0x3E4;    // Last message in frame

        // ----------------- Motec msg 1 of 3 config set ------------------------
        const int MOTEC_SET1_FRAME_SIZE = 18;
        /// <summary>
        /// VerifyMarkers expects this count in byte b3 of the 18th packet, ahead of the three
        /// marker bytes.
        /// </summary>
        const int MOTEC_SET1_NUMOFBYTES = 139;
        /// <summary>
        /// Matches the unpack order in UnpackMotecSet1Message: 44 words from packets 0–10, then
        /// mixed words and single bytes from packets 11–17, 87 in all.
        /// </summary>
        public const int MOTEC_SET1_NUMOFCHANS = 87;	// 87 x 16 bit channels in a Motec ECU frame (EF_Cam_Config #3)
        public const uint MOTEC_SET1_FRAME_ID = 0x5f0;
        /// <summary>
        /// Sizes ecuFrame and is the default PacketsInFrame, so Motec set 1 frames use the whole
        /// array.
        /// </summary>
        const int MAXIMUM_FRAME_SIZE = 18;
        /// <summary>
        /// The same three marker bytes are matched by VerifyMarkers and EcuTypeFound, in Haltech
        /// and Motec set 1 positions.
        /// </summary>
        const byte MARKER_1 = 0xFC;
        const byte MARKER_2 = 0xFB;
        const byte MARKER_3 = 0xFA;

        // ----------------- Motec msg 3 of 3 config set ------------------------
        const int MOTEC_SET3_FRAME_SIZE = 22;
        /// <summary>
        /// 2 words from the first packet, 4 from each of the 20 middle packets and 2 from the last:
        /// 2 + 80 + 2 = 84.
        /// </summary>
        public const int MOTEC_SET3_NUMOFCHANS = 84;    // 84 x 16 bit channels in a Motec ECU frame (EF_Cam_Config #3)
        public const uint MOTEC_SET3_FRAME_ID = 0x5f1;
        /// <summary>
        /// CheckForStartOfFrame looks for these in bytes b0, b1 and b2 of a packet, whatever its
        /// ID.
        /// </summary>
        const byte MOTEC_SET3_HEADER_0 = 0x82;
        const byte MOTEC_SET3_HEADER_1 = 0x81;
        const byte MOTEC_SET3_HEADER_2 = 0x80;

        // ---------------- Motec V8 Supercup messages -------------------
        public const uint MOTEC_V8SC_PKT1 = 0x400;
        public const uint MOTEC_V8SC_PKT2 = 0x401;
        public const uint MOTEC_V8SC_PKT3 = 0x402;
        public const uint MOTEC_V8SC_PKT4 = 0x403;
        public const uint MOTEC_V8SC_PKT5 = 0x404;
        public const uint MOTEC_V8SC_PKT6 = 0x405;
        public const uint MOTEC_V8SC_PKT7 = 0x406;
        public const uint MOTEC_V8SC_PKT8 = 0x407;
        public const uint MOTEC_V8SC_PKT9 = 0x408;
        public const uint MOTEC_V8SC_PKT10 = 0x409;
        public const uint MOTEC_V8SC_PKT11 = 0x40A;
        public const uint MOTEC_V8SC_PKT12 = 0x40B;
        public const uint MOTEC_V8SC_PKT13 = 0x40C;
        public const uint MOTEC_V8SC_PKT14 = 0x40D;
        public const uint MOTEC_V8SC_PKT15 = 0x40E;
        public const uint MOTEC_V8SC_PKT16 = 0x40F;
        public const uint MOTEC_V8SC_PKT17 = 0x410;
        public const uint MOTEC_V8SC_PKT18 = 0x411;
        public const uint MOTEC_V8SC_PKT19 = 0x412;
        public const uint MOTEC_V8SC_PKT20 = 0x413;
        public const uint MOTEC_V8SC_PKT21 = 0x414;
        public const uint MOTEC_V8SC_PKT22 = 0x415;
        public const uint MOTEC_V8SC_PKT23 = 0x416;
        public const uint MOTEC_V8SC_PKT24 = 0x417;
        public const uint MOTEC_V8SC_PKT25 = 0x418;
        public const uint MOTEC_V8SC_PKT26 = 0x419;
        public const uint MOTEC_V8SC_PKT27 = 0x41A;
        public const uint MOTEC_V8SC_PKT28 = 0x41B;
        public const uint MOTEC_V8SC_PKT29 = 0x41C;
        public const uint MOTEC_V8SC_PKT30 = 0x41D;
        public const uint MOTEC_V8SC_FIRST_FRAME_ID = 0x400;    // First message in frame
        public const uint MOTEC_V8SC_LAST_FRAME_ID = 0x41D;     // Last message in frame
        //----------------------------------------------------------------------

        public const int ECU_UNKNOWN = 0;
        public const int ECU_HALTECH_V1 = 1;
        public const int ECU_MOTEC_SET1 = 2;
        public const int ECU_IO_EXPANDER = 3;
        public const int ECU_DD_IO_EXPANDER = 4;
        public const int ECU_TC = 5;
        public const int ECU_HALTECH_V2 = 6;
        public const int ECU_MOTEC_V8SC = 7;
        public const int ECU_MOTEC_SET3 = 8;
        public const int ECU_MOTEC_M84_SET3 = 9;
        public const int ECU_HALTECH_ELITE = 10;

        public const byte ECU_SET_CONFIG_PARAM = 0x10;

        /// <summary>
        /// Ok means the packet was stored but the frame is incomplete, or the index was reset;
        /// NewFrame means a verified frame was cloned into frameQ.
        /// </summary>
        public enum PacketStatus
        {
            Ok = 0,
            BadMarker,
            BadChecksum,
            NewFrame
        }

        /// <summary>
        /// Working buffer for Motec set 3 assembly; it is also the lock object used by
        /// ProcessMotecSet3Packet.
        /// </summary>
        CAN_Packet[] MotecSet3Frame = new CAN_Packet[MOTEC_SET3_FRAME_SIZE];
        /// <summary>
        /// Next free slot in MotecSet3Frame; CheckForStartOfFrame sets it to 1 after putting the
        /// header packet in slot 0.
        /// </summary>
        int MotecSet3_FrameIndex;
        /// <summary>
        /// Set true by CheckForStartOfFrame; nothing in this class clears it.
        /// </summary>
        public bool MotecSet3_DataInSynch;
        /// <summary>
        /// Completion count for ecuFrame, 18 until Haltech detection lowers it to 5; DoChecksum
        /// also uses it to find the packet that holds the checksum.
        /// </summary>
        int PacketsInFrame = MAXIMUM_FRAME_SIZE;
        public int ecuType;
        /// <summary>
        /// Always 18 slots, even for Haltech, so the clone queued for a Haltech frame has 18
        /// entries and only the first 5 come from that frame.
        /// </summary>
        CAN_Packet[] ecuFrame = new CAN_Packet[MAXIMUM_FRAME_SIZE];
        int frameIndex;
        public DDLogger log;
        /// <summary>
        /// Capacity is 18 frames, not packets; both assembly paths write here and the Unpack
        /// methods dequeue the oldest frame, whichever path produced it.
        /// </summary>
        public Ringbuffer<CAN_Packet[]> frameQ = new Ringbuffer<CAN_Packet[]>(MAXIMUM_FRAME_SIZE);

        public EcuMessage()
        {
        }

        // save ECU frame to a message queue
        protected void SaveFrame(CAN_Packet[] frame)
        {
            lock (frameQ)
            {
                frameQ.Write(frame);
            }
        }

        /// <summary>
        /// Sums bytes modulo 256, because byte addition wraps: per-packet sums of 300 and 20 give
        /// (44 + 20) = 64. The loop covers every packet but the last and leaves i on the last
        /// packet, whose trailing bytes are added separately.
        /// </summary>
        private bool DoChecksum()
        {
            byte chksum = 0;
            int i;
            for (i = 0; i < PacketsInFrame - 1; i++)
            {
                chksum += (byte)(ecuFrame[i].data.b0 + ecuFrame[i].data.b1 + ecuFrame[i].data.b2 +
                    ecuFrame[i].data.b3 + ecuFrame[i].data.b4 + ecuFrame[i].data.b5 +
                    ecuFrame[i].data.b6 + ecuFrame[i].data.b7);
            }

            // For Haltech, i is 4: b0–b2 of the fifth packet are summed and b3 holds the expected
            // value.
            if (ecuType == ECU_HALTECH_V1)
            {
                // Last packet of the frame holds the two markers, the active config index byte and the checksum
                chksum += (byte)(ecuFrame[i].data.b0 + ecuFrame[i].data.b1 + ecuFrame[i].data.b2);

                return (chksum == ecuFrame[i].data.b3);
            }
            else
            {
                // For Motec set 1, i is 17: b0–b6 of the eighteenth packet are summed and b7 holds
                // the expected value.
                chksum += (byte)(ecuFrame[i].data.b0 + ecuFrame[i].data.b1 + ecuFrame[i].data.b2 +
                    ecuFrame[i].data.b3 + ecuFrame[i].data.b4 + ecuFrame[i].data.b5 + ecuFrame[i].data.b6);

                return (chksum == ecuFrame[i].data.b7);
            }
        }

        /// <summary>
        /// Checks the byte count and the three marker bytes. For Haltech they span the end of
        /// packet 3 and the start of packet 4; for Motec set 1 they all sit in packet 17.
        /// </summary>
        private bool VerifyMarkers()
        {
            if (ecuType == ECU_HALTECH_V1)
            {
                return (ecuFrame[3].data.b6 == NUMOFBYTES_HALTECH &&
                    ecuFrame[3].data.b7 == MARKER_1 &&
                    ecuFrame[4].data.b0 == MARKER_2 &&
                    ecuFrame[4].data.b1 == MARKER_3);
            }
            else if (ecuType == ECU_MOTEC_SET1)
            {
                return (ecuFrame[17].data.b3 == MOTEC_SET1_NUMOFBYTES &&
                    ecuFrame[17].data.b4 == MARKER_1 &&
                    ecuFrame[17].data.b5 == MARKER_2 &&
                    ecuFrame[17].data.b6 == MARKER_3);
            }

            // Any other ecuType, including 0, fails here, so ProcessPacket reports BadMarker for
            // every completed frame until a type is detected.
            return false;
        }

        // Save incoming CAN packet as part of frame. Return indicating status.
        private PacketStatus DoProcessPacket(CAN_Packet pkt)
        {
            if (frameIndex < ecuFrame.Length)
            {
                ecuFrame[frameIndex++] = pkt;
            }
            else
            {
                frameIndex = 0;		// reset and start again
                return PacketStatus.Ok;
            }

            // For Haltech, a failed check leaves the index at 5. The next 13 packets fill slots
            // 5–17, and each one repeats the check on the unchanged slots 0–4 and returns the same
            // failure. The 19th packet then takes the reset branch above.
            if (frameIndex < PacketsInFrame)
                return PacketStatus.Ok;

            // Markers are tested before the checksum, so a frame with both problems reports
            // BadMarker.
            if (!VerifyMarkers())
                return PacketStatus.BadMarker;
            else if (!DoChecksum())
                return PacketStatus.BadChecksum;

            // frameIndex is reset only on success, after the clone is queued.
            SaveFrame((CAN_Packet[])ecuFrame.Clone());
            frameIndex = 0;
            return PacketStatus.NewFrame;
        }

        public PacketStatus ProcessPacket(CAN_Packet pkt)
        {
            PacketStatus status;

            // Holding the lock over the whole store-and-check keeps concurrent callers from
            // interleaving packets in the slot sequence.
            lock (ecuFrame)
            {
                status = DoProcessPacket(pkt);
            }

            return status;
        }

        /// <summary>
        /// Returns true only once ecuType is already set. The call that detects the type returns
        /// false, so the caller first sees true on the next call, and configType is ignored from
        /// then on.
        /// </summary>
        public bool EcuTypeFound(CAN_Packet pkt, int configType)
        {
            if (ecuType == 0)
            {
                // Haltech V1 is recognised by packet ID 0x14 carrying the second and third markers
                // in b0 and b1, the same bytes VerifyMarkers checks in the fifth packet.
                if (configType == ECU_HALTECH_V1)
                {
                    if (pkt.data.b0 == MARKER_2 && pkt.data.b1 == MARKER_3 && pkt.id == HALTECH_LAST_FRAME_ID)
                    {
                        ecuType = ECU_HALTECH_V1;
                        PacketsInFrame = HALTECH_FRAME_SIZE;
                    }
                }
                else
                {
                    if (pkt.data.b3 == MOTEC_SET1_NUMOFBYTES && pkt.data.b4 == MARKER_1)
                    {
                        ecuType = ECU_MOTEC_SET1;
                        PacketsInFrame = MAXIMUM_FRAME_SIZE;
                    }
                }

                return false;
            }
            return true;
        }

        // CRC32 checksum for Motec msg Set #3
        private bool DoMotecSet3Checksum()
        {
            UInt32 rxCRC =0;
            UInt32 crc = 0;
            int n = MOTEC_SET3_FRAME_SIZE * 8;
            byte[] buf = new byte[n];

            // transform the 22 frame messages (22 * 8-bytes) into an 176 byte buffer
            int i = 0;

            for (int p = 0; p < MotecSet3Frame.Length; p++)
            {
                buf[i++] = (byte)MotecSet3Frame[p].data.b0;
                buf[i++] = (byte)MotecSet3Frame[p].data.b1;
                buf[i++] = (byte)MotecSet3Frame[p].data.b2;
                buf[i++] = (byte)MotecSet3Frame[p].data.b3;
                buf[i++] = (byte)MotecSet3Frame[p].data.b4;
                buf[i++] = (byte)MotecSet3Frame[p].data.b5;
                buf[i++] = (byte)MotecSet3Frame[p].data.b6;
                buf[i++] = (byte)MotecSet3Frame[p].data.b7;
            }
            // Calculate the CRC32 value of the 176 byte array, except for the last 4 bytes reserved for the checksum
            crc = CrcCalc.Calculate_CRC32(buf, buf.Length - 4);

            // pull the checksum from the message frame (bytes 4 thru 7 of the last msg)
            rxCRC = (UInt32)(MotecSet3Frame[MOTEC_SET3_FRAME_SIZE - 1].data.b4 << 24 |
                MotecSet3Frame[MOTEC_SET3_FRAME_SIZE - 1].data.b5 << 16 |
                MotecSet3Frame[MOTEC_SET3_FRAME_SIZE - 1].data.b6 << 8 |
                MotecSet3Frame[MOTEC_SET3_FRAME_SIZE - 1].data.b7);

            // compare the two and return the result
            return crc.Equals(rxCRC);
        }

        // Save incoming CAN packet as part of frame. Return indicating status.
        private PacketStatus DoProcessMotecSet3Packet(CAN_Packet pkt)
        {
            // CheckForStartOfFrame fills slot 0 and sets the index to 1, so packets passed here
            // after a header continue from slot 1.
            if (MotecSet3_FrameIndex < MotecSet3Frame.Length)
            {
                MotecSet3Frame[MotecSet3_FrameIndex++] = pkt;
            }
            else
            {
                MotecSet3_FrameIndex = 0;		// reset and start again
                return PacketStatus.Ok;
            }

            if (MotecSet3_FrameIndex < MOTEC_SET3_FRAME_SIZE)
                return PacketStatus.Ok;

            if (!DoMotecSet3Checksum())
                return PacketStatus.BadChecksum;

            SaveFrame((CAN_Packet[])MotecSet3Frame.Clone());
            MotecSet3_FrameIndex = 0;
            return PacketStatus.NewFrame;
        }

        public PacketStatus ProcessMotecSet3Packet(CAN_Packet pkt)
        {
            PacketStatus status;

            lock (MotecSet3Frame)
            {
                status = DoProcessMotecSet3Packet(pkt);
            }

            return status;
        }

        /// <summary>
        /// Restarts set 3 assembly whenever a packet's first three bytes match the header, whatever
        /// its ID, and discards any partial frame already collected.
        /// </summary>
        public bool CheckForStartOfFrame(CAN_Packet pkt)
        {
            if (pkt.data.b0 == MOTEC_SET3_HEADER_0 &&
                pkt.data.b1 == MOTEC_SET3_HEADER_1 &&
                pkt.data.b2 == MOTEC_SET3_HEADER_2)
            {
                MotecSet3Frame[0] = pkt;
                MotecSet3_FrameIndex = 1;
                MotecSet3_DataInSynch = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Dequeues one frame and reads 13 words from its first four packets; word w2 of the third
        /// packet is skipped, and the fifth packet, which holds markers and checksum, is not
        /// unpacked. Each word goes through Parser.GetUInt16_BE.
        /// </summary>
        private ushort[] UnpackHaltechMessage()
        {
            CAN_Packet[] uc =new CAN_Packet[HALTECH_FRAME_SIZE];
            ushort[] us = new ushort[NUMOFCHANS_HALTECH];

            // When the queue is empty, no frame is read and uc stays the freshly allocated array.
            if (!frameQ.IsEmpty)
            {
                // build ushort array from the 8-bit data fields
                uc = frameQ.Read();
            }

            // assemble final data set from bitmapped fields
            int n = 0;
            us[n++] = Parser.GetUInt16_BE(uc[0].data.w0);
            us[n++] = Parser.GetUInt16_BE(uc[0].data.w1);
            us[n++] = Parser.GetUInt16_BE(uc[0].data.w2);
            us[n++] = Parser.GetUInt16_BE(uc[1].data.w0);
            us[n++] = Parser.GetUInt16_BE(uc[1].data.w1);
            us[n++] = Parser.GetUInt16_BE(uc[1].data.w2);
            us[n++] = Parser.GetUInt16_BE(uc[1].data.w3);
            us[n++] = Parser.GetUInt16_BE(uc[2].data.w0);
            us[n++] = Parser.GetUInt16_BE(uc[2].data.w1);
            us[n++] = Parser.GetUInt16_BE(uc[2].data.w3);
            us[n++] = Parser.GetUInt16_BE(uc[3].data.w0);
            us[n++] = Parser.GetUInt16_BE(uc[3].data.w1);
            us[n++] = Parser.GetUInt16_BE(uc[3].data.w2);

            return us;
        }

        /// <summary>
        /// Each pair of bytes forms one value with the first byte high: b0 = 0x03 and b1 = 0xE8
        /// give 0x03E8 = 1000. IDs outside both tests return four zeros and are logged only if log
        /// is set.
        /// </summary>
        public ushort[] UnpackHaltechV2Data(CAN_Packet pkt)
        {
            ushort[] us =new ushort[4];

            if(pkt.id >= HALTECH_V2_PKT1 && pkt.id <= HALTECH_V2_PKT22)
            {
                us[0] =(ushort)((pkt.data.b0 << 8) | pkt.data.b1);
                us[1] =(ushort)((pkt.data.b2 << 8) | pkt.data.b3);
                us[2] =(ushort)((pkt.data.b4 << 8) | pkt.data.b5);
                us[3] =(ushort)((pkt.data.b6 << 8) | pkt.data.b7);
            }
            else if(pkt.id == HALTECH_V2_PKT23)
            {
                us[0] =(ushort)((pkt.data.b0 << 8) | pkt.data.b1);
                us[1] =(ushort)((pkt.data.b2 << 8) | pkt.data.b3);
                us[2] =(ushort)((pkt.data.b4 << 8) | pkt.data.b5);
                us[3] =(ushort)((pkt.data.b6 << 8) | pkt.data.b7);
            }
            else
            {
                if (log != null)
                    log.LogDebug("Unknown ID address received from Haltech ECU");
            }
            return us;
        }

        /// <summary>
        /// Dequeues one frame and mixes word fields with single bytes; each single byte is widened
        /// to its own ushort, so n advances once per byte. Packet 17 yields only b0–b2, leaving out
        /// the byte count, markers and checksum in b3–b7.
        /// </summary>
        private ushort[] UnpackMotecSet1Message()
        {
            CAN_Packet[] uc = new CAN_Packet[MOTEC_SET1_FRAME_SIZE];
            ushort[] us = new ushort[MOTEC_SET1_NUMOFCHANS];

            if (!frameQ.IsEmpty)
            {
                // build ushort array from the 8-bit data fields
                uc = frameQ.Read();
            }

            // assemble final data set from bitmapped fields
            int n = 0;

            us[n++] = Parser.GetUInt16_BE(uc[0].data.w0);
            us[n++] = Parser.GetUInt16_BE(uc[0].data.w1);
            us[n++] = Parser.GetUInt16_BE(uc[0].data.w2);
            us[n++] = Parser.GetUInt16_BE(uc[0].data.w3);
            us[n++] = Parser.GetUInt16_BE(uc[1].data.w0);  // unit #3
            us[n++] = Parser.GetUInt16_BE(uc[1].data.w1);
            us[n++] = Parser.GetUInt16_BE(uc[1].data.w2);
            us[n++] = Parser.GetUInt16_BE(uc[1].data.w3);
            us[n++] = Parser.GetUInt16_BE(uc[2].data.w0); // unit #5
            us[n++] = Parser.GetUInt16_BE(uc[2].data.w1);
            us[n++] = Parser.GetUInt16_BE(uc[2].data.w2);
            us[n++] = Parser.GetUInt16_BE(uc[2].data.w3);
            us[n++] = Parser.GetUInt16_BE(uc[3].data.w0); // unit #7
            us[n++] = Parser.GetUInt16_BE(uc[3].data.w1);
            us[n++] = Parser.GetUInt16_BE(uc[3].data.w2);
            us[n++] = Parser.GetUInt16_BE(uc[3].data.w3);
            us[n++] = Parser.GetUInt16_BE(uc[4].data.w0); // unit #9
            us[n++] = Parser.GetUInt16_BE(uc[4].data.w1);
            us[n++] = Parser.GetUInt16_BE(uc[4].data.w2);
            us[n++] = Parser.GetUInt16_BE(uc[4].data.w3);
            us[n++] = Parser.GetUInt16_BE(uc[5].data.w0); // unit #11
            us[n++] = Parser.GetUInt16_BE(uc[5].data.w1);
            us[n++] = Parser.GetUInt16_BE(uc[5].data.w2);
            us[n++] = Parser.GetUInt16_BE(uc[5].data.w3);
            us[n++] = Parser.GetUInt16_BE(uc[6].data.w0); // unit #13
            us[n++] = Parser.GetUInt16_BE(uc[6].data.w1);
            us[n++] = Parser.GetUInt16_BE(uc[6].data.w2);
            us[n++] = Parser.GetUInt16_BE(uc[6].data.w3);
            us[n++] = Parser.GetUInt16_BE(uc[7].data.w0); // unit #15
            us[n++] = Parser.GetUInt16_BE(uc[7].data.w1);
            us[n++] = Parser.GetUInt16_BE(uc[7].data.w2);
            us[n++] = Parser.GetUInt16_BE(uc[7].data.w3);
            us[n++] = Parser.GetUInt16_BE(uc[8].data.w0); // unit #17
            us[n++] = Parser.GetUInt16_BE(uc[8].data.w1);
            us[n++] = Parser.GetUInt16_BE(uc[8].data.w2);
            us[n++] = Parser.GetUInt16_BE(uc[8].data.w3);
            us[n++] = Parser.GetUInt16_BE(uc[9].data.w0); // unit #19
            us[n++] = Parser.GetUInt16_BE(uc[9].data.w1);
            us[n++] = Parser.GetUInt16_BE(uc[9].data.w2);
            us[n++] = Parser.GetUInt16_BE(uc[9].data.w3);
            us[n++] = Parser.GetUInt16_BE(uc[10].data.w0); // unit #21
            us[n++] = Parser.GetUInt16_BE(uc[10].data.w1);
            us[n++] = Parser.GetUInt16_BE(uc[10].data.w2);
            us[n++] = Parser.GetUInt16_BE(uc[10].data.w3);
            us[n++] = Parser.GetUInt16_BE(uc[11].data.w0); // unit #23
            us[n++] = uc[11].data.b2;
            us[n++] = uc[11].data.b3;
            us[n++] = uc[11].data.b4;
            us[n++] = uc[11].data.b5;
            us[n++] = uc[11].data.b6;
            us[n++] = uc[11].data.b7;
            us[n++] = uc[12].data.b0;
            us[n++] = uc[12].data.b1;
            us[n++] = Parser.GetUInt16_BE(uc[12].data.w1); // unit #25
            us[n++] = Parser.GetUInt16_BE(uc[12].data.w2);
            us[n++] = Parser.GetUInt16_BE(uc[12].data.w3);
            us[n++] = Parser.GetUInt16_BE(uc[13].data.w0); // unit 26
            us[n++] = Parser.GetUInt16_BE(uc[13].data.w1);
            us[n++] = Parser.GetUInt16_BE(uc[13].data.w2);
            us[n++] = Parser.GetUInt16_BE(uc[13].data.w3);
            us[n++] = uc[14].data.b0; // unit 27
            us[n++] = uc[14].data.b1;
            us[n++] = uc[14].data.b2;
            us[n++] = uc[14].data.b3;
            us[n++] = uc[14].data.b4;
            us[n++] = uc[14].data.b5;
            us[n++] = uc[14].data.b6;
            us[n++] = uc[14].data.b7;
            us[n++] = uc[15].data.b0; // unit 28
            us[n++] = uc[15].data.b1;
            us[n++] = uc[15].data.b2;
            us[n++] = uc[15].data.b3;
            us[n++] = uc[15].data.b4;
            us[n++] = uc[15].data.b5;
            us[n++] = uc[15].data.b6;
            us[n++] = uc[15].data.b7;
            us[n++] = uc[16].data.b0; // unit 29
            us[n++] = uc[16].data.b1;
            us[n++] = uc[16].data.b2;
            us[n++] = uc[16].data.b3;
            us[n++] = uc[16].data.b4;
            us[n++] = uc[16].data.b5;
            us[n++] = uc[16].data.b6;
            us[n++] = uc[16].data.b7;
            us[n++] = uc[17].data.b0; // unit 30
            us[n++] = uc[17].data.b1;
            us[n++] = uc[17].data.b2;

            return us;
        }

        /// <summary>
        /// Public counterpart to UnpackFrame for set 3 frames; each call dequeues one frame from
        /// frameQ. It takes only w2 and w3 from the first packet, all four words from packets 1–20,
        /// and w0 and w1 from the last packet.
        /// </summary>
        public ushort[] UnpackMotecSet3Message()
        {
            CAN_Packet[] uc = new CAN_Packet[MOTEC_SET3_FRAME_SIZE];
            ushort[] us = new ushort[MOTEC_SET3_NUMOFCHANS];

            if (!frameQ.IsEmpty)
            {
                // build ushort array from the 8-bit data fields
                uc = frameQ.Read();
            }

            // assemble final data set from bitmapped fields
            int n = 0;
            int p = 0;
            us[n++] = Parser.GetUInt16_BE(uc[0].data.w2);
            us[n++] = Parser.GetUInt16_BE(uc[0].data.w3);

            // When the loop ends, p is 21, the last packet, whose b4–b7 carry the CRC read by
            // DoMotecSet3Checksum.
            for (p = 1; p < MOTEC_SET3_FRAME_SIZE - 1; p++)  // skip the first & last messages from the frame
            {
                us[n++] = Parser.GetUInt16_BE(uc[p].data.w0);
                us[n++] = Parser.GetUInt16_BE(uc[p].data.w1);
                us[n++] = Parser.GetUInt16_BE(uc[p].data.w2);
                us[n++] = Parser.GetUInt16_BE(uc[p].data.w3);
            }

            us[n++] = Parser.GetUInt16_BE(uc[p].data.w0);
            us[n++] = Parser.GetUInt16_BE(uc[p].data.w1);

            return us;
        }
        /// <summary>
        /// Same big-endian byte pairing as UnpackHaltechV2Data, for the one contiguous range
        /// 0x400–0x41D; other IDs give zeros.
        /// </summary>
        public ushort[] UnpackMotecV8SCData(CAN_Packet pkt)
        {
            ushort[] us = new ushort[4];

            if (pkt.id >= MOTEC_V8SC_PKT1 && pkt.id <= MOTEC_V8SC_PKT30)
            {
                us[0] = (ushort)((pkt.data.b0 << 8) | pkt.data.b1);
                us[1] = (ushort)((pkt.data.b2 << 8) | pkt.data.b3);
                us[2] = (ushort)((pkt.data.b4 << 8) | pkt.data.b5);
                us[3] = (ushort)((pkt.data.b6 << 8) | pkt.data.b7);
            }
            else
            {
                if (log != null)
                    log.LogDebug("Unknown ID address received from Motec V8SC ECU");
            }
            return us;
        }

        // unpack CAN frame contents
        public ushort[] UnpackFrame()
        {
            ushort[] us = null;

            if (ecuType == ECU_HALTECH_V1)
            {
                us = UnpackHaltechMessage();
            }
            else if (ecuType == ECU_MOTEC_SET1)
            {
                us = UnpackMotecSet1Message();
            }
            else
            {
                throw new ArgumentException("Invalid ecuType");
            }

            return us;
        }

        public ushort[] UnpackIOExpData(CAN_Packet pkt)
        {
            ushort[] us =new ushort[IOEXP_NUM_OF_VALUES];

            // Masking keeps the low 12 bits: b0 = 0x1A and b1 = 0xBC give 0x1ABC & 0xFFF = 0xABC =
            // 2748.
            if (pkt.id == IOEXP_A_ID_1 || pkt.id == IOEXP_B_ID_1)
            {
                // 4 inputs with range of 0 to 5vdc, mask upper 4 bits of 12-bit value
                us[0] =(ushort)(((pkt.data.b0 << 8) | pkt.data.b1)&0xFFF);
                us[1] =(ushort)(((pkt.data.b2 << 8) | pkt.data.b3)&0xFFF);
                us[2] =(ushort)(((pkt.data.b4 << 8) | pkt.data.b5)&0xFFF);
                us[3] =(ushort)(((pkt.data.b6 << 8) | pkt.data.b7)&0xFFF);
            }
            else if (pkt.id >= IOEXP_A_ID_2 && pkt.id <= IOEXP_B_ID_3)
            {
                // 4 inputs with range of 0 to 10vdc, shift off 6-bits to remove remainder
                us[0] =(ushort)(((pkt.data.b0 << 8) | pkt.data.b1)>>6);
                us[1] =(ushort)((pkt.data.b2 << 8 | pkt.data.b3)>>6);
                us[2] =(ushort)(((pkt.data.b4 << 8) | pkt.data.b5)>>6);
                us[3] =(ushort)((pkt.data.b6 << 8 | pkt.data.b7)>>6);
            }
            else if (pkt.id == IOEXP_A_STS || pkt.id == IOEXP_B_STS)
            {
                // Masking with 0xCF clears bits 4 and 5 of b0; the 0xFFFF mask on the next line
                // has no effect on a 16-bit value.
                us[0] =(ushort)(pkt.data.b0&0xCF);    // board temp
                us[1] =(ushort)((pkt.data.b1 << 8 | pkt.data.b2)&0xFFFF);    // 16-bit counter
                us[2] = 0;
                us[3] = 0;
            }
            else
            {
                if (log != null)
                    log.LogDebug("Unknown ECU address received for IO Expander");
            }

            return us;
        }

        /// <summary>
        /// TC4 IDs get four values and every other ID gets two. The final branch handles every ID
        /// that is not a data ID, status or unknown, with no logging.
        /// </summary>
        public ushort[] UnpackTCData(CAN_Packet pkt)
        {
            ushort[] us = null;

            if (pkt.id == TC4A_ID || pkt.id == TC4B_ID)
            {
                us = new ushort[TC4_NUM_OF_INPUTS];
            }
            else
            {
                us = new ushort[TC2_NUM_OF_INPUTS];
            }

            if (pkt.id == TC2A_ID || pkt.id == TC2B_ID)
            {
                // 2 inputs with range of 0 to 5vdc, mask upper 4 bits of 12-bit value
                us[0] =(ushort)(((pkt.data.b0 << 8) | pkt.data.b1)&0xFFF);
                us[1] =(ushort)(((pkt.data.b2 << 8) | pkt.data.b3)&0xFFF);
            }
            else if (pkt.id == TC4A_ID || pkt.id == TC4B_ID)
            {
                // 4 inputs with range of 0 to 10vdc
                us[0] =(ushort)(((pkt.data.b0 << 8) | pkt.data.b1)&0xFFF);
                us[1] =(ushort)(((pkt.data.b2 << 8) | pkt.data.b3)&0xFFF);
                us[2] =(ushort)(((pkt.data.b4 << 8) | pkt.data.b5)&0xFFF);
                us[3] =(ushort)(((pkt.data.b6 << 8) | pkt.data.b7)&0xFFF);
            }
            else
            {
                // Masking with 0x4F keeps bits 0–3 and 6 of b0; bytes b1 and b2 form the second
                // value with b1 high.
                us[0] = (ushort)(pkt.data.b0 & 0x4f);
                us[1] = (ushort)((pkt.data.b1 << 8 | pkt.data.b2) & 0xFFFF);
            }
            return us;
        }
    }
}
