/*
 * Runs a fake fuel-flow device client against the shared DynoServer, with a calibration config
 * passed as text. It checks that pressure, rate and count channels reach a Controller consumer,
 * and that a control packet from that consumer resets meter 2's measured count. run.Seen waits for
 * a message that matches its condition.
 */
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
                "FUEL_PRESSURE_ZERO_POINT_V=0.5\r\nFUEL_PRESSURE_HIGH_POINT_KPA=1000\r\nFUEL_PRESSURE_HIGH_POINT_V=4.5\r\n"
                + "ETHANOL_CONTENT_ZERO_POINT_HZ=50\r\nETHANOL_CONTENT_HIGH_POINT_HZ=150\r\nETHANOL_CONTENT_HIGH_POINT_PERCENT=100\r\n"
                + "FFM1_PULSES_PER_LITRE=1000\r\nFFM1_ADC_RREF_OHMS=300\r\nFFM2_PULSES_PER_LITRE=1000\r\nFFM2_ADC_RREF_OHMS=300\r\n",
                eProducerType.FuelFlow, eConnectMode.Controller))
            {
                // The meter's 2.5 V is 500.0 kPa between 0.5 V and 1000 kPa at 4.5 V.
                Assert.True(run.Seen(m => m.PacketParam == DeviceConnection.PKT_ID_FUEL_PRESSURE && m.PacketData() == 5000), "fuel pressure of 500.0 kPa");
                Assert.True(run.Seen(m => m.PacketParam == DeviceConnection.PKT_ID_FUEL_RATE1 && m.PacketData() == 0), "meter 1 rate");
                // 30 Hz ÷ 1000 pulses/l × 60 s = 1.8 l/min, which is sent as 1800.
                Assert.True(run.Seen(m => m.PacketParam == DeviceConnection.PKT_ID_FUEL_RATE2 && m.PacketData() == 1800), "meter 2 rate of 30 Hz at 1000 pulses/l");
                // The count has to reach at least 90 first, so the reset below can be told apart
                // from a count that has not yet grown.
                Assert.True(run.Seen(m => m.PacketParam == DeviceConnection.PKT_ID_FUEL_MEASURED_M2_LOW && m.PacketData() >= 90), "meter 2 count");

                // DEVICE_CONTROL_1 with Param 1 and Sub 2 is the request this test expects to
                // reset meter 2.
                var reset = new DynoCAN_Packet();
                reset.Cmd = DynoCAN_Packet.eCmd.DEVICE_CONTROL_1;
                reset.Param = 1;
                reset.Sub = 2;
                run.consumer.Send(reset);
                // The count was at least 90 before, so a value below 60 shows it restarted instead
                // of going on climbing.
                Assert.True(run.Seen(m => m.PacketParam == DeviceConnection.PKT_ID_FUEL_MEASURED_M2_LOW && m.PacketData() < 60), "meter 2 count was not reset");
            }
        }
    }
}
