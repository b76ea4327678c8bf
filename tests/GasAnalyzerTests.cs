using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MiriTor.Connection;
using MiriTor.GasAnalyzer;
using MiriTor.Serial;
using Xunit;

namespace Dyno.Tests
{
    public class GasAnalyzerTests
    {
        [Fact]
        public void AnalyserGetsReadyServesPumpRequestAndPublishesGasData()
        {
            string dir = Path.Combine(Path.GetTempPath(), "gas-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string tty = Path.Combine(dir, "gas");
            Process analyser = Process.Start("socat", "pty,link=" + tty + ",raw,echo=0 \"EXEC:mono "
                + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FakeDevices.exe") + " gas 0 1450 120 230 2080\"");
            var connection = new DeviceConnection();
            var packets = new BlockingCollection<GasData_Packet>();
            try
            {
                Assert.True(DynoServerFixture.WaitFor(() => File.Exists(tty), 10));
                connection.Initialise();
                connection.getConfig = cb => new SerialPort.Config(tty);
                connection.sendGasData = packet => packets.Add(packet);
                new Thread(() => connection.Run(null)) { IsBackground = true }.Start();

                var pump = new DynoCAN_Packet();
                pump.SetId(eDeviceId.PC, eDeviceId.GAS_INTERFACE);
                pump.Cmd = DynoCAN_Packet.eCmd.DEVICE_CONTROL_1;
                pump.Param = DeviceConnection.PUMP_CONTROL;
                pump.Sub = DeviceConnection.CMD_ON;
                connection.ProcessRxServerReq(pump);

                GasData_Packet p;
                bool co2 = false;
                var sw = Stopwatch.StartNew();
                while (!co2 && sw.Elapsed.TotalSeconds < 60 && packets.TryTake(out p, 60000))
                    co2 = p.Param == DeviceConnection.CSTATE_CO2 && p.ValueUnsigned == 1450;
                Assert.True(co2, "no CO2 reading of 1450");
            }
            finally
            {
                connection.Stop();
                DynoServerFixture.Stop(analyser);
                try { Directory.Delete(dir, true); } catch { }
            }
        }
    }
}
