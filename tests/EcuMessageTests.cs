/*
 * Tests EcuMessage frame assembly and channel unpacking with hand-built CAN_Packets. It covers the
 * Haltech V1 path (type detection, a byte-sum checksum, a frame queued while the next one starts)
 * and the Motec Set 3 path (a header packet and a trailing big-endian CRC-32). It also covers the
 * single-packet unpackers and the slcan text parser and formatter in CANCore.
 */
using System.Text;
using MiriTor.CAN;
using MiriTor.ECU;
using MiriTor.Utilities;
using Xunit;

namespace Dyno.Tests
{
    public class EcuMessageTests
    {
        /// <summary>
        /// Sets length to the byte count and copies the bytes into data in order.
        /// </summary>
        private static CAN_Packet Packet(uint id, params byte[] bytes)
        {
            var p = new CAN_Packet { id = id, length = (byte)bytes.Length };
            for (int i = 0; i < bytes.Length; i++) p.data[i] = bytes[i];
            return p;
        }

        [Fact]
        public void HaltechFrameIsFoundCheckedAndUnpacked()
        {
            var ecu = new EcuMessage();
            CAN_Packet last = Packet(0x14, 0xFB, 0xFA, 2, 0);
            Assert.False(ecu.EcuTypeFound(Packet(0x10, 1, 2), EcuMessage.ECU_HALTECH_V1));
            Assert.False(ecu.EcuTypeFound(last, EcuMessage.ECU_HALTECH_V1));
            Assert.Equal(EcuMessage.ECU_HALTECH_V1, ecu.ecuType);

            CAN_Packet[] frame =
            {
                Packet(0x10, 0x12, 0x34, 0, 1, 0, 2, 9, 9), Packet(0x11, 0, 3, 0, 4, 0, 5, 0, 6),
                Packet(0x12, 0, 7, 0, 8, 9, 9, 0, 10), Packet(0x13, 0, 11, 0, 12, 0, 13, 30, 0xFC), last
            };
            // The checksum is the byte sum, mod 256, of the first three bytes of the last packet
            // and all 32 bytes of packets 0x10 to 0x13. For example, 0xFB + 0xFA + 2 = 0x1F7,
            // which keeps 0xF7 as a byte.
            byte sum = unchecked((byte)(0xFB + 0xFA + 2));
            for (int i = 0; i < 4; i++) for (int j = 0; j < 8; j++) sum += frame[i].data[j];
            // The checksum is off by one, so a full frame gives BadChecksum instead of NewFrame.
            frame[4].data.b3 = (byte)(sum + 1);
            for (int i = 0; i < 4; i++) Assert.Equal(EcuMessage.PacketStatus.Ok, ecu.ProcessPacket(frame[i]));
            Assert.Equal(EcuMessage.PacketStatus.BadChecksum, ecu.ProcessPacket(frame[4]));

            // A new EcuMessage drops the state left by the failed frame.
            ecu = new EcuMessage();
            ecu.EcuTypeFound(last, EcuMessage.ECU_HALTECH_V1);
            frame[4].data.b3 = sum;
            for (int i = 0; i < 4; i++) ecu.ProcessPacket(frame[i]);
            Assert.Equal(EcuMessage.PacketStatus.NewFrame, ecu.ProcessPacket(frame[4]));
            // The next frame's first packet arrives before the queued frame is unpacked.
            ecu.ProcessPacket(Packet(0x10, 0x56, 0x78));
            // The 0x0909 words in packets 0x10 and 0x12 and the last word of 0x13 are not
            // channels, which leaves 3+4+3+3 = 13. Channel 9 is therefore 10, not 0x0909. Channel
            // 0 is still 0x1234, not 0x5678, so the queued frame is unpacked, not the one just
            // started.
            ushort[] channels = ecu.UnpackFrame();
            Assert.Equal(13, channels.Length);
            Assert.Equal(0x1234, channels[0]);
            Assert.Equal(new ushort[] { 7, 8, 10, 11, 12, 13 }, new[] { channels[7], channels[8], channels[9], channels[10], channels[11], channels[12] });
        }

        [Fact]
        public void MotecSet3FrameStartsAtHeaderAndCarriesCrc32()
        {
            // 0xCBF43926 is the standard CRC-32 check value for "123456789", so this fixes which
            // CRC-32 variant is in use.
            Assert.Equal(0xCBF43926u, CrcCalc.Calculate_CRC32(Encoding.ASCII.GetBytes("123456789"), 9));

            // The 176 bytes fill 22 packets of 8. Bytes 0 to 171 start with the header 82 81 80,
            // and bytes 172 to 175 carry the CRC-32 of those 172 bytes, most significant byte
            // first.
            byte[] all = new byte[176];
            for (int i = 0; i < 172; i++) all[i] = (byte)i;
            all[0] = 0x82; all[1] = 0x81; all[2] = 0x80;
            uint crc = CrcCalc.Calculate_CRC32(all, 172);
            all[172] = (byte)(crc >> 24); all[173] = (byte)(crc >> 16); all[174] = (byte)(crc >> 8); all[175] = (byte)crc;
            var ecu = new EcuMessage();
            // A packet that comes before any header is accepted as Ok without starting a frame.
            Assert.Equal(EcuMessage.PacketStatus.Ok, ecu.ProcessMotecSet3Packet(Packet(0x5F1, 1, 2, 3, 4, 5, 6, 7, 8)));
            for (int p = 0; p < 22; p++)
            {
                CAN_Packet pkt = Packet(0x5F1, all[8 * p], all[8 * p + 1], all[8 * p + 2], all[8 * p + 3], all[8 * p + 4], all[8 * p + 5], all[8 * p + 6], all[8 * p + 7]);
                // The header packet is offered to CheckForStartOfFrame. The other 21 packets go
                // through ProcessMotecSet3Packet, and the last of them completes the frame.
                if (p == 0) Assert.True(ecu.CheckForStartOfFrame(pkt));
                else Assert.Equal(p == 21 ? EcuMessage.PacketStatus.NewFrame : EcuMessage.PacketStatus.Ok, ecu.ProcessMotecSet3Packet(pkt));
            }
            // The first 4 bytes are not channels: (172 - 4) / 2 = 84 big-endian words. Channel 0
            // is bytes 4 and 5 (0x0405), and channel 83 is bytes 170 and 171 (0xAAAB).
            ushort[] channels = ecu.UnpackMotecSet3Message();
            Assert.Equal(84, channels.Length);
            Assert.Equal(0x0405, channels[0]);
            Assert.Equal(0xAAAB, channels[83]);
        }

        [Fact]
        public void StreamedPacketsUnpackWithTheirMasks()
        {
            var ecu = new EcuMessage();
            // On 0x2C0 each word is masked to 12 bits, so 0xFFFF gives 0x0FFF and 0x1234 gives
            // 0x0234. On 0x2C2 each word is shifted right by 6, so 0xFFC0 gives 0x3FF and 0x1234
            // gives 0x48. Haltech V2 keeps all 16 bits.
            Assert.Equal(new ushort[] { 0x0FFF, 0x0234, 0, 0x0102 }, ecu.UnpackIOExpData(Packet(0x2C0, 0xFF, 0xFF, 0x12, 0x34, 0, 0, 1, 2)));
            Assert.Equal(new ushort[] { 0x3FF, 0x48, 0, 0 }, ecu.UnpackIOExpData(Packet(0x2C2, 0xFF, 0xC0, 0x12, 0x34, 0, 0, 0, 0)));
            Assert.Equal(new ushort[] { 0x1234, 0x5678, 0, 0xFFFF }, ecu.UnpackHaltechV2Data(Packet(0x3E4, 0x12, 0x34, 0x56, 0x78, 0, 0, 0xFF, 0xFF)));
            Assert.Equal(4, ecu.UnpackTCData(Packet(0x2DC, 0, 1, 0, 2, 0, 3, 0, 4)).Length);
        }

        [Fact]
        public void SlcanFramesParseAndFormat()
        {
            CAN_Packet p;
            // The slcan text is 't', a three-hex-digit id, a length digit, then that many data
            // bytes in hex.
            Assert.True(CANCore.TryParseFrame("t5F1882818001020304FF", out p));
            Assert.Equal(0x5F1u, p.id);
            // The first data word read big-endian gives 0x8281.
            Assert.Equal(0x8281, Parser.GetUInt16_BE(p.data.w0));
            Assert.Equal("t5F1882818001020304FF", CANCore.FormatFrame(p));
            // A frame whose data is shorter than its length digit is rejected, and so is text that
            // is not a frame.
            Assert.False(CANCore.TryParseFrame("t5F1882", out p));
            Assert.False(CANCore.TryParseFrame("\a", out p));
        }
    }
}
