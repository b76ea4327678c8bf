using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using MiriTor.Connection;
using MiriTor.DynoServer;
using MiriTor.IO;
using Xunit;

namespace Dyno.Tests
{
    [Collection("DynoServer")]
    public class WeatherStationTests
    {
        private readonly DynoServerFixture fx;

        public WeatherStationTests(DynoServerFixture fx) { this.fx = fx; }

        [Fact]
        public void StationReadingsReachConsumerThroughClientService()
        {
            fx.WaitForServer();
            string tty = Path.Combine(fx.Root, "wstn");
            File.WriteAllText(Path.Combine(fx.Root, "data", "Common", "DynoClientWSTN.cfg"),
                "*** weather station\r\nSERIAL_PORT=" + tty + "\r\nSERVER_ADDRESS=127.0.0.1\r\n");
            Process station = fx.Start("socat", "pty,link=" + tty + ",raw,echo=0 \"EXEC:mono "
                + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FakeDevices.exe") + " wstn 23.25 45.5 1013.25\"");
            Process client = fx.StartService("DynoClientWSTN.exe");
            var consumer = new ConsumerConnection("Test consumer");
            try
            {
                ProducerListReplyMessage.ProducerData[] wstn = null;
                Assert.True(DynoServerFixture.WaitFor(() =>
                    (wstn = DynoServerFixture.Producers().Where(p => p.DynoType == (ushort)eProducerType.WeatherStation).ToArray()).Length > 0, 30));

                var packets = new BlockingCollection<CANDataMessage>();
                consumer.onRecv = (m, d) => { var c = m as CANDataMessage; if (c != null && !c.IsHeartbeat) packets.Add(c); };
                new Thread(() => consumer.ConnectAndRun(IPAddress.Loopback, wstn[0].ID, eConnectMode.Listener, null)) { IsBackground = true }.Start();

                bool valid = false, temperature = false;
                var sw = Stopwatch.StartNew();
                CANDataMessage msg;
                while (!(valid && temperature) && sw.Elapsed.TotalSeconds < 30 && packets.TryTake(out msg, 30000))
                {
                    if ((byte)msg.PacketCmd == 0x25 && msg.PacketFlags == 0x80) valid = true;
                    if ((byte)msg.PacketCmd == 0x0F && msg.PacketParam == 27 && msg.PacketData() == 4650) temperature = true;
                }
                Assert.True(valid, "no valid status packet");
                Assert.True(temperature, "no temperature packet of 23.25 C");
            }
            finally
            {
                consumer.Stop();
                DynoServerFixture.Stop(client);
                DynoServerFixture.Stop(station);
            }
        }
    }
}
