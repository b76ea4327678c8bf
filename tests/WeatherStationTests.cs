/*
 * Starts a weather-station client through the shared server fixture and asserts that messages
 * matching given command, flag, parameter and data values were seen during that run.
 */
using MiriTor.Connection;
using Xunit;

namespace Dyno.Tests
{
    /// <summary>
    /// Being in this xUnit collection means all its tests share one DynoServerFixture and do not
    /// run in parallel with each other.
    /// </summary>
    [Collection("DynoServer")]
    public class WeatherStationTests
    {
        private readonly DynoServerFixture fx;

        public WeatherStationTests(DynoServerFixture fx) { this.fx = fx; }

        [Fact]
        public void StationReadingsReachConsumerThroughClientService()
        {
            // Disposing the run at the end of the block happens even when an assertion fails.
            using (var run = fx.StartClient("DynoClientWSTN", "wstn 23.25 45.5 1013.25", "", eProducerType.WeatherStation, eConnectMode.Listener))
            {
                Assert.True(run.Seen(m => (byte)m.PacketCmd == 0x25 && m.PacketFlags == 0x80), "no valid status packet");
                Assert.True(run.Seen(m => (byte)m.PacketCmd == 0x0F && m.PacketParam == 27 && m.PacketData() == 4650), "no temperature packet of 23.25 C");
            }
        }
    }
}
