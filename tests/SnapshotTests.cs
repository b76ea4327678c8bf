/*
 * Runs Snapshot.exe under mono, in a temporary working directory, to build, save and print
 * documents from snap files. It then reads the output files as text lines. It also loads the same
 * assembly by reflection to call its snap-file parser and table-spec builder directly. Each test's
 * directory, with its "out" folder for documents, is deleted in Dispose, and errors during that
 * delete are ignored.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace Dyno.Tests
{
    public class SnapshotTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "snapshot-" + Guid.NewGuid().ToString("N"));

        public SnapshotTests() { Directory.CreateDirectory(Path.Combine(dir, "out")); }

        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        /// <summary>
        /// A snap file: header, comment, then the given lines.
        /// </summary>
        private string WriteSnap(params string[] lines)
        {
            string file = Path.Combine(dir, "t.snp");
            // Lines are joined with CRLF, and the file ends with one.
            File.WriteAllText(file, "Snapshot header\r\n' a comment\r\n" + string.Join("\r\n", lines) + "\r\n", Encoding.UTF8);
            return file;
        }

        private void Run(params string[] args)
        {
            var psi = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Snapshot.exe") + " " + string.Join(" ", args))
            { UseShellExecute = false, WorkingDirectory = dir };
            // MONO_IOMAP=all makes mono ignore case in file names and accept backslash separators.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(psi))
                Assert.True(p.WaitForExit(60000), "Snapshot did not finish");
        }

        [Fact]
        public void ProcessWritesTextBreakAndEveryTableTypeInOrder()
        {
            WriteSnap("T00T;Heading 1;Run report", "T00T;Normal;Line one\u001DLine two", "O000;;B",
                "T11C;Normal;", "T11D;Normal;logo.png\u001Eclient.png", "T11D;Normal;a\u001Eb\u001Ec",
                "T12C;Normal;", "T12D;Normal;x\u001Ey", "T12D;Normal;1\u001E2\u001F@R\u001E3\u001E4",
                "T13C;Normal;3\u001E2\u001E4\u001E5", "T13D;Normal;h1\u001Eh2\u001Eh3", "T13D;Normal;v1\u001Fx|255|0|0|@C\u001Ev2\u001Ev3",
                "T14C;Normal;", "T14D;Normal;k\u001Eval",
                "T51C;Normal;", "T51D;Normal;Title", "T51D;Normal;graph.png",
                "T00T;Normal;End text");

            Run("/PROCESS:./t.snp", "/CREATE", "./out/doc.docx", "/HIDE", "/CLOSE");

            string[] text = File.ReadAllLines(Path.Combine(dir, "out", "doc.docx"));
            Assert.Equal(new[] { "Run report", "Line one", "Line two", "[section break: wdOrientPortrait]" }, text.Take(4));
            string[] rows = text.Where(l => l.StartsWith("|")).ToArray();
            Assert.Equal(new[] { "| Contoso Logo | Client Logo |", "| a | b | c |", "| x | y |", "| 1 | 2 | 3 | 4 |",
                "| h1 | h2 | h3 |", "| v1 | v2 | v3 |", "| k | val |", "| Title |", "| Graphic File Missing |" }, rows);
            Assert.Equal("End text", text.Last());
            // The missing pictures are logged and the snap file is kept in "Debug Log".
            Assert.Contains("Missing graphic file(s)", File.ReadAllText(Path.Combine(dir, "Snapshot.Log")));
            Assert.Single(Directory.GetFiles(Path.Combine(dir, "Debug Log")));
        }

        [Fact]
        public void CreateSavesAndPrintPrintsTheDocument()
        {
            // /CREATE saves a new document at the path that follows it. /PRINT writes the
            // document's text to a ".print.txt" file beside it.
            Run("/CREATE", "./out/new.docx", "/HIDE", "/CLOSE");
            Assert.True(File.Exists(Path.Combine(dir, "out", "new.docx")));

            File.WriteAllText(Path.Combine(dir, "out", "old.docx"), "kept text\r\n");
            Run("/PRINT", "./out/old.docx", "/HIDE", "/CLOSE");
            Assert.Equal("kept text", File.ReadAllLines(Path.Combine(dir, "out", "old.docx.print.txt"))[0]);
        }

        /// <summary>
        /// Reads and checks a snap file with Snapshot's own parser; its status goes to a status
        /// window made here.
        /// </summary>
        private static object Parse(string file)
        {
            // The parser reports status through the static MainModule.main, so when it is null a
            // MainForm is made and stored there. Reading Handle forces the window handle to be
            // created. The method returns either the parsed lines or the exception the parser
            // threw, unwrapped from TargetInvocationException, and callers cast the result to the
            // one they expect.
            Assembly snapshot = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Snapshot.exe"));
            Type mainModule = snapshot.GetType("Snapshot.MainModule");
            if (mainModule.GetField("main", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) == null)
            {
                var form = (System.Windows.Forms.Form)Activator.CreateInstance(snapshot.GetType("Snapshot.MainForm"));
                form.CreateControl();
                IntPtr handle = form.Handle;
                mainModule.GetField("main", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, form);
            }
            try
            {
                object lines = snapshot.GetType("Snapshot.SnapImportText").GetMethod("ReadSnapFile").Invoke(null, new object[] { file });
                snapshot.GetType("Snapshot.SnapTableSpecs").GetMethod("BuildTableSpecs").Invoke(null, new[] { lines });
                return lines;
            }
            catch (TargetInvocationException ex)
            {
                return ex.InnerException;
            }
        }

        [Fact]
        public void SnapLinesAreCheckedAndCellFormatsRead()
        {
            // The four errors are: a line too short to hold its fields, more data columns than a
            // T14 table has, a data line with no header line before it, and a format with the
            // wrong number of '|' separators.
            Assert.Contains("Line too short", ((Exception)Parse(WriteSnap("T00T"))).Message);
            Assert.Contains("too many data columns", ((Exception)Parse(WriteSnap("T14C;Normal;", "T14D;Normal;a\u001Eb\u001Ec"))).Message);
            Assert.Contains("does not match table type", ((Exception)Parse(WriteSnap("T12D;Normal;a"))).Message);
            Assert.Contains("Invalid format seperator count", ((Exception)Parse(WriteSnap("T14C;Normal;", "T14D;Normal;a\u001Fx|1|2"))).Message);

            var lines = (Array)Parse(WriteSnap("T14C;Normal;", "T14D;Normal;k\u001Eval\u001Fx|255|0|0|0|0|255|@R"));
            object cell = ((Array)lines.GetValue(1).GetType().GetField("Columns").GetValue(lines.GetValue(1))).GetValue(1);
            Assert.Equal("val", cell.GetType().GetField("Text").GetValue(cell));
            Assert.Equal(255, cell.GetType().GetField("FgndColour").GetValue(cell));
            Assert.Equal(255 << 16, cell.GetType().GetField("BgndColour").GetValue(cell));
            Assert.Equal('R', cell.GetType().GetField("Align").GetValue(cell));
        }
    }
}
