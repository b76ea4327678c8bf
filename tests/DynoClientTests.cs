using System.Linq;
using MiriTor.Connection;
using Xunit;

namespace Dyno.Tests
{
    [Collection("DynoServer")]
    public class DynoClientTests
    {
        private readonly DynoServerFixture fx;

        public DynoClientTests(DynoServerFixture fx) { this.fx = fx; }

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
                Assert.True(run.Seen(m => m.PacketCmd == DynoCAN_Packet.eCmd.CalData_D16 && m.PacketParam == 11), "no group value");
                run.consumer.Send(Command(7));
                Assert.True(DynoServerFixture.WaitFor(() => fx.Errors.Any(l => l.StartsWith("sdyno: type 1 01-02-2F-07")), 10), "frame not at the dyno");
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
                string flush = string.Format("usb: packet 01-{0:X2}-01", (byte)DynoCAN_Packet.eCmd.DynoStatusRequest);
                Assert.Equal(1, fx.Errors.Count(l => l.StartsWith(flush)));
            }
        }
    }
}
