using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DynoConfigurator;
using Microsoft.Win32;
using Xunit;

namespace Dyno.Tests
{
    /// <summary>
    /// DynoConfigurator against the fake dyno controller (FakeDevices dyno) on a pty; batch
    /// commands run as a user runs them, the GUI start in this process.
    /// </summary>
    [Collection("WinForms")]
    public class DynoConfiguratorTests : IDisposable
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string root = Path.Combine(Path.GetTempPath(), "dynoconf-" + Guid.NewGuid().ToString("N"));
        private readonly Process device;
        /// <summary>
        /// The pty link is named like a USB serial adapter so that the port list finds it.
        /// </summary>
        private readonly string tty = "/dev/ttyUSBdyno" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public DynoConfiguratorTests()
        {
            string files = Path.Combine(root, "controller");
            Directory.CreateDirectory(files);
            foreach (string file in Directory.GetFiles(Path.Combine(Bin, "dyno")))
                File.Copy(file, Path.Combine(files, Path.GetFileName(file)));
            Directory.CreateDirectory(Path.Combine(root, "data", "Common"));
            File.WriteAllText(Path.Combine(root, "data", "Common", "DynoClientSerial.cfg"), "SERIAL_PORT=" + tty + "\r\nSERIAL_BAUD_RATE=57600\r\n");
            string reg = Path.Combine(root, "reg", "LocalMachine", "software", "miritor", "dyno");
            Directory.CreateDirectory(reg);
            File.WriteAllText(Path.Combine(reg, "values.xml"), "<values>\n<value name=\"Data Directory\" type=\"string\">" + root + "/data</value>\n</values>\n");
            device = Process.Start(new ProcessStartInfo("socat", "pty,link=" + tty + ",raw,echo=0 \"EXEC:mono " + Path.Combine(Bin, "FakeDevices.exe") + " dyno " + files + " 4711 1.13.14 7.2.1\"") { UseShellExecute = false });
            Assert.True(DynoServerFixture.WaitFor(() => File.Exists(tty), 20), "no pty");
        }

        public void Dispose()
        {
            DynoServerFixture.Stop(device);
            File.Delete(tty);
            try { Directory.Delete(root, true); } catch { }
        }

        private int Batch(params string[] args)
        {
            var psi = new ProcessStartInfo("mono", Path.Combine(Bin, "DynoConfigurator.exe") + " batch " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "reg");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(psi))
            {
                p.StandardOutput.ReadToEndAsync();
                Assert.True(p.WaitForExit(120000), "batch " + args[0] + " did not end");
                return p.ExitCode;
            }
        }

        private string Transfer(string name)
        {
            return Path.Combine(root, "data", "SerialDynoConfigurator", "DataTransfer", name);
        }

        [Fact]
        public void BatchTestCommsAndVersionChecks()
        {
            Assert.Equal((int)eExitCodes.EXIT_SUCCESS, Batch("testcomms"));
            Assert.Equal((int)eExitCodes.EXIT_DYNO_VERSION_EARLIER, Batch("testdynoversion", "7.10.0"));
            Assert.Equal((int)eExitCodes.EXIT_DYNO_VERSION_INPUTSYNTAX, Batch("testdynoversion", "7.2"));
            Assert.Equal((int)eExitCodes.EXIT_UNKNOWNBATCHCOMMAND, Batch("frobnicate"));
        }

        [Fact]
        public void BatchGetConfigFetchesTheControllerFilesAndFailsOnAMissingOne()
        {
            Assert.Equal((int)eExitCodes.EXIT_SUCCESS, Batch("getconfig"));
            Assert.Equal(File.ReadAllText(Path.Combine(root, "controller", "dyno.cal")), File.ReadAllText(Transfer("dyno.cal")));
            Assert.True(File.Exists(Transfer("dyno.opt")));

            File.Delete(Path.Combine(root, "controller", "dyno.opt"));
            Assert.Equal((int)eExitCodes.EXIT_GENERAL_FAILURE, Batch("getconfig"));
        }

        [Fact]
        public void BatchPutZipSendsAndUnzipsOnTheController()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Transfer("x")));
            using (ZipArchive zip = ZipFile.Open(Transfer("update.zip"), ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("NEW.TXT").Open()))
                w.Write(string.Concat(Enumerable.Repeat("payload line\r\n", 40)));
            Assert.Equal((int)eExitCodes.EXIT_SUCCESS, Batch("putzip", "update.zip"));
            Assert.Equal(40 * 14, new FileInfo(Path.Combine(root, "controller", "NEW.TXT")).Length);
            // A process exit code keeps its low 8 bits here (300 becomes 44).
            Assert.Equal((int)eExitCodes.EXIT_PUTZIP_FILEDOESNOTEXIST & 0xFF, Batch("putzip", "missing.zip"));
        }

        [Fact]
        public void GuiStartConnectsAndFillsTheCalibrationGrids()
        {
            if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "reg"));
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\MiriTor\Dyno", "Data Directory", root + "/data");
            MethodInfo main = typeof(frmMain).Assembly.GetType("DynoConfigurator.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            var thread = new Thread(() => main.Invoke(null, new object[] { new string[0] })) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            Func<string, Form> form = name => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == name);
            Assert.True(DynoServerFixture.WaitFor(() => form("FrmPortConfig") != null, 30), "no port dialog");
            Form dialog = form("FrmPortConfig");
            dialog.Invoke((Action)(() => ((Button)dialog.Controls.Find("btnConnect", true)[0]).PerformClick()));

            var main_ = (frmMain)form("frmMain");
            Func<string, Control> control = name => main_.Controls.Find(name, true)[0];
            Func<string, string> text = name => (string)main_.Invoke((Func<string>)(() => control(name).Text));
            Func<DataGridView> grid = () => (DataGridView)control("dataGridCustCalAnalog");
            try
            {
                Assert.True(DynoServerFixture.WaitFor(() => text("lblDynoSerialNo").Contains("4711"), 90), "no serial number shown");
                Assert.True(DynoServerFixture.WaitFor(() => text("lblDynoVersionNo") == "7.2.1", 30), "no dyno version shown");
                Assert.Equal("1.13.14", text("lblFtVersionNo"));
                // Customer mode shows the customer calibration grids, filled from the controller's files.
                Func<int, object> name = row => main_.Invoke((Func<object>)(() => grid().Rows.Count > row ? grid().Rows[row].Cells[1].Value : null));
                Assert.True(DynoServerFixture.WaitFor(() => "SPEED".Equals(name(0)), 30), "analog grid not filled");
                Assert.Equal("TORQUE", name(2));
            }
            finally
            {
                main_.Invoke((Action)(() => ((Button)control("btnClose")).PerformClick()));
            }
            Assert.True(thread.Join(60000), "DynoConfigurator did not close");
        }

        [Fact]
        public void VersionCompareAndChecksumRules()
        {
            clsWinSerialManager manager = null;
            clsLogger logger = null;
            Func<string, clsVersionUpgrade> v = s => new clsVersionUpgrade(ref manager, ref logger, s);
            Assert.True(v("1.13.14") >= v("1.13.14"));
            Assert.False(v("1.9.20") >= v("1.13.14"));
            Assert.True(v("2.0.0") >= v("1.13.14"));
            Assert.False(v("1.13").ConvertToVersionFormat());

            // XOR of little-endian int32 words, the last one zero-padded, as a signed value.
            string file = Path.Combine(root, "sum.bin");
            File.WriteAllBytes(file, new byte[] { 1, 0, 0, 0x80, 2, 3 });
            long sum = 0;
            new clsCheckSum().PerformCheckSum(file, ref sum);
            Assert.Equal(unchecked((int)0x80000001) ^ 0x0302, sum);
        }
    }
}
