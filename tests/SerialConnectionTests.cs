/*
 * Each test gets a new temporary directory, a new socat pty pair and a weather station
 * DeviceConnection running on a background thread. The constructor blocks until onConnect reports
 * success. Received messages are queued for Next, and onClose and onConnect signal AutoResetEvents
 * that the reconnect test waits on. Dispose stops the connection first and then socat.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using MiriTor.IO;
using MiriTor.Serial;
using MiriTor.WeatherStation;
using Xunit;

namespace Dyno.Tests
{
    /// <summary>
    /// SerialConnection's read loop, through the weather station's DeviceConnection, on a pty pair
    /// made by socat: the test writes the station's side at B.
    /// </summary>
    public class SerialConnectionTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "serial-" + Guid.NewGuid().ToString("N"));
        private readonly string portA;
        private readonly string portB;
        private Process pair;
        private readonly DeviceConnection connection = new DeviceConnection();
        private readonly BlockingCollection<DeviceMessage> received = new BlockingCollection<DeviceMessage>();
        private readonly AutoResetEvent connected = new AutoResetEvent(false);
        private readonly AutoResetEvent closed = new AutoResetEvent(false);

        public SerialConnectionTests()
        {
            Directory.CreateDirectory(dir);
            portA = Path.Combine(dir, "A");
            portB = Path.Combine(dir, "B");
            StartPair();
            connection.getConfig = cb => new SerialPort.Config(portA);
            // Short reset and retry timeouts let a reconnect happen well within the test's 10 s
            // waits.
            connection.resetTimeout = connection.retryTimeout = 200;
            connection.onRecv = (m, cb) => received.Add(m);
            connection.onConnect = (s, cb) => { if (s == IOStatus.Succeeded) connected.Set(); };
            connection.onClose = (s, cb) => closed.Set();
            new Thread(() => connection.Run(null)) { IsBackground = true }.Start();
            Assert.True(connected.WaitOne(10000), "port never opened");
        }

        private void StartPair()
        {
            // raw,echo=0 passes bytes through unchanged and keeps them from being echoed back into
            // the connection.
            pair = Process.Start("socat", "pty,link=" + portA + ",raw,echo=0 pty,link=" + portB + ",raw,echo=0");
            Assert.True(DynoServerFixture.WaitFor(() => File.Exists(portA) && File.Exists(portB), 10));
        }

        private void Write(string text)
        {
            // The B side is opened and closed for each write.
            using (var w = new FileStream(portB, FileMode.Open, FileAccess.Write))
            {
                byte[] b = Encoding.ASCII.GetBytes(text);
                w.Write(b, 0, b.Length);
            }
        }

        private DeviceMessage Next()
        {
            DeviceMessage m;
            Assert.True(received.TryTake(out m, 5000), "no message");
            return m;
        }

        public void Dispose()
        {
            connection.Stop();
            DynoServerFixture.Stop(pair);
            try { Directory.Delete(dir, true); } catch { }
        }

        [Fact]
        public void PartialLineIsCarriedOverAndBadLineIsAnRxError()
        {
            // The 700 ms pause lets the first piece be read on its own, so "21.5" and "0" must be
            // joined across reads to give 21.50.
            Write("MiriTorWSTNv1.2,21.5");
            Thread.Sleep(700);
            Write("0,45.00,1013.25\r\n");
            DeviceMessage m = Next();
            Assert.Equal(21.5f, m.temperature);
            Assert.Equal(1013.25f, m.pressure);

            // This line has the station's prefix but not its fields, so it counts as one RX error,
            // while the two good lines count as 2 messages.
            Write("MiriTorWSTN short\r\n");
            Thread.Sleep(700);
            Write("MiriTorWSTNv1.2,22.00,46.00,1000.00\r\n");
            Assert.Equal(22f, Next().temperature);
            Assert.Equal(1, connection.GetRxErrorCount(false));
            Assert.Equal(2, connection.GetRxMessageCount(false));
        }

        [Fact]
        public void ReconnectsAfterPortDrops()
        {
            // Killing socat removes the pty, so the connection sees it close. A new pair at the
            // same paths lets the connection open the port again.
            DynoServerFixture.Stop(pair);
            Assert.True(closed.WaitOne(10000), "drop not seen");
            StartPair();
            Assert.True(connected.WaitOne(10000), "no reconnect");
            Write("MiriTorWSTNv1.2,19.00,46.00,1000.00\r\n");
            Assert.Equal(19f, Next().temperature);
        }
    }
}
