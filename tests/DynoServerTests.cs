using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MiriTor.Connection;
using MiriTor.DynoServer;
using MiriTor.IO;
using Xunit;

namespace Dyno.Tests
{
    /// <summary>
    /// One DynoServer, run by mono-service as a user runs it, with its registry pointing the data
    /// directory at a temporary folder and its pings at 127.0.0.1.
    /// </summary>
    public class DynoServerFixture : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "dynoserver-" + Guid.NewGuid().ToString("N"));
        public readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DynoServer.exe");
        private readonly Process server;

        public DynoServerFixture()
        {
            string key = Path.Combine(Root, "reg", "LocalMachine", "software", "miritor", "dyno 7.1");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values>\n<value name=\"DATA DIRECTORY\" type=\"string\">" + Root + "/data</value>\n" +
                "<value name=\"PING ADDRESS\" type=\"string\">127.0.0.1</value>\n</values>\n");
            server = Start("mono-service", "--no-daemon -l:" + Root + "/lock " + Exe);
        }

        public Process Start(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "reg");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(psi);
        }

        public string Run(params string[] args)
        {
            using (var p = Start("mono", Exe + " " + string.Join(" ", args)))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        public string Report()
        {
            try
            {
                using (var s = new FileStream(Path.Combine(Root, "data", "DynoServer", "Logs", "ReportLog.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    return new StreamReader(s).ReadToEnd();
            }
            catch (IOException) { return ""; }
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(200);
            }
            return true;
        }

        public static bool Discovered()
        {
            IPEndPoint local;
            ClientConnection.DiscoveryReply reply;
            return new ClientConnection("probe").Discover(IPAddress.Loopback, out local, out reply) == IOStatus.Succeeded;
        }

        public void WaitForServer()
        {
            Assert.True(WaitFor(Discovered, 60), "the DynoServer never answered discovery");
        }

        public void Dispose()
        {
            try { server.Kill(); server.WaitForExit(5000); } catch { }
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    public class DynoServerTests : IClassFixture<DynoServerFixture>
    {
        private readonly DynoServerFixture fx;

        public DynoServerTests(DynoServerFixture fx) { this.fx = fx; }

        private static DynoCAN_Packet Packet(byte param)
        {
            var p = new DynoCAN_Packet();
            p.SetId(eDeviceId.WEATHER_STATION, eDeviceId.PC);
            p.Cmd = (DynoCAN_Packet.eCmd)0x0F;
            p.Param = param;
            p.SetDataValue((ushort)1234);
            return p;
        }

        private static ProducerConnection StartProducer(string serial, ManualResetEvent registered)
        {
            var producer = new ProducerConnection("Test producer", (ushort)eProducerType.WeatherStation, 0, serial);
            producer.onRegister = (status, data) => { if (status == IOStatus.Succeeded) registered.Set(); };
            new Thread(() => producer.ConnectAndRunWithRetries(IPAddress.Loopback, null)) { IsBackground = true }.Start();
            return producer;
        }

        [Fact]
        public void ProducerFramesReachControllerAndControllerFramesReachProducer()
        {
            fx.WaitForServer();
            var producerRegistered = new ManualResetEvent(false);
            var producer = StartProducer("RELAY1", producerRegistered);
            var atProducer = new BlockingCollection<CANDataMessage>();
            producer.onRecv = (m, d) => { var c = m as CANDataMessage; if (c != null && !c.IsHeartbeat) atProducer.Add(c); };
            try
            {
                Assert.True(producerRegistered.WaitOne(30000));
                byte[] id = new RegisterProducerMessage((ushort)eProducerType.WeatherStation, 0, Encoding.ASCII.GetBytes("RELAY1")).ProducerId;

                var consumer = new ConsumerConnection("Test consumer");
                var consumerRegistered = new ManualResetEvent(false);
                var atConsumer = new BlockingCollection<CANDataMessage>();
                consumer.onRegister = (status, data) => { if (status == IOStatus.Succeeded) consumerRegistered.Set(); };
                consumer.onRecv = (m, d) => { var c = m as CANDataMessage; if (c != null && !c.IsHeartbeat) atConsumer.Add(c); };
                new Thread(() => consumer.ConnectAndRun(IPAddress.Loopback, id, eConnectMode.Controller, null)) { IsBackground = true }.Start();
                try
                {
                    Assert.True(consumerRegistered.WaitOne(15000), "consumer registration failed");

                    producer.Send(Packet(27));
                    CANDataMessage got;
                    Assert.True(atConsumer.TryTake(out got, 5000));
                    Assert.Equal(27, got.PacketParam);
                    Assert.Equal(1234, got.PacketData());

                    consumer.Send(Packet(99));
                    Assert.True(atProducer.TryTake(out got, 5000));
                    Assert.Equal(99, got.PacketParam);
                }
                finally { consumer.Stop(); }
            }
            finally { producer.Stop(); }
        }

        [Fact]
        public void ServerStatusCountsRegisteredProducer()
        {
            fx.WaitForServer();
            var registered = new ManualResetEvent(false);
            var producer = StartProducer("STATUS1", registered);
            try
            {
                Assert.True(registered.WaitOne(30000));
                IPEndPoint local;
                ClientConnection.DiscoveryReply reply;
                Assert.Equal(IOStatus.Succeeded, new ClientConnection("status").Discover(IPAddress.Loopback, out local, out reply));
                using (var tcp = new TcpClient())
                {
                    tcp.Connect(IPAddress.Loopback, reply.message.PortNumber);
                    byte[] request = TCPPacket.ToByteArray(new ServerStatusRequestMessage());
                    tcp.GetStream().Write(request, 0, request.Length);
                    byte[] buffer = new byte[64];
                    int n = 0;
                    tcp.ReceiveTimeout = 5000;
                    while (n < 2 || n < buffer[1]) n += tcp.GetStream().Read(buffer, n, buffer.Length - n);

                    Assert.True(ServerStatusReplyMessage.IsValid(buffer, 2, n - 2));
                    var status = new ServerStatusReplyMessage(buffer, 2, n - 2);
                    Assert.True(status.ProducerCount >= 1);
                }
            }
            finally { producer.Stop(); }
        }

        [Fact]
        public void TorpedoMakesServerStandDownAndComeBack()
        {
            fx.WaitForServer();
            Assert.Contains("torpedo sent to: 127.0.0.1", fx.Run("torpedo", "127.0.0.1"));

            Assert.True(DynoServerFixture.WaitFor(() => fx.Report().Contains("= DynoServer_Torpedoed"), 10));
            Assert.False(DynoServerFixture.Discovered());
            Assert.True(DynoServerFixture.WaitFor(() => fx.Report().Contains("= DynoServer_Enabled"), 40));
            fx.WaitForServer();
        }

        [Fact]
        public void CommandWordsAnswerWithoutServiceManager()
        {
            Assert.Contains("torpedo <address>", fx.Run("help"));
            Assert.Contains("Local IP Address = 127.0.0.1", fx.Run("netstat"));
            Assert.Contains("Service DynoServer is not installed", fx.Run("start"));
            Assert.Contains("Service DynoServer is not installed", fx.Run("end"));
        }
    }
}
