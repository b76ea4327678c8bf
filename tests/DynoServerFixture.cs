/*
 * Shared xUnit collection fixture that runs one DynoServer under mono-service in a temporary root
 * with its own Mono registry, and offers helpers the client tests use. Each process it starts gets
 * MONO_REGISTRY_PATH pointing into that root, and its stderr lines are copied into Errors, which
 * is how fake devices report what they received. Tests find the server with a discovery probe and
 * send requests over TCP. StartClient wires a socat pty, a fake device, a client service and a
 * consumer together and returns them as a ClientRun to dispose. Dispose kills the server and
 * deletes the root.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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
        /// <summary>
        /// A new folder for each fixture instance keeps runs apart. It holds the registry, the data
        /// and the lock files.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "dynoserver-" + Guid.NewGuid().ToString("N"));
        public readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DynoServer.exe");
        /// <summary>
        /// What the started processes wrote to stderr; the fake devices log what they receive.
        /// </summary>
        public readonly ConcurrentQueue<string> Errors = new ConcurrentQueue<string>();
        private readonly Process server;

        public DynoServerFixture()
        {
            // Mono's file registry keeps each key as a folder with a values.xml. Both keys get the
            // data directory, and "dyno 7.1" also gets the loopback ping address.
            WriteRegistry("dyno 7.1", "<value name=\"DATA DIRECTORY\" type=\"string\">" + Root + "/data</value>\n" +
                "<value name=\"PING ADDRESS\" type=\"string\">127.0.0.1</value>\n");
            WriteRegistry("dyno", "<value name=\"Data Directory\" type=\"string\">" + Root + "/data</value>\n");
            Directory.CreateDirectory(Path.Combine(Root, "data", "Common"));
            server = StartService("DynoServer.exe");
        }

        private void WriteRegistry(string key, string values)
        {
            string dir = Path.Combine(Root, "reg", "LocalMachine", "software", "miritor", key);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "values.xml"), "<values>\n" + values + "</values>\n");
        }

        /// <summary>
        /// Runs a service exe of the test's output folder under mono-service, as a user runs it.
        /// </summary>
        public Process StartService(string exe)
        {
            // --no-daemon keeps the service in the foreground so it can be killed and its stderr
            // read. -l puts the lock file inside the root.
            return Start("mono-service", "--no-daemon -l:" + Root + "/" + exe + ".lock " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe));
        }

        public Process Start(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "reg");
            // MONO_IOMAP=all lets Windows-style separators and differing letter case resolve to
            // the files on disk.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process p = Process.Start(psi);
            // The handler is attached before BeginErrorReadLine. A null Data marks the end of the
            // stream and is skipped.
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) Errors.Enqueue(e.Data); };
            p.BeginErrorReadLine();
            return p;
        }

        public string Run(params string[] args)
        {
            using (var p = Start("mono", Exe + " " + string.Join(" ", args)))
            {
                // Reading all output before WaitForExit keeps the child from stalling on a full
                // stdout pipe.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        public string Report()
        {
            try
            {
                // FileShare.ReadWrite lets the log be read while the server still writes to it. If
                // the file cannot be opened, the result is an empty string.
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
                // The condition is checked first and then every 200 ms. The timeout is tested only
                // after a failing check, so a condition that passes at once returns true even with
                // 0 seconds.
                if (sw.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(200);
            }
            return true;
        }

        public static bool Discovered()
        {
            IPEndPoint local;
            ClientConnection.DiscoveryReply reply;
            // Succeeds when a server answers a discovery probe on loopback.
            return new ClientConnection("probe").Discover(IPAddress.Loopback, out local, out reply) == IOStatus.Succeeded;
        }

        public void WaitForServer()
        {
            Assert.True(WaitFor(Discovered, 60), "the DynoServer never answered discovery");
        }

        /// <summary>
        /// Sends one request over a fresh registration connection and returns the reply frame.
        /// With split set, the request goes out in two halves, a moment apart.
        /// </summary>
        public static byte[] Request(ServerMessage request, bool split = false)
        {
            IPEndPoint local;
            ClientConnection.DiscoveryReply reply;
            Assert.Equal(IOStatus.Succeeded, new ClientConnection("request").Discover(IPAddress.Loopback, out local, out reply));
            using (var tcp = new TcpClient())
            {
                // The discovery reply supplies the port to which the request is sent.
                tcp.Connect(IPAddress.Loopback, reply.message.PortNumber);
                tcp.ReceiveTimeout = 5000;
                byte[] frame = TCPPacket.ToByteArray(request);
                // Splitting at the midpoint checks that the server joins a request that arrives in
                // two pieces.
                int first = split ? frame.Length / 2 : frame.Length;
                tcp.GetStream().Write(frame, 0, first);
                if (split) Thread.Sleep(200);
                tcp.GetStream().Write(frame, first, frame.Length - first);
                byte[] buffer = new byte[1032];
                int n = 0;
                // The first two bytes of the reply are read as a big-endian total length, and
                // reading continues until that many bytes are in; for example, 0x00 0x10 means 16
                // bytes. The buffer limits a reply to 1032 bytes.
                while (n < 2 || n < (buffer[0] << 8 | buffer[1]))
                    n += tcp.GetStream().Read(buffer, n, buffer.Length - n);
                Array.Resize(ref buffer, n);
                return buffer;
            }
        }

        public static ProducerListReplyMessage.ProducerData[] Producers()
        {
            int used;
            // Asks the server for its producer list; the used count is ignored.
            return ((ProducerListReplyMessage)TCPPacket.GetMessage(Request(new ProducerListRequestMessage()), out used)).GetProducers();
        }

        /// <summary>
        /// Starts a fake device on a pty, the client service that reads it (its .cfg names the
        /// pty, the server at 127.0.0.1 and cfg's lines), and a consumer registered on the
        /// producer of the given type.
        /// </summary>
        public ClientRun StartClient(string service, string fakeArgs, string cfg, eProducerType type, eConnectMode mode)
        {
            // Matches a producer by its type number alone.
            return StartClient(service, fakeArgs, cfg, p => p.DynoType == (ushort)type, mode);
        }

        public ClientRun StartClient(string service, string fakeArgs, string cfg, Func<ProducerListReplyMessage.ProducerData, bool> producer, eConnectMode mode)
        {
            WaitForServer();
            var run = new ClientRun();
            string tty = Path.Combine(Root, service + ".tty");
            // The cfg names the pty the client opens and the loopback server, followed by the
            // extra lines from cfg.
            File.WriteAllText(Path.Combine(Root, "data", "Common", service + ".cfg"),
                "SERIAL_PORT=" + tty + "\r\nSERVER_ADDRESS=127.0.0.1\r\n" + cfg);
            // socat creates a pty linked at the tty path and runs the fake device on its other
            // end, raw and without echo, so bytes pass unchanged.
            run.device = Start("socat", "pty,link=" + tty + ",raw,echo=0 \"EXEC:mono "
                + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FakeDevices.exe") + " " + fakeArgs + "\"");
            run.client = StartService(service + ".exe");
            ProducerListReplyMessage.ProducerData[] found = null;
            // Waits until a producer that the predicate accepts is listed, and the first match is
            // used.
            Assert.True(WaitFor(() => (found = Producers().Where(producer).ToArray()).Length > 0, 30), "no producer");
            // The handler is set before the consumer thread starts. Heartbeats are dropped, so
            // Seen only takes data packets.
            run.consumer.onRecv = (m, d) => { var c = m as CANDataMessage; if (c != null && !c.IsHeartbeat) run.packets.Add(c); };
            // ConnectAndRun blocks, so it runs on a background thread that does not keep the test
            // process alive.
            new Thread(() => run.consumer.ConnectAndRun(IPAddress.Loopback, found[0].ID, mode, null)) { IsBackground = true }.Start();
            return run;
        }

        public class ClientRun : IDisposable
        {
            public Process device;
            public Process client;
            public readonly ConsumerConnection consumer = new ConsumerConnection("Test consumer");
            public readonly BlockingCollection<CANDataMessage> packets = new BlockingCollection<CANDataMessage>();

            /// <summary>
            /// Waits up to 20 s for a packet that matches.
            /// </summary>
            public bool Seen(Func<CANDataMessage, bool> match)
            {
                CANDataMessage m;
                var sw = Stopwatch.StartNew();
                // Every packet taken is consumed even if it does not match. The loop ends after 20
                // s overall or when no packet arrives for 20 s.
                while (sw.Elapsed.TotalSeconds < 20 && packets.TryTake(out m, 20000))
                    if (match(m)) return true;
                return false;
            }

            public void Dispose()
            {
                // Stops things in reverse order of starting: consumer, then client service, then
                // device.
                consumer.Stop();
                Stop(client);
                Stop(device);
            }
        }

        public static void Stop(Process p)
        {
            // Errors are swallowed, for example when the process has already exited.
            try { p.Kill(); p.WaitForExit(5000); } catch { }
        }

        public void Dispose()
        {
            Stop(server);
            // A failed delete of the root is ignored.
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    /// <summary>
    /// Ties the collection name used by DynoClientTests to one shared DynoServerFixture.
    /// </summary>
    [CollectionDefinition("DynoServer")]
    public class DynoServerCollection : ICollectionFixture<DynoServerFixture>
    {
    }
}
