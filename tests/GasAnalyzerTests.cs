/*
 * Runs the gas analyser DeviceConnection against FakeDevices.exe in gas mode, which socat presents
 * as a pseudo-terminal. The fake writes each command it receives to stderr, and those lines are
 * gathered in a queue for the assertions. A pump-on request must lead to a published CO2 reading
 * of 1450. A zero asked for while pumping must then produce the stop-data, stop-pump and calibrate
 * commands in that order. Cleanup stops the connection, then socat, then deletes the temporary
 * directory.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
        public void AnalyserGetsReadyServesPumpRequestPublishesGasDataAndZeroesAfterPumping()
        {
            string dir = Path.Combine(Path.GetTempPath(), "gas-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string tty = Path.Combine(dir, "gas");
            // socat creates a pty linked at tty and runs the fake on its other side; 1450 is the
            // CO2 value the test later waits for.
            var psi = new ProcessStartInfo("socat", "pty,link=" + tty + ",raw,echo=0 \"EXEC:mono "
                + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FakeDevices.exe") + " gas 0 1450 120 230 2080\"") { UseShellExecute = false, RedirectStandardError = true };
            Process analyser = Process.Start(psi);
            var commands = new ConcurrentQueue<string>();
            analyser.ErrorDataReceived += (s, e) => { if (e.Data != null) commands.Enqueue(e.Data); };
            analyser.BeginErrorReadLine();
            var connection = new DeviceConnection();
            var packets = new BlockingCollection<GasData_Packet>();
            try
            {
                // The pty link must exist before the connection is configured to open it.
                Assert.True(DynoServerFixture.WaitFor(() => File.Exists(tty), 10));
                // Initialise is called before the callbacks are set and before Run starts on its
                // thread.
                connection.Initialise();
                connection.getConfig = cb => new SerialPort.Config(tty);
                connection.sendGasData = packet => packets.Add(packet);
                new Thread(() => connection.Run(null)) { IsBackground = true }.Start();

                // Builds a PC-to-gas-interface DEVICE_CONTROL_1 request carrying the given
                // parameter.
                Func<byte, DynoCAN_Packet> request = param =>
                {
                    var packet = new DynoCAN_Packet();
                    packet.SetId(eDeviceId.PC, eDeviceId.GAS_INTERFACE);
                    packet.Cmd = DynoCAN_Packet.eCmd.DEVICE_CONTROL_1;
                    packet.Param = param;
                    return packet;
                };
                var pump = request(DeviceConnection.PUMP_CONTROL);
                pump.Sub = DeviceConnection.CMD_ON;
                connection.ProcessRxServerReq(pump);

                GasData_Packet p;
                bool co2 = false;
                var sw = Stopwatch.StartNew();
                // The loop is bounded both by the stopwatch and by the timeout of each take.
                // Readings that are not a CO2 of 1450 are skipped.
                while (!co2 && sw.Elapsed.TotalSeconds < 60 && packets.TryTake(out p, 60000))
                    co2 = p.Param == DeviceConnection.CSTATE_CO2 && p.ValueUnsigned == 1450;
                Assert.True(co2, "no CO2 reading of 1450");

                // A zero asked for while pumping is kept through the status replies: data and
                // pump stop (BD, A5), then the analyser is calibrated (A2).
                Assert.True(DynoServerFixture.WaitFor(() => commands.Contains("gas: command BC"), 5));
                // Counting the queue first means only commands sent after the calibrate request
                // are looked at.
                int before = commands.Count;
                connection.ProcessRxServerReq(request(DeviceConnection.CALIBRATE_CONTROL));
                Assert.True(DynoServerFixture.WaitFor(() => commands.Skip(before).Contains("gas: command A2"), 15), "no calibrate command");
                string[] stopAndZero = { "gas: command BD", "gas: command A5", "gas: command A2" };
                // Where keeps only the three expected commands, so the assertion checks both that
                // each was sent and their order.
                Assert.Equal(stopAndZero, commands.Skip(before).Where(stopAndZero.Contains).Take(3));
            }
            finally
            {
                connection.Stop();
                DynoServerFixture.Stop(analyser);
                // A failure to delete is ignored so it cannot hide the test's result.
                try { Directory.Delete(dir, true); } catch { }
            }
        }
    }
}
