/*
 * Runs DynoConfigurator the way a user does and checks its exit codes and the files it leaves,
 * against a fake dyno controller that FakeDevices serves over a socat pty. Each test gets its own
 * FakeDynoController, which copies the controller files, a serial .cfg and a Mono registry file
 * into a temporary folder before starting the device; Dispose stops the device and removes the pty
 * link and the folder. Batch commands run as a separate mono process whose registry path points at
 * that folder. Other tests call the program's classes in this process: serial file receive over a
 * second pty pair, the start-up path through Program.DoMain, the logger, version comparison and
 * the checksum.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using DynoConfigurator;
using Microsoft.Win32;
using Xunit;

namespace Dyno.Tests
{
    /// <summary>
    /// The fake dyno controller (FakeDevices dyno) on a pty, with its files and this computer's
    /// data folder and registry in a temporary folder.
    /// </summary>
    public sealed class FakeDynoController : IDisposable
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A new GUID per instance keeps concurrent or leftover runs from sharing a folder; Dispose
        /// deletes it.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "dynoconf-" + Guid.NewGuid().ToString("N"));
        private readonly Process device;
        /// <summary>
        /// The pty link is named like a USB serial adapter so that the port list finds it.
        /// </summary>
        private readonly string tty = "/dev/ttyUSBdyno" + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// The files, the .cfg and the registry entry are written before socat starts, so the
        /// device and any later batch run find them in place; ftVersion is passed on to FakeDevices
        /// as it stands.
        /// </summary>
        public FakeDynoController(string ftVersion)
        {
            string files = Path.Combine(Root, "controller");
            Directory.CreateDirectory(files);
            // Every file in the test output's dyno folder becomes a controller file; tests compare
            // against these copies and delete them to provoke failures.
            foreach (string file in Directory.GetFiles(Path.Combine(Bin, "dyno")))
                File.Copy(file, Path.Combine(files, Path.GetFileName(file)));
            Directory.CreateDirectory(Path.Combine(Root, "data", "Common"));
            // The .cfg points the program at this instance's pty link, with CRLF line ends.
            File.WriteAllText(Path.Combine(Root, "data", "Common", "DynoClientSerial.cfg"), "SERIAL_PORT=" + tty + "\r\nSERIAL_BAUD_RATE=57600\r\n");
            string reg = Path.Combine(Root, "reg", "LocalMachine", "software", "miritor", "dyno");
            Directory.CreateDirectory(reg);
            // Batch points MONO_REGISTRY_PATH at Root/reg, so this file supplies the Data
            // Directory value, Root/data, to the batch process.
            File.WriteAllText(Path.Combine(reg, "values.xml"), "<values>\n<value name=\"Data Directory\" type=\"string\">" + Root + "/data</value>\n</values>\n");
            // socat makes a raw, non-echoing pty reachable through the tty link and connects it to
            // FakeDevices running under mono.
            device = Process.Start(new ProcessStartInfo("socat", "pty,link=" + tty + ",raw,echo=0 \"EXEC:mono " + Path.Combine(Bin, "FakeDevices.exe") + " dyno " + files + " 4711 " + ftVersion + " 7.2.1\"") { UseShellExecute = false });
            // The link exists only once socat has made the pty, so waiting for it avoids racing
            // the first command; if it never appears, the constructor and thus the test fail.
            Assert.True(DynoServerFixture.WaitFor(() => File.Exists(tty), 20), "no pty");
        }

        public void Dispose()
        {
            // The device is stopped before its link and folder are removed.
            DynoServerFixture.Stop(device);
            File.Delete(tty);
            // A failed delete is ignored so cleanup cannot fail a test that passed.
            try { Directory.Delete(Root, true); } catch { }
        }

        public string Controller(string name)
        {
            return Path.Combine(Root, "controller", name);
        }

        public string Transfer(string name)
        {
            // The DataTransfer folder under the data directory, where the batch commands put
            // fetched files and look for files to send.
            return Path.Combine(Root, "data", "SerialDynoConfigurator", "DataTransfer", name);
        }
    }

    /// <summary>
    /// DynoConfigurator's batch commands against the fake dyno controller, run as a user runs
    /// them.
    /// </summary>
    [Collection("WinForms")]
    public class DynoConfiguratorTests : IDisposable
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh controller and
        /// folder.
        /// </summary>
        private readonly FakeDynoController dyno = new FakeDynoController("1.13.14");

        public void Dispose()
        {
            dyno.Dispose();
        }

        private int Batch(params string[] args)
        {
            // Arguments are joined with single spaces into one command line after "batch".
            var psi = new ProcessStartInfo("mono", Path.Combine(Bin, "DynoConfigurator.exe") + " batch " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true };
            // The batch process reads its registry from this instance's folder, never from this
            // computer's real store.
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dyno.Root, "reg");
            // Lets the program's Windows-style paths resolve on this file system.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(psi))
            {
                // Standard output is drained and discarded so the child cannot block on a full
                // pipe before it exits.
                p.StandardOutput.ReadToEndAsync();
                // Waits up to 120000 ms; the message names the command that hung.
                Assert.True(p.WaitForExit(120000), "batch " + args[0] + " did not end");
                return p.ExitCode;
            }
        }

        [Fact]
        public void BatchTestCommsAndVersionChecks()
        {
            Assert.Equal((int)eExitCodes.EXIT_SUCCESS, Batch("testcomms"));
            // A three-part version gives the "earlier" code, while a two-part one such as 7.2 is
            // an input syntax error.
            Assert.Equal((int)eExitCodes.EXIT_DYNO_VERSION_EARLIER, Batch("testdynoversion", "7.10.0"));
            Assert.Equal((int)eExitCodes.EXIT_DYNO_VERSION_INPUTSYNTAX, Batch("testdynoversion", "7.2"));
            Assert.Equal((int)eExitCodes.EXIT_UNKNOWNBATCHCOMMAND, Batch("frobnicate"));

            // A line of blanks in the settings file is skipped like an empty one.
            string cfg = Path.Combine(dyno.Root, "data", "Common", "DynoClientSerial.cfg");
            // Puts a line of only a space and a tab ahead of the real settings.
            File.WriteAllText(cfg, " \t\r\n" + File.ReadAllText(cfg));
            Assert.Equal((int)eExitCodes.EXIT_SUCCESS, Batch("testcomms"));

            // Setting a value where no settings file exists yet writes a new one and succeeds.
            string fresh = Path.Combine(dyno.Root, "fresh.cfg");
            // No file exists at this path before the call.
            Assert.True(new clsPortConfiguration(fresh).WriteSerialPortConfig("SERIAL_PORT", "/dev/ttyS0"));
            Assert.Equal("SERIAL_PORT=/dev/ttyS0", File.ReadAllText(fresh).Trim());
        }

        [Fact]
        public void BatchGetConfigFetchesTheControllerFilesAndFailsOnAMissingOne()
        {
            Assert.Equal((int)eExitCodes.EXIT_SUCCESS, Batch("getconfig"));
            Assert.Equal(File.ReadAllText(dyno.Controller("dyno.cal")), File.ReadAllText(dyno.Transfer("dyno.cal")));
            Assert.True(File.Exists(dyno.Transfer("dyno.opt")));

            // With dyno.opt gone from the controller, the whole getconfig fails.
            File.Delete(dyno.Controller("dyno.opt"));
            Assert.Equal((int)eExitCodes.EXIT_GENERAL_FAILURE, Batch("getconfig"));
        }

        [Fact]
        public void BatchPutZipSendsAndUnzipsOnTheController()
        {
            // Transfer("") is the DataTransfer folder itself.
            Directory.CreateDirectory(dyno.Transfer(""));
            using (ZipArchive zip = ZipFile.Open(dyno.Transfer("update.zip"), ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("NEW.TXT").Open()))
                w.Write(string.Concat(Enumerable.Repeat("payload line\r\n", 40)));
            Assert.Equal((int)eExitCodes.EXIT_SUCCESS, Batch("putzip", "update.zip"));
            // Each "payload line\r\n" is 14 characters, so 40 lines make 560 bytes; a matching
            // length shows the CRLFs came through unaltered.
            Assert.Equal(40 * 14, new FileInfo(dyno.Controller("NEW.TXT")).Length);
            // A process exit code keeps its low 8 bits here (300 becomes 44).
            Assert.Equal((int)eExitCodes.EXIT_PUTZIP_FILEDOESNOTEXIST & 0xFF, Batch("putzip", "missing.zip"));

            // Of two firmware packages the later version goes to the controller.
            Directory.CreateDirectory(dyno.Transfer("Firmware"));
            // 1.3.6 is written before 1.3.5, so choosing by creation order would send the wrong
            // one; each package's FIRM.TXT holds its own version.
            foreach (string version in new[] { "1.3.6", "1.3.5" })
                using (ZipArchive zip = ZipFile.Open(dyno.Transfer("Firmware/Dyno_FT_" + version + ".zip"), ZipArchiveMode.Create))
                using (var w = new StreamWriter(zip.CreateEntry("FIRM.TXT").Open()))
                    w.Write(version);
            Assert.Equal((int)eExitCodes.EXIT_SUCCESS, Batch("putfirmzip"));
            Assert.Equal("1.3.6", File.ReadAllText(dyno.Controller("FIRM.TXT")));
        }

        /// <summary>
        /// A controller sends a file's lines back to back, so the receive may find several of them
        /// queued at once: here a short file comes whole in one piece, and a longer file's last
        /// data line comes with its checksum.
        /// </summary>
        [Fact]
        public void FileLinesThatArriveTogetherAreReceivedWhole()
        {
            // socat links two ptys: the serial control opens the program end and the test writes
            // into the device end.
            string program = Path.Combine(dyno.Root, "program"), device = Path.Combine(dyno.Root, "device");
            Process pair = Process.Start(new ProcessStartInfo("socat", "pty,link=" + program + ",raw,echo=0 pty,link=" + device + ",raw,echo=0") { UseShellExecute = false });
            // Sets, for the code running in this process, the same Data Directory the registry
            // file gives batch runs.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\MiriTor\Dyno", "Data Directory", dyno.Root + "/data");
            Directory.CreateDirectory(dyno.Transfer(""));
            var logger = new clsLogger(Path.Combine(dyno.Root, "logs"));
            logger.startLogger();
            var control = new clsSerialComControl(ref logger);
            try
            {
                Assert.True(DynoServerFixture.WaitFor(() => File.Exists(device), 10), "no pty");
                var config = new sSerialConfig { strPortName = program, nSerialBaudRate = 57600, nDataBits = 8 };
                // The port is marked available before comms start.
                control.objPort.SetSerialCOMPortAvailable(true);
                control.startSerialComms(ref config);
                Assert.True(DynoServerFixture.WaitFor(control.IsSerialCommsOpen, 10), "port not open");
                using (var line = new FileStream(device, FileMode.Open, FileAccess.Write))
                {
                    // Every line gets a trailing CR, and the whole batch goes out in one write and
                    // flush so it arrives together.
                    Action<IEnumerable<string>> send = lines =>
                    {
                        byte[] bytes = Encoding.ASCII.GetBytes(string.Concat(lines.Select(l => l + "\r")));
                        line.Write(bytes, 0, bytes.Length);
                        line.Flush();
                    };
                    foreach (int size in new[] { 11, 100 })
                    {
                        // Byte values are i*7 truncated to 8 bits, e.g. i=40 gives 280, stored as
                        // 24.
                        byte[] data = Enumerable.Range(0, size).Select(i => (byte)(i * 7)).ToArray();
                        File.WriteAllBytes(dyno.Transfer("sent"), data);
                        long sum = 0;
                        new clsCheckSum().PerformCheckSum(dyno.Transfer("sent"), ref sum);
                        // Framing: "# size", Base64 lines of at most 57 bytes, then "*" and the
                        // checksum; 11 bytes make 3 lines, 100 bytes make 4 (57 + 43).
                        var lines = new List<string> { "# " + size };
                        for (int pos = 0; pos < size; pos += 57)
                            lines.Add(Convert.ToBase64String(data, pos, Math.Min(57, size - pos)));
                        lines.Add("*" + sum);

                        // The short file is queued whole before the receive starts; of the longer one the
                        // size and first data line are, and the rest comes in one piece while it waits.
                        int first = size < 57 ? lines.Count : 2;
                        send(lines.Take(first));
                        // Waits until exactly the lines sent so far are queued on the receive
                        // side.
                        Assert.True(DynoServerFixture.WaitFor(() => control.objPort.strRcvDataLine.Count == first, 10));
                        FtErrReponses resp = FtErrReponses.ERR_NONE;
                        string error = "";
                        bool interrupted = false, received = false;
                        // The receive runs on its own thread so the test can feed the rest while
                        // it waits.
                        var receive = new Thread(() => received = control.DoRecvFileMulti(ref resp, ref error, ref interrupted, false));
                        receive.Start();
                        if (first < lines.Count)
                        {
                            // Once the receive has taken the queued lines, the last data line and
                            // the checksum are sent in one piece.
                            Assert.True(DynoServerFixture.WaitFor(() => control.objPort.strRcvDataLine.Count == 0, 10));
                            send(lines.Skip(first));
                        }
                        Assert.True(receive.Join(30000) && received, size + " bytes: " + error);
                        // The interim transfer file must hold exactly the bytes sent.
                        Assert.Equal(data, File.ReadAllBytes(clsConfiguration.GetInterimTransferFile()));
                    }

                    // The port closes part way through a file: the receive fails.
                    send(new[] { "# 100", Convert.ToBase64String(new byte[57]) });
                    // The size line and one of the two data lines of a 100-byte file are queued
                    // when the port is stopped.
                    Assert.True(DynoServerFixture.WaitFor(() => control.objPort.strRcvDataLine.Count == 2, 10));
                    control.StopSerialComms();
                    FtErrReponses closedResp = FtErrReponses.ERR_NONE;
                    string closedError = "";
                    bool closedInterrupted = false;
                    Assert.False(control.DoRecvFileMulti(ref closedResp, ref closedError, ref closedInterrupted, false));
                }
            }
            finally
            {
                // Stopping again after the in-test stop is part of the normal path.
                control.StopSerialComms();
                // Stopping a started logger closes the writer that all loggers share.
                logger.stopLogging();
                DynoServerFixture.Stop(pair);
            }
        }

        /// <summary>
        /// The .cfg names a port that does not exist: after its message the start fails and the
        /// program ends.
        /// </summary>
        [Fact]
        public void StartWithAMissingPortEndsAfterTheMessage()
        {
            // The .cfg now names a port that does not exist.
            File.WriteAllText(Path.Combine(dyno.Root, "data", "Common", "DynoClientSerial.cfg"), "SERIAL_PORT=/dev/ttyUSBmissing\r\nSERIAL_BAUD_RATE=57600\r\n");
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\MiriTor\Dyno", "Data Directory", dyno.Root + "/data");
            // DoMain is a non-public static method, so it is found by reflection.
            MethodInfo doMain = typeof(frmMain).Assembly.GetType("DynoConfigurator.Program").GetMethod("DoMain", BindingFlags.NonPublic | BindingFlags.Static);
            // A background STA thread suits WinForms and keeps a hung program from holding the
            // test host open.
            var program = new Thread(() => doMain.Invoke(null, new object[] { new string[0] })) { IsBackground = true };
            program.SetApartmentState(ApartmentState.STA);
            program.Start();
            // The port dialog is answered before the error form's message is checked and
            // dismissed.
            DynoConfiguratorSession.Answer("FrmPortConfig", "btnConnect");
            Assert.Contains("[/dev/ttyUSBmissing] is not available", ((FrmErrorMsg)DynoConfiguratorSession.Form("FrmErrorMsg")).strErrorMsg);
            DynoConfiguratorSession.Answer("FrmErrorMsg", "btnOK");
            // Waits up to 60000 ms for DoMain to return.
            Assert.True(program.Join(60000), "the program did not end");
        }

        [Fact]
        public void LoggerWritesWhatIsStillQueuedWhenStopped()
        {
            string logs = Path.Combine(dyno.Root, "logs");
            var logger = new clsLogger(logs);
            // An entry written before the clear is gone from the file.
            logger.LogToFileNew("before the clear");
            // The clear comes before the start, so only entries logged after it reach the file.
            logger.ClearLogFile();
            logger.startLogger();
            for (int i = 0; i < 500; i++)
                logger.LogToFileNew("entry " + i);
            logger.stopLogging();
            // Exactly 500 lines show both that the earlier entry was cleared and that nothing
            // still queued at stop was lost.
            Assert.Equal(500, File.ReadAllLines(Path.Combine(logs, "LogFile_SerialTestApp.log")).Length);
        }

        [Fact]
        public void VersionCompareAndChecksumRules()
        {
            // Null manager and logger are passed, since only version parsing and comparison are
            // used.
            clsWinSerialManager manager = null;
            clsLogger logger = null;
            Func<string, clsVersionUpgrade> v = s => new clsVersionUpgrade(ref manager, ref logger, s);
            Assert.True(v("1.13.14") >= v("1.13.14"));
            // Parts compare as numbers: 9 is less than 13, so 1.9.20 is earlier, unlike a string
            // comparison.
            Assert.False(v("1.9.20") >= v("1.13.14"));
            Assert.True(v("2.0.0") >= v("1.13.14"));
            Assert.False(v("1.13").ConvertToVersionFormat());

            // XOR of little-endian int32 words, the last one zero-padded, as a signed value.
            string file = Path.Combine(dyno.Root, "sum.bin");
            // Words are 0x80000001 and 0x00000302 (2, 3 padded with zeros); XOR gives 0x80000303,
            // which is -2147482877 as a signed int.
            File.WriteAllBytes(file, new byte[] { 1, 0, 0, 0x80, 2, 3 });
            long sum = 0;
            new clsCheckSum().PerformCheckSum(file, ref sum);
            Assert.Equal(unchecked((int)0x80000001) ^ 0x0302, sum);
        }
    }
}
