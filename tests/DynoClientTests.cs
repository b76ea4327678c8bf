/*
 * Integration tests that run each client service against the shared DynoServer from the DynoServer
 * collection. Each test starts a fake device on a pty and the client service, waits for a producer
 * of the expected type, and registers a test consumer on it. Traffic is then checked both ways.
 * Packets forwarded to the consumer are awaited with Seen, and packets the consumer sends are
 * confirmed by lines the fake device writes to stderr, which end up in the fixture's Errors queue.
 * The using block stops the consumer, client and device at the end of each test.
 */
using System.Linq;
using MiriTor.Connection;
using MiriTor.DynoServer;
using Xunit;

namespace Dyno.Tests
{
    /// <summary>
    /// Shares one DynoServerFixture, and so one server process, with every class in the DynoServer
    /// collection; xUnit runs the tests of one collection one after another.
    /// </summary>
    [Collection("DynoServer")]
    public class DynoClientTests
    {
        private readonly DynoServerFixture fx;

        public DynoClientTests(DynoServerFixture fx) { this.fx = fx; }

        /// <summary>
        /// Builds a SET_CONFIG packet from the PC to the pit master carrying the given parameter,
        /// which the tests later look for at the device end.
        /// </summary>
        private static DynoCAN_Packet Command(byte param)
        {
            var p = new DynoCAN_Packet();
            p.SetId(eDeviceId.PC, eDeviceId.PIT_MASTER);
            p.Cmd = DynoCAN_Packet.eCmd.SET_CONFIG;
            p.Param = param;
            return p;
        }

        [Fact]
        public void SerialDynoGroupDataReachesConsumerAndServerFrameReachesDyno()
        {
            // The producer shows the dyno's type (4) and serial number once the dyno answered.
            using (var run = fx.StartClient("DynoClientSerial", "sdyno 4 SD1234", "",
                p => p.DynoType == (ushort)eProducerType.Motorbike && p.Serial.StartsWith("SD1234"), eConnectMode.Controller))
            {
                // A CalData_D16 packet with parameter 11 shows the serial client is forwarding
                // group data to the consumer.
                Assert.True(run.Seen(m => m.PacketCmd == DynoCAN_Packet.eCmd.CalData_D16 && m.PacketParam == 11), "no group value");
                run.consumer.Send(Command(7));
                // The fake dyno logs each frame it receives, and the last byte of the expected
                // prefix is the parameter given to Command.
                Assert.True(DynoServerFixture.WaitFor(() => fx.Errors.Any(l => l.StartsWith("sdyno: type 1 01-02-2F-07")), 10), "frame not at the dyno");
            }
        }

        [Fact]
        public void ObdRequestFromConsumerIsAnsweredWithAdapterValue()
        {
            using (var run = fx.StartClient("DynoClientOBDII", "obd 1000", "", eProducerType.OBDII, eConnectMode.Controller))
            {
                // Status packets (flags in data[2]) say when the adapter has been set up (0x20).
                Assert.True(run.Seen(m => m.PacketCmd == DynoCAN_Packet.eCmd.OBD2_STATUS && (m.Packet.data[2] & 0x20) != 0), "adapter not set up");
                // An OBD2_STATUS packet with param 0x80 asks for the run to be turned on, and the
                // next status reply must show that bit in data[2] before data is requested.
                var on = new DynoCAN_Packet();
                on.SetId(eDeviceId.PC, eDeviceId.OBD2);
                on.Cmd = DynoCAN_Packet.eCmd.OBD2_STATUS;
                on.Param = 0x80;
                run.consumer.Send(on);
                Assert.True(run.Seen(m => m.PacketCmd == DynoCAN_Packet.eCmd.OBD2_STATUS && (m.Packet.data[2] & 0x80) != 0), "run not on");

                var request = new DynoCAN_Packet();
                request.SetId(eDeviceId.PC, eDeviceId.OBD2);
                request.Cmd = DynoCAN_Packet.eCmd.OBD2_DATA;
                request.Param = 0x0C;
                request.Sub = 0x10;
                run.consumer.Send(request);
                CANDataMessage answer = null;
                // The assignment inside the predicate captures the matching packet, so its value
                // can be compared with what the fake adapter logged.
                Assert.True(run.Seen(m => m.PacketCmd == DynoCAN_Packet.eCmd.OBD2_DATA && m.PacketParam == 0x0C && (answer = m) != null), "no answer");
                // The expected log line is rebuilt from the answer's value split into high and low
                // bytes; for example, 0x1F40 gives "41 0C 1F 40".
                string sent = string.Format("obd: 010C -> 41 0C {0:X2} {1:X2}", answer.PacketData() >> 8, answer.PacketData() & 0xFF);
                Assert.Contains(sent, fx.Errors);
            }
        }

        [Fact]
        public void EcuChannelsReachConsumerThroughCanAdapter()
        {
            // CAN_SPEED=500 is passed through the cfg, and the fake adapter logging "ecu: S6"
            // shows the setting reached the adapter.
            using (var run = fx.StartClient("DynoClientECU", "ecu haltech1 1234", "CAN_SPEED=500\r\n", eProducerType.oldECU, eConnectMode.Listener))
            {
                Assert.True(run.Seen(m => m.PacketCmd == DynoCAN_Packet.eCmd.ECU_DATA && m.PacketParam == 0 && m.PacketData() == 1234), "no channel 0 of 1234");
                Assert.True(fx.Errors.Contains("ecu: S6"), "CAN speed not set");
            }
        }

        [Fact]
        public void UsbDynoPacketsReachConsumerAfterOneFlushAndServerFrameReachesDyno()
        {
            // Raw type 2 is a "3d" dyno.
            using (var run = fx.StartClient("DynoClientUSB", "usb 2", "", eProducerType.ProducerType3d, eConnectMode.Controller))
            {
                Assert.True(run.Seen(m => m.PacketCmd == DynoCAN_Packet.eCmd.CURRENT_STATE && m.PacketParam == 1), "no dyno packet");
                run.consumer.Send(Command(9));
                Assert.True(DynoServerFixture.WaitFor(() => fx.Errors.Any(l => l.StartsWith("usb: packet 02-2F-09")), 10), "frame not at the dyno");
                // Counts the DynoStatusRequest frames the fake dyno logged. Exactly one means the
                // client flushed once and did not repeat it.
                string flush = string.Format("usb: packet 01-{0:X2}-01", (byte)DynoCAN_Packet.eCmd.DynoStatusRequest);
                Assert.Equal(1, fx.Errors.Count(l => l.StartsWith(flush)));
            }
        }
    }
}
