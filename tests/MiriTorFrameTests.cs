/*
 * Checks MiriTor framing without a network. It covers TCP frames that carry a CANDataMessage, UDP
 * discovery datagrams, rejection of bad frame sizes, and the wrapped serial form of DynoCAN_Packet
 * with its CRC-16.
 */
using System;
using System.Linq;
using MiriTor.Connection;
using MiriTor.DynoServer;
using MiriTor.Utilities;
using Xunit;

namespace Dyno.Tests
{
    public class MiriTorFrameTests
    {
        /// <summary>
        /// Data 0xA0A0 puts 0xA0 bytes inside the payload, the same value the wrapped form starts
        /// with, so the wrapping must escape them.
        /// </summary>
        private static DynoCAN_Packet Packet()
        {
            var p = new DynoCAN_Packet();
            p.SetId(eDeviceId.WEATHER_STATION, eDeviceId.PC);
            p.Cmd = (DynoCAN_Packet.eCmd)0x0F;
            p.Param = 27;
            p.SetDataValue((ushort)0xA0A0);
            p.Timestamp = 0x1234;
            return p;
        }

        [Fact]
        public void CanDataFrameRoundTripsThroughTcpFraming()
        {
            byte[] frame = TCPPacket.ToByteArray(new CANDataMessage(Packet()));

            // The first two bytes are the big-endian total length, 16, which matches the byte
            // count GetMessage reports as used.
            Assert.Equal(new byte[] { 0, 16, 0, 0, 0, 8, 0, 0 }, frame.Take(8));
            // With 10 of the 16 bytes present the frame is incomplete, so MoreData is returned.
            Assert.Equal(TCPPacket.RxStatus.MoreData, TCPPacket.GetRxStatus(frame, 0, 10));
            Assert.Equal(TCPPacket.RxStatus.Done, TCPPacket.GetRxStatus(frame));
            int used;
            var msg = Assert.IsType<CANDataMessage>(TCPPacket.GetMessage(frame, out used));
            Assert.Equal(16, used);
            Assert.Equal(eDeviceId.WEATHER_STATION, msg.PacketSource);
            Assert.Equal(27, msg.PacketParam);
            Assert.Equal(0xA0A0, msg.PacketData());
            Assert.Equal(0x1234, msg.PacketTimestamp);
            Assert.False(msg.IsHeartbeat);
            Assert.True(new CANDataMessage(DynoCAN_Packet.Heartbeat).IsHeartbeat);
        }

        [Fact]
        public void UdpDiscoveryCarriesNulPaddedSyncString()
        {
            byte[] datagram = UDPPacket.ToByteArray(new DiscoveryMessage("Test producer"));

            // The datagram is a 14-byte sync string, "MiriTor" padded with NULs, followed by 6 and
            // then 32 more bytes.
            Assert.Equal(14 + 6 + 32, datagram.Length);
            Assert.Equal("MiriTor\0\0\0\0\0\0\0", System.Text.Encoding.ASCII.GetString(datagram, 0, 14));
            var msg = Assert.IsType<DiscoveryMessage>(UDPPacket.GetMessage(datagram));
            Assert.Equal("Test producer", msg.Identifier);
            // Changing one sync byte makes GetMessage throw instead of returning a message.
            datagram[3] = (byte)'x';
            Assert.Throws<ArgumentException>(() => UDPPacket.GetMessage(datagram));
        }

        [Fact]
        public void OversizedLengthIsRejected()
        {
            // A length field of 0x0409 is rejected, and so is a length of 1.
            Assert.Equal(TCPPacket.RxStatus.InvalidSize, TCPPacket.GetRxStatus(new byte[] { 0x04, 0x09, 0, 0 }));
            Assert.Equal(TCPPacket.RxStatus.InvalidSize, TCPPacket.GetRxStatus(new byte[] { 0, 1 }));
        }

        [Fact]
        public void WrappedSerialPacketEscapesA0AndCarriesCrc16()
        {
            var p = Packet();
            // The wrapped form is 0xA0, then its own total length, then the escaped body.
            // Unwrapping from index 2 must give back the CRC form, whose bytes 8 and 9 hold the
            // CRC-16 of bytes 0 to 7, low byte first.
            byte[] wrapped = p.ToWrappedArray();
            byte[] crcPacket = p.ToByteArrayCRC();

            Assert.Equal(0xA0, wrapped[0]);
            Assert.Equal(wrapped.Length, wrapped[1]);
            Assert.Equal(crcPacket, DynoCAN_Packet.FromWrappedArray(wrapped.Skip(2).ToArray()));
            ushort crc = CrcCalc.Calculate_CRC16(crcPacket, 8);
            Assert.Equal(crc, crcPacket[8] | crcPacket[9] << 8);
            // CRC-16/MODBUS check value
            Assert.Equal(0x4B37, CrcCalc.Calculate_CRC16(System.Text.Encoding.ASCII.GetBytes("123456789"), 9));
        }
    }
}
