using MiriTor.Connection;
using MiriTor.FuelFlow;
using Xunit;

namespace Dyno.Tests
{
    [Collection("DynoServer")]
    public class FuelFlowTests
    {
        private readonly DynoServerFixture fx;

        public FuelFlowTests(DynoServerFixture fx) { this.fx = fx; }

        [Fact]
        public void MeterChannelsReachConsumerAndResetRequestReachesMeter()
        {
            // A negative meter 1 frequency must be sent as rate 0, not break the line.
            using (var run = fx.StartClient("DynoClientFUEL", "fuel -12.5 30",
                "FFM1_PULSES_PER_LITRE=1000\r\nFFM2_PULSES_PER_LITRE=1000\r\n", eProducerType.FuelFlow, eConnectMode.Controller))
            {
                Assert.True(run.Seen(m => m.PacketParam == DeviceConnection.PKT_ID_FUEL_RATE1 && m.PacketData() == 0), "meter 1 rate");
                Assert.True(run.Seen(m => m.PacketParam == DeviceConnection.PKT_ID_FUEL_RATE2 && m.PacketData() == 1800), "meter 2 rate of 30 Hz at 1000 pulses/l");
                Assert.True(run.Seen(m => m.PacketParam == DeviceConnection.PKT_ID_FUEL_MEASURED_M2_LOW && m.PacketData() >= 90), "meter 2 count");

                var reset = new DynoCAN_Packet();
                reset.Cmd = DynoCAN_Packet.eCmd.DEVICE_CONTROL_1;
                reset.Param = 1;
                reset.Sub = 2;
                run.consumer.Send(reset);
                Assert.True(run.Seen(m => m.PacketParam == DeviceConnection.PKT_ID_FUEL_MEASURED_M2_LOW && m.PacketData() < 60), "meter 2 count was not reset");
            }
        }
    }
}
