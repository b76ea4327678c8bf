using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DBConfig;
using Microsoft.Win32;
using SqlLiteWrapper;
using Xunit;

namespace Dyno.Tests
{
    /// <summary>
    /// DBConfig against a database made from its schema.sql, with this process's registry (see
    /// TestHostEnvironment).
    /// </summary>
    [Collection("WinForms")]
    public class DBConfigTests
    {
        /// <summary>
        /// One folder per test run under the temp path, so runs never share a database file. Each
        /// test then uses its own subfolder.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "dbconfig-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The key DBConfig reads and writes. Tests running in this process set it directly through
        /// SetRegistry.
        /// </summary>
        private const string Key = @"HKEY_LOCAL_MACHINE\SOFTWARE\MiriTor\Dyno";

        /// <summary>
        /// A fresh database (two beds of one 2WD model; xref to an application table) and registry.
        /// </summary>
        private static SQLite Setup(string dir)
        {
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "dyno.db");
            // The delete removes rows left by an earlier run in the same folder. File.Delete does
            // nothing if the file is absent.
            File.Delete(file);
            // Writes a zero-length file, which SQLite opens as an empty database.
            File.WriteAllBytes(file, new byte[0]);
            var db = new SQLite();
            db.OpenDatabase(file);
            // Each statement is sent on its own, so schema.sql must not hold a ';' inside a
            // statement. Blank pieces, such as the one after the last ';', are skipped.
            foreach (string sql in File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql")).Split(';'))
                if (sql.Trim().Length > 0) db.ExecuteNonQuery(sql);
            db.ExecuteNonQuery("INSERT INTO sys_dyno_models VALUES ('2','C','D1',1,'Chassis 2WD',1)");
            // The two beds differ in roller diameter: B100 has 300 and B200 has 400 (see
            // sys_bed_data below).
            db.ExecuteNonQuery("INSERT INTO sys_bed_models VALUES ('C','D1','100','B100','Roller bed 100',1),('C','D1','100','B200','Roller bed 200',2)");
            db.ExecuteNonQuery("INSERT INTO sys_field_defs VALUES ('RollerDiameter','Roller diameter',1),('DriveInertia','Drive inertia',2)");
            db.ExecuteNonQuery("INSERT INTO sys_bed_data VALUES ('B100','RollerDiameter',300),('B100','DriveInertia',1.5),('B200','RollerDiameter',400),('B200','DriveInertia',2.5)");
            db.ExecuteNonQuery("CREATE TABLE dyno_settings (Id INTEGER, Diameter DOUBLE, Inertia DOUBLE)");
            // The 301 here differs from the 300 in sys_bed_config. The upgrade test expects the
            // bed config and registry to take 301 from this table.
            db.ExecuteNonQuery("INSERT INTO dyno_settings VALUES (1, 301, 1.5)");
            // Maps each field to a dyno_settings column. 'Id=1' picks the row to read and write.
            db.ExecuteNonQuery("INSERT INTO sys_field_xref VALUES ('RollerDiameter',1,'dyno_settings','Diameter','Id=1'),('DriveInertia',1,'dyno_settings','Inertia','Id=1')");
            // Bed 1 starts with B100's values.
            db.ExecuteNonQuery("INSERT INTO sys_bed_config VALUES (1,'RollerDiameter',300),(1,'DriveInertia',1.5)");
            return db;
        }

        /// <summary>
        /// The same values as SetRegistry, laid out as a values.xml file for a process whose
        /// registry is read from MONO_REGISTRY_PATH.
        /// </summary>
        private static string RegistryXml(string dir)
        {
            return "<values>\n<value name=\"Database Path\" type=\"string\">" + dir + "</value>\n<value name=\"Database Schema\" type=\"string\">dyno</value>\n"
                + "<value name=\"Dyno Type\" type=\"string\">2</value>\n<value name=\"Bed 1 Roller Diameter\" type=\"string\">300</value>\n"
                + "<value name=\"Bed 1 Type\" type=\"string\">B100</value>\n<value name=\"Bed 1 Serial Number\" type=\"string\">SN1</value>\n"
                + "<value name=\"Log File\" type=\"string\">" + dir + "/System.log</value>\n</values>\n";
        }

        private static void SetRegistry(string dir)
        {
            Registry.SetValue(Key, "Database Path", dir);
            Registry.SetValue(Key, "Database Schema", "dyno");
            Registry.SetValue(Key, "Dyno Type", "2");
            Registry.SetValue(Key, "Bed 1 Roller Diameter", "300");
            Registry.SetValue(Key, "Bed 1 Type", "B100");
            Registry.SetValue(Key, "Bed 1 Serial Number", "SN1");
            Registry.SetValue(Key, "Log File", dir + "/System.log");
        }

        private static object Scalar(SQLite db, string sql)
        {
            return db.ExecuteQuery(sql).Rows[0][0];
        }

        /// <summary>
        /// Runs DBConfig's Main with args on an STA thread; act gets the form once it is shown and
        /// the form is closed after it.
        /// </summary>
        private static void RunProgram(string[] args, Action<Form> act)
        {
            // Main is non-public, so it is reached by reflection. It runs in this process and so
            // sees this process's registry.
            MethodInfo main = typeof(DynoEditForm).Assembly.GetType("DBConfig.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            Exception failure = null;
            var thread = new Thread(() =>
            {
                EventHandler idle = null;
                // Application.Idle fires many times. The handler waits for the first form, then
                // unhooks itself so act runs only once.
                idle = (s, e) =>
                {
                    if (Application.OpenForms.Count == 0) return;
                    Application.Idle -= idle;
                    Form form = Application.OpenForms[0];
                    // Exceptions are kept and rethrown on the test thread; thrown here they would
                    // not fail the test.
                    try { act(form); } catch (Exception ex) { failure = ex; }
                    // Closing the form lets Main's message loop end so the thread can finish.
                    if (!form.IsDisposed) form.Close();
                };
                Application.Idle += idle;
                // Reflection wraps an exception from Main in a TargetInvocationException.
                try { main.Invoke(null, new object[] { args }); } catch (Exception ex) { failure = ex; }
            }) { IsBackground = true };
            // WinForms needs an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(60000), "DBConfig did not finish");
            if (failure != null) throw failure;
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            // Searches nested controls too. It throws if no control has that name.
            return (T)form.Controls.Find(name, true)[0];
        }

        [Fact]
        public void SilentUpgradeRebuildsBedConfigAndFixesRegistry()
        {
            string dir = Path.Combine(Root, "upgrade");
            SQLite db = Setup(dir);
            // The lower-case key path under reg/LocalMachine is where the child process looks for
            // the key's values.xml.
            string values = Path.Combine(dir, "reg", "LocalMachine", "software", "miritor", "dyno");
            Directory.CreateDirectory(values);
            File.WriteAllText(Path.Combine(values, "values.xml"), RegistryXml(dir));
            // "/s" runs the upgrade with no form, in its own process, so its registry is the XML
            // file above.
            var psi = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DBConfig.exe") + " upgrade /s") { UseShellExecute = false };
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "reg");
            // Lets Mono match the mixed-case and backslash paths the program uses against this
            // layout.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(psi))
                Assert.True(p.WaitForExit(60000));

            // The upgrade took 301 from dyno_settings through the xref.
            Assert.Equal(301.0, Convert.ToDouble(Scalar(db, "SELECT Value FROM sys_bed_config WHERE BedNumber=1 AND Field='RollerDiameter'")));
            // It rebuilt the config without adding rows: still one row per field.
            Assert.Equal(2L, Convert.ToInt64(Scalar(db, "SELECT COUNT(*) FROM sys_bed_config")));
            // The registry's roller diameter was rewritten from 300 to 301. Newlines are flattened
            // so the check does not depend on line breaks.
            Assert.Contains("type=\"string\">301</value>", File.ReadAllText(Path.Combine(values, "values.xml")).Replace("\n", " "));
            db.CloseDatabase();
        }

        [Fact]
        public void InstallSavesChosenBedAndRegistryThenEditSavesOnlyWithFreshTime()
        {
            string dir = Path.Combine(Root, "install");
            SQLite db = Setup(dir);
            SetRegistry(dir);

            RunProgram(new[] { "install" }, form =>
            {
                Find<ComboBox>(form, "cmbModel").SelectedIndex = 0;
                // Index 1 is bed B200, whose 400 should reach the bed config, dyno_settings and
                // the registry.
                Find<ComboBox>(form, "cmbBed1").SelectedIndex = 1;
                Find<TextBox>(form, "txtSerial1").Text = "SN200";
                Find<TextBox>(form, "txtCustomer").Text = "Test Customer";
                Find<Button>(form, "btnSave").PerformClick();
            });
            Assert.Equal(400.0, Convert.ToDouble(Scalar(db, "SELECT Value FROM sys_bed_config WHERE BedNumber=1 AND Field='RollerDiameter'")));
            Assert.Equal(400.0, Convert.ToDouble(Scalar(db, "SELECT Diameter FROM dyno_settings")));
            Assert.Equal("B200", Registry.GetValue(Key, "Bed 1 Type", null));
            Assert.Equal("SN200", Registry.GetValue(Key, "Bed 1 Serial Number", null));
            Assert.Equal("400", Registry.GetValue(Key, "Bed 1 Roller Diameter", null));
            Assert.Equal("Test Customer", Registry.GetValue(Key, "Customer Name", null));

            // A start time five minutes old gives the read-only view with no save button.
            RunProgram(new[] { "edit", DateTime.Now.AddMinutes(-5).ToString() }, form =>
            {
                Assert.True(Find<DataGridView>(form, "gridBed1").ReadOnly);
                Assert.False(Find<Button>(form, "btnSave").Visible);
            });

            // A current start time gives an editable grid.
            RunProgram(new[] { "edit", DateTime.Now.ToString() }, form =>
            {
                DataGridView grid = Find<DataGridView>(form, "gridBed1");
                Assert.False(grid.ReadOnly);
                Array.Find((BedItem[])grid.DataSource, DynoDb.IsRollerDiameter).Value = 410;
                Find<Button>(form, "btnSave").PerformClick();
            });
            Assert.Equal(410.0, Convert.ToDouble(Scalar(db, "SELECT Value FROM sys_bed_config WHERE BedNumber=1 AND Field='RollerDiameter'")));
            // 410 is more than 1 % off bed B200's 400, so the bed is no longer that type.
            Assert.Equal("Custom", Registry.GetValue(Key, "Bed 1 Type", null));
            Assert.Equal("410", Registry.GetValue(Key, "Bed 1 Roller Diameter", null));
            db.CloseDatabase();
        }

        [Fact]
        public void BedTypeValidationUsesToleranceAndQuotesCodes()
        {
            string dir = Path.Combine(Root, "rules");
            Setup(dir).CloseDatabase();
            var dyno = new DynoDb();
            dyno.OpenDatabase(Path.Combine(dir, "dyno.db"));
            Assert.True(dyno.ValidateBedType(1, "B100"));
            dyno.ExecuteNonQuery("UPDATE sys_bed_config SET Value=303.5 WHERE Field='RollerDiameter'");
            // 303.5 is about 1.17 % off B100's 300, beyond the tolerance, so the type no longer
            // matches.
            Assert.False(dyno.ValidateBedType(1, "B100"));
            // A code with a quote must not break the query. An unknown code comes back as its own
            // description.
            Assert.Equal("O'Brien", dyno.LoadBedDescription("O'Brien"));
            // Bed 2 has no config rows, which gives NaN rather than an exception.
            Assert.True(double.IsNaN(dyno.GetConfigRollerDiameter(2)));
            dyno.Close();
        }
    }
}
