/*
 * GUI tests that drive a real DynoConfigurator in the test process against a FakeDynoController.
 * DynoConfiguratorSession is an xUnit class fixture. Its constructor prepares the transfer folder,
 * a registry value and an upgrade zip, then launches the program's private Main on a background
 * STA thread found by reflection. It clicks through the start-up dialogs until the firmware
 * upgrade is reported. Tests read and change controls through helpers that marshal onto the UI
 * thread with Invoke or BeginInvoke, and they call WaitUntilIdle after commands because the serial
 * worker drops commands while busy. All tests share one session and controller, so tests that
 * start a stream stop it again and a changed user mode is restored.
 */
using System;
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
    /// One DynoConfigurator GUI session in this process against a fake controller whose FT Host
    /// (1.13.10) is too old and whose serial number differs from this computer's: the start
    /// answers the dialogs as a user does (ignore the mismatch, log in as service, upgrade the
    /// firmware with the FtHost zip found in the firmware folder).
    /// </summary>
    public sealed class DynoConfiguratorSession : IDisposable
    {
        /// <summary>
        /// The controller reports FT Host 1.13.10, older than the 1.13.20 zip created below, so the
        /// start-up offers an upgrade.
        /// </summary>
        public readonly FakeDynoController Dyno = new FakeDynoController("1.13.10");
        public readonly frmMain Main;
        /// <summary>
        /// The STA thread running the program's message loop; Dispose joins it.
        /// </summary>
        private readonly Thread thread;

        public DynoConfiguratorSession()
        {
            // Seeds the transfer folder with a copy of every file in the controller's folder.
            Directory.CreateDirectory(Dyno.Transfer("Firmware"));
            foreach (string file in Directory.GetFiles(Dyno.Controller("")))
                File.Copy(file, Dyno.Transfer(Path.GetFileName(file)));
            // Writes a DYNO_SERIAL_NUMBER of 1, which differs from the 4711 the controller
            // reports, and the FrmCustSyncQuestions dialog is answered for that case.
            File.AppendAllText(Path.Combine(Dyno.Root, "data", "Common", "DynoClientSerial.cfg"), "DYNO_SERIAL_NUMBER=1\r\n");
            // The zip holds a single FTHOST.EXE whose text is later read on the controller,
            // proving that the upgrade unpacked it.
            using (ZipArchive zip = ZipFile.Open(Dyno.Transfer("Firmware/FtHost_1_13_20.zip"), ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("FTHOST.EXE").Open()))
                w.Write("ft host 1.13.20");

            // Points the program's Data Directory registry value at the controller's data folder.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\MiriTor\Dyno", "Data Directory", Dyno.Root + "/data");
            // Program.Main is not public, so it is found by reflection and called with an empty
            // argument array.
            MethodInfo main = typeof(frmMain).Assembly.GetType("DynoConfigurator.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            thread = new Thread(() => main.Invoke(null, new object[] { new string[0] })) { IsBackground = true };
            // WinForms needs a single-threaded apartment. The thread is a background thread, so a
            // GUI that hangs does not keep the test process alive.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            // Dialogs are answered in the order the start-up shows them, and Answer waits up to 60
            // s for each one to become visible.
            Answer("FrmPortConfig", "btnConnect");
            Answer("FrmCustSyncQuestions", "btnOK", f => ((RadioButton)f.Controls.Find("rdoIgnore", true)[0]).Checked = true);
            Answer("FrmLogin", "btnOK", f => ((ComboBox)f.Controls.Find("cmbMode", true)[0]).SelectedItem = eMode.MODE_SERVICE);
            Answer("FrmFirmwareUpgradePermission", "btnProceed");
            Answer("FrmFileBrowser", "btnOK");
            Main = (frmMain)Form("frmMain");
            // The upgrade may take up to 120 s. It is done when the return label reports it and
            // the port status reads Ready.
            Assert.True(DynoServerFixture.WaitFor(() => Text("lblReturnData").StartsWith("Upgrade has been performed") && Text("lblCurrentPortStatus") == "Ready", 120), "no firmware upgrade");
        }

        public void Dispose()
        {
            // Clicks the program's own Close button on the UI thread without waiting. Dispose then
            // gives the thread up to 60 s to end before disposing the controller.
            if (Main != null)
                Main.BeginInvoke((Action)(() => ((Button)Control("btnClose")).PerformClick()));
            thread.Join(60000);
            Dyno.Dispose();
        }

        public static Form Form(string type)
        {
            Form form = null;
            // Matches by type name and visibility, so a dialog counts only once it is shown.
            // WaitFor's result is ignored and the assert reports the timeout.
            DynoServerFixture.WaitFor(() => (form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == type && f.Visible)) != null, 60);
            Assert.True(form != null, "no " + type);
            return form;
        }

        /// <summary>
        /// Waits for the dialog, sets it up as a user would and presses its button.
        /// </summary>
        public static void Answer(string type, string button, Action<Form> setUp = null)
        {
            Form form = Form(type);
            form.Invoke((Action)(() =>
            {
                if (setUp != null) setUp(form);
                // The button is looked up first by control name and then by its text, so callers
                // can pass btnOK or a caption such as Yes. First throws if neither matches.
                form.Controls.Find(button, true).OfType<Button>().Concat(form.Controls.OfType<Button>().Where(b => b.Text == button)).First().PerformClick();
            }));
        }

        public T OnUi<T>(Func<T> read)
        {
            // Runs the delegate synchronously on the UI thread and casts its result to T.
            return (T)Main.Invoke(read);
        }

        public Control Control(string name)
        {
            // Searches all nested controls of the main form. Indexing [0] throws if no control has
            // that name.
            return Main.Controls.Find(name, true)[0];
        }

        public string Text(string name)
        {
            return OnUi(() => Control(name).Text);
        }

        public DataGridView Grid(string name)
        {
            return (DataGridView)Control(name);
        }

        public object Cell(string grid, int row, int column)
        {
            // Returns null when the row does not exist yet, so polling a grid that is still
            // filling does not throw.
            return OnUi(() => Grid(grid).Rows.Count > row ? Grid(grid).Rows[row].Cells[column].Value : null);
        }

        /// <summary>
        /// Waits for the serial worker to finish its command: one given while it is busy is
        /// dropped, so a user waits for the stream to end too.
        /// </summary>
        public void WaitUntilIdle()
        {
            // Reaches the private objManager and its mProcessRunning lock object. Entering and
            // leaving that lock waits until the worker has released it, or fails after 30 s.
            const BindingFlags field = BindingFlags.NonPublic | BindingFlags.Instance;
            object manager = typeof(frmMain).GetField("objManager", field).GetValue(Main);
            object running = manager.GetType().GetField("mProcessRunning", field).GetValue(manager);
            Assert.True(Monitor.TryEnter(running, 30000), "the serial worker stays busy");
            Monitor.Exit(running);
            // Pauses 200 ms after the lock is free before the test goes on.
            Thread.Sleep(200);
        }

        /// <summary>
        /// Brings the control's tab pages to the front, as a user does before using it.
        /// </summary>
        public Control Show(string name)
        {
            Control control = Control(name);
            // Walks every ancestor and selects each enclosing tab page, so a control inside tabs
            // nested in other tabs becomes visible.
            for (Control parent = control.Parent; parent != null; parent = parent.Parent)
                if (parent is TabPage page && page.Parent is TabControl tabs)
                    tabs.SelectedTab = page;
            return control;
        }

        public void Click(string button)
        {
            // Posted with BeginInvoke rather than Invoke because the click may open a modal
            // dialog, which would hold a synchronous call until the dialog closed.
            Main.BeginInvoke((Action)(() => ((Button)Show(button)).PerformClick()));
        }

        /// <summary>
        /// Types a value into a grid cell and moves on to the next cell, which validates it.
        /// </summary>
        public void Edit(string grid, int row, int column, string value)
        {
            Main.BeginInvoke((Action)(() =>
            {
                var g = (DataGridView)Show(grid);
                // Selecting the cell, typing into it and then moving to column 0 commits the value
                // through the grid's validation. A refused value opens a message box that the
                // caller must answer.
                g.CurrentCell = g.Rows[row].Cells[column];
                g.BeginEdit(true);
                g.EditingControl.Text = value;
                g.CurrentCell = g.Rows[row].Cells[0];
            }));
        }
    }

    [Collection("WinForms")]
    public class DynoConfiguratorScreenTests : IClassFixture<DynoConfiguratorSession>
    {
        private readonly DynoConfiguratorSession gui;

        public DynoConfiguratorScreenTests(DynoConfiguratorSession session)
        {
            gui = session;
        }

        [Fact]
        public void StartLogsIntoServiceModeAndUpgradesTheOldFtHost()
        {
            // Checks the state left by the fixture's start-up: the controller's serial, service
            // mode, the calibration tab and the first analog calibration row.
            Assert.Equal("4711", gui.Text("lblDynoSerialNo").Trim());
            Assert.Equal(" - SERVICE MODE", gui.Text("lblCurrentUserMode"));
            // Tabs are identified by their Tag strings, which are read on the UI thread.
            Assert.Contains("tabCalibration", gui.OnUi(() => ((TabControl)gui.Control("tabMain")).TabPages.Cast<TabPage>().Select(p => p.Tag.ToString()).ToArray()));
            Assert.Equal("SPEED", gui.Cell("dataGridCalAnalog", 0, 1));
            // The chosen zip goes to the controller as firm$001.zip and is unpacked there.
            Assert.Equal("ft host 1.13.20", File.ReadAllText(gui.Dyno.Controller("FTHOST.EXE")));
            Assert.True(File.Exists(gui.Dyno.Transfer("firm$001.zip")));
        }

        [Fact]
        public void GetConfigFilesThenGetPutViewAndEditAFileOfTheController()
        {
            // Runs one transfer. It starts the transfer, presses Start in the download dialog and
            // waits up to 60 s for Close to be enabled with a success message. It then closes the
            // dialog, waits for it to vanish and waits for the serial worker.
            Action<string, Action> transfer = (name, start) =>
            {
                start();
                DynoConfiguratorSession.Answer("FrmDownLoad", "btnStart");
                Form download = DynoConfiguratorSession.Form("FrmDownLoad");
                // A whole-set transfer shows each file's success on the way; Close comes back at the end.
                Assert.True(DynoServerFixture.WaitFor(() => (bool)download.Invoke((Func<bool>)(() => download.Controls.Find("btnClose", true)[0].Enabled
                    && download.Controls.Find("lblProgress", true)[0].Text.EndsWith("Successfully"))), 60), name + " failed");
                DynoConfiguratorSession.Answer("FrmDownLoad", "btnClose");
                Assert.True(DynoServerFixture.WaitFor(() => !download.Visible, 30), name + " dialog stays");
                gui.WaitUntilIdle();
            };
            // A command typed into the entry box goes through the same download dialog as the
            // button.
            Action<string> command = line => transfer(line, () =>
            {
                gui.OnUi(() => gui.Control("txtCommandEntry").Text = line);
                gui.Click("btnEntry");
            });
            // Deleting the local copy first makes the equality check prove the file was fetched
            // again and not left over from the fixture.
            File.Delete(gui.Dyno.Transfer("dyno.mec"));
            transfer("Get Config Files", () => gui.Click("btnGetConfigFiles"));
            Assert.Equal(File.ReadAllText(gui.Dyno.Controller("dyno.mec")), File.ReadAllText(gui.Dyno.Transfer("dyno.mec")));

            File.Delete(gui.Dyno.Transfer("dyno.opt"));
            command("get dyno.opt");
            Assert.Equal(File.ReadAllText(gui.Dyno.Controller("dyno.opt")), File.ReadAllText(gui.Dyno.Transfer("dyno.opt")));

            // put sends the local file, so the controller's copy must then match it exactly.
            File.WriteAllText(gui.Dyno.Transfer("dyno.opt"), "OPTION = 2\r\n");
            command("put dyno.opt");
            Assert.Equal("OPTION = 2\r\n", File.ReadAllText(gui.Dyno.Controller("dyno.opt")));

            // view shows a fetched copy in the editor and leaves the local file as it was.
            gui.OnUi(() => gui.Control("txtCommandEntry").Text = "view dyno.opt");
            gui.Click("btnEntry");
            // view is over once the main form is enabled again.
            Assert.True(DynoServerFixture.WaitFor(() => gui.OnUi(() => gui.Main.Enabled), 60), "view did not end");
            gui.WaitUntilIdle();
            Assert.Equal("OPTION = 2\r\n", File.ReadAllText(gui.Dyno.Transfer("dyno.opt")));

            // edit fetches the file, waits for the editor and puts the edited file back.
            gui.OnUi(() => gui.Control("txtCommandEntry").Text = "edit dyno.opt");
            gui.Click("btnEntry");
            // Success is the controller's copy ending with the line that the edit step appends.
            Assert.True(DynoServerFixture.WaitFor(() => File.ReadAllText(gui.Dyno.Controller("dyno.opt")).EndsWith("* edited\n"), 60), "edit not put back");
            gui.WaitUntilIdle();
        }

        [Fact]
        public void RawDataFillsTheGridsAndStopsWithTheTabsBack()
        {
            // Remembers the tab count, so the end of the raw stream can be recognised when that
            // count returns.
            int tabs = gui.OnUi(() => ((TabControl)gui.Control("tabMain")).TabCount);
            gui.Click("btnRawStartStop");
            // Raw data has arrived once the first digital cell ends with -ON and the first analog
            // cell has any value. While the stream runs, only one tab is left.
            Assert.True(DynoServerFixture.WaitFor(() => ((string)gui.Cell("dataGridDigitalONOFF1", 0, 1) ?? "").EndsWith("-ON") && gui.Cell("dataGridAnalog0_7", 0, 1) != null, 30), "no raw data");
            Assert.Equal(1, gui.OnUi(() => ((TabControl)gui.Control("tabMain")).TabCount));
            gui.Click("btnRawStartStop");
            Assert.True(DynoServerFixture.WaitFor(() => gui.OnUi(() => ((TabControl)gui.Control("tabMain")).TabCount) == tabs, 30), "tabs not restored");
            gui.WaitUntilIdle();
        }

        [Fact]
        public void LiveVoltagesStreamIntoTheCalibrationGridUntilStopped()
        {
            gui.Click("btnCaliStartStop");
            // Column 2 starts at 0.000, so any other text is a live reading. Save stays disabled
            // while the stream runs.
            Assert.True(DynoServerFixture.WaitFor(() => !"0.000".Equals(gui.Cell("dataGridCalAnalog", 0, 2)), 30), "no live voltage");
            Assert.False(gui.OnUi(() => gui.Control("btnSaveCal").Enabled));
            gui.Click("btnCaliStartStop");
            // The button text going back to Start marks the stream as stopped.
            Assert.True(DynoServerFixture.WaitFor(() => gui.Text("btnCaliStartStop").StartsWith("Start"), 30));
            gui.WaitUntilIdle();
        }

        [Fact]
        public void MechanicalEditIsSavedToTheController()
        {
            gui.OnUi(() => gui.Show("tabCalibrate"));
            gui.OnUi(() => gui.Show("dataGridCalMech"));
            // The Tag check confirms that Save now applies to the mechanical tab.
            Assert.Equal("tabMechanical", gui.OnUi(() => gui.Control("btnSaveCal").Tag));
            gui.Edit("dataGridCalMech", 0, 2, "320.5");
            // A valid edit enables Save. The confirmation is answered Yes, and the new value must
            // appear in the controller's dyno.mec within 60 s.
            Assert.True(DynoServerFixture.WaitFor(() => gui.OnUi(() => gui.Control("btnSaveCal").Enabled), 10), "edit not taken");
            gui.Click("btnSaveCal");
            DynoConfiguratorSession.Answer("MessageBoxForm", "Yes");
            Assert.True(DynoServerFixture.WaitFor(() => File.ReadAllText(gui.Dyno.Controller("dyno.mec")).Contains("= 320.5"), 60), "dyno.mec not sent");
        }

        [Fact]
        public void ControllerSayingByeMakesTheProgramReconnect()
        {
            // Creating .bye makes the fake controller go offline. The program must notice it and
            // become Ready again on its own.
            File.WriteAllText(gui.Dyno.Controller(".bye"), "");
            Assert.True(DynoServerFixture.WaitFor(() => gui.Text("lblReturnData").Contains("gone offline"), 30), "BYE! not noticed");
            Assert.True(DynoServerFixture.WaitFor(() => gui.OnUi(() => gui.Control("tabMain").Enabled) && gui.Text("lblCurrentPortStatus") == "Ready", 60), "no reconnect");
        }

        [Fact]
        public void CalibrationVoltagesOutsideTenVoltsAreRefused()
        {
            // A voltage of 10 is refused with a message box. After the edit is cancelled, the cell
            // keeps its earlier value.
            string before = (string)gui.Cell("dataGridCalAnalog", 0, 5);
            gui.Edit("dataGridCalAnalog", 0, 5, "10");
            DynoConfiguratorSession.Answer("MessageBoxForm", "OK");
            gui.OnUi(() => gui.Grid("dataGridCalAnalog").CancelEdit());
            Assert.Equal(before, gui.Cell("dataGridCalAnalog", 0, 5));
        }

        [Fact]
        public void CustomerModeMayNotCalibrate()
        {
            string error = "";
            bool permissionFailure = false;
            // The mode is a static global read by ProcessUserFunctionType. The finally block
            // resets it so later tests, which share the session, stay in service mode.
            clsGlobalDefinitions.eCurrentUserMode = eMode.MODE_CUSTOMER;
            try
            {
                Assert.False(gui.OnUi(() => gui.Main.ProcessUserFunctionType("calibrate", ref error, ref permissionFailure)));
                Assert.True(permissionFailure);
            }
            finally
            {
                clsGlobalDefinitions.eCurrentUserMode = eMode.MODE_SERVICE;
            }
        }
    }
}
