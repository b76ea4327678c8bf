/*
 * Unit tests for the byte-level parsers of four device protocols: gas analyzer replies, USB dyno
 * frames, serial dyno packets and fuel flow text lines. Each test builds a buffer by hand or with
 * the packet's own serializer and runs the static Parse or GetRxStatus method. It checks the
 * returned status and, where given, how many bytes were consumed, then corrupts or truncates the
 * buffer to reach the error statuses. The tests share no state and start no device or server
 * process.
 */
using System.Linq;
using System.Text;
using MiriTor.Connection;
using MiriTor.GasAnalyzer;
using MiriTor.SerialDyno;
using MiriTor.USBDyno;
using Xunit;
using FuelMessage = MiriTor.FuelFlow.DeviceMessage;

namespace Dyno.Tests
{
    public class DeviceFramingTests
    {
        [Fact]
        public void GasRepliesAreCheckedAndNakIsTold()
        {
            byte[] msg;
            int used;
            // A complete four-byte reply: Done with used 4 shows the parser consumes exactly one
            // frame.
            byte[] pumpAck = { 0x06, 0xA5, 0x00, 0x55 };
            Assert.Equal(GasMessage.ParseStatus.Done, GasMessage.Parse(pumpAck, out msg, out used));
            Assert.Equal(4, used);

            // Only the final byte changes and the length stays whole, so the parser reaches its
            // check and reports BadCrc instead of MoreData.
            pumpAck[3] = 0x56;
            Assert.Equal(GasMessage.ParseStatus.BadCrc, GasMessage.Parse(pumpAck, out msg, out used));

            // Seven bytes are too few for this frame, so the parser asks for more data instead of
            // failing.
            byte[] partStatus = { 0x06, 0x01, 0x0A, 0, 0, 0, 0 };
            Assert.Equal(GasMessage.ParseStatus.MoreData, GasMessage.Parse(partStatus, out msg, out used));

            // A buffer starting 0x15 is reported as Nack, and all five of its bytes are consumed.
            byte[] nak = { 0x15, 0xBC, 0, 0, 0 };
            Assert.Equal(GasMessage.ParseStatus.Nack, GasMessage.Parse(nak, out msg, out used));
            Assert.Equal(5, used);
        }

        [Fact]
        public void UsbFrameIsTakenAsSoonAsItIsCompleteAndCrcIsChecked()
        {
            // The frame comes from the packet's own ToWrappedArray, so the test follows whatever
            // wrapping and checksum that method writes.
            var flush = new DynoCAN_Packet();
            flush.id = 0x20;
            flush.cmd = (byte)DynoCAN_Packet.eCmd.DynoStatusResponse;
            flush.data = new byte[] { (byte)DynoCAN_Packet.DynoStatusResponseParam.Flush, 0, 0xA5, 0x55 };
            flush.Timestamp = 0xA0A0;
            byte[] frame = flush.ToWrappedArray();
            USBMessage msg;
            int used;

            Assert.Equal(USBMessage.ParseStatus.Done, USBMessage.Parse(frame, out msg, out used));
            Assert.Equal(frame.Length, used);
            Assert.True(msg.IsFlushResponse());
            Assert.Equal(0xA0A0, msg.Timestamp);

            // Flipping the last bit still gives Done, but with IsPktValid false and used 1. The
            // bad frame is reported while only one byte is consumed, so parsing can resume from
            // the next byte.
            frame[frame.Length - 1] ^= 1;
            Assert.Equal(USBMessage.ParseStatus.Done, USBMessage.Parse(frame, out msg, out used));
            Assert.False(msg.IsPktValid);
            Assert.Equal(1, used);
        }

        [Fact]
        public void SerialDynoFramesCarryChecksumAndResync()
        {
            byte[] frame = SerialPacket.ToByteArray(new DynoTypeReqMessage());
            // The first nine bytes of a type request are fixed, and the slice pins the header
            // layout that ToByteArray produces.
            Assert.Equal(new byte[] { 0x37, 0x55, 0xA0, 5, 5, 1, 0, 0, 0 }, frame.Take(9));
            Assert.Equal(SerialPacket.RxStatus.Done, SerialPacket.GetRxStatus(frame));
            // Withholding the last byte gives MoreData. Starting at offset 1 skips the first byte,
            // so the sync check fails.
            Assert.Equal(SerialPacket.RxStatus.MoreData, SerialPacket.GetRxStatus(frame, 0, frame.Length - 1));
            Assert.Equal(SerialPacket.RxStatus.BadSync, SerialPacket.GetRxStatus(frame, 1, frame.Length - 1));
            // Altering one byte inside the frame while its length is unchanged makes the checksum
            // mismatch.
            frame[5] ^= 1;
            Assert.Equal(SerialPacket.RxStatus.BadCheck, SerialPacket.GetRxStatus(frame));
        }

        [Fact]
        public void FuelLinesTooShortOrWithoutEndAreRejected()
        {
            FuelMessage msg;
            int used;
            // A full CRLF-terminated line. The negative first field shows signed floats are
            // accepted, and 8u is read back as the second meter's pulse count.
            byte[] line = Encoding.ASCII.GetBytes("DDFuelFlowV1_0,-1.5,7,12000,2,8,12000,2.5,50,100,10,1.5,\r\n");
            Assert.Equal(FuelMessage.ParseStatus.Done, FuelMessage.Parse(line, out msg, out used));
            Assert.Equal(-1.5f, msg.fuelFreqM1);
            Assert.Equal(8u, msg.fuelPulsesM2);

            // A terminated line with too few fields gives InvalidSize, a line with no end gives
            // MoreData, and 81 zero bytes with no header give BadSync.
            Assert.Equal(FuelMessage.ParseStatus.InvalidSize, FuelMessage.Parse(Encoding.ASCII.GetBytes("DDFuelFlowV1_0,1\r\n"), out msg, out used));
            Assert.Equal(FuelMessage.ParseStatus.MoreData, FuelMessage.Parse(Encoding.ASCII.GetBytes("DDFuelFlowV1_0,1,2"), out msg, out used));
            Assert.Equal(FuelMessage.ParseStatus.BadSync, FuelMessage.Parse(new byte[81], out msg, out used));
        }
    }
}
