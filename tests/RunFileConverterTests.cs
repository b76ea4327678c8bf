/*
 * Writes signed run files into a temporary directory and runs Converter.ConvertFiles over it. A
 * 2WD run must become 4WD: bed 1 and parasitic 1 take bed 0's values with the load cell zero set
 * to 0.0, each packet of certain ids gets a partner line, and the key is signed again. Each test
 * gets its own directory, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Dyno.Tests
{
    public class RunFileConverterTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "rfc-" + Guid.NewGuid().ToString("N"));

        public RunFileConverterTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// The key is the uppercase hex MD5 of all non-empty lines before [SIGN] that are not
        /// section headers, joined with no separator. The same rule signs the input and checks the
        /// output.
        /// </summary>
        private static string Key(IEnumerable<string> lines)
        {
            var body = string.Concat(lines.TakeWhile(l => l != "[SIGN]").Where(l => l.Length > 0 && !l.StartsWith("[")));
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(body)).Select(b => b.ToString("X2")));
        }

        private string WriteRun(string type, params string[] packets)
        {
            // Bed 1 and parasitic 1 start with values that differ from bed 0, so a copy shows up
            // in the result.
            var lines = new List<string> { "[VERSION]", "VER=1", "TYPE=" + type, "DATE=1",
                "[ENVIRONMENT_BED_0]", "loadCellZero=1.5", "roller=2.0", "temp=21", "",
                "[ENVIRONMENT_BED_1]", "loadCellZero=9", "roller=9", "temp=9", "",
                "[ENVIRONMENT_BED_PARASITIC_0]", "a=1", "b=2", "",
                "[ENVIRONMENT_BED_PARASITIC_1]", "a=0", "b=0", "", "[DATA]" };
            for (int i = 0; i < 30; i++) lines.Add("d" + i + "=" + i);
            lines.Add("[SIGN]");
            // The lines so far end with [SIGN], where TakeWhile stops, so the key covers
            // everything above it.
            lines.Add("key=" + Key(lines));
            lines.Add("[PACKET_DATA]");
            lines.AddRange(packets);
            string file = Path.Combine(dir, "run.run");
            File.WriteAllLines(file, lines);
            return file;
        }

        [Fact]
        public void Converts2WDRunTo4WD()
        {
            // A 2WD run that already holds 4WD data fails to convert and is not counted.
            File.Move(WriteRun("2WD", "55,12,0000"), Path.Combine(dir, "failed.run"));
            string file = WriteRun("2WD", "37,12,abcd", "0a,13,ef", "0d,1,2", "0e,1,2", "99,1,2");

            new Converter().ConvertFiles(dir);

            var lines = File.ReadAllLines(file).ToList();
            Assert.Equal("TYPE=4WD", lines[2]);
            Assert.StartsWith("CONVERTED=", lines[3]);
            int bed1 = lines.IndexOf("[ENVIRONMENT_BED_1]");
            Assert.Equal(new[] { "loadCellZero=0.0", "roller=2.0", "temp=21" }, lines.Skip(bed1 + 1).Take(3));
            int par1 = lines.IndexOf("[ENVIRONMENT_BED_PARASITIC_1]");
            Assert.Equal(new[] { "a=1", "b=2" }, lines.Skip(par1 + 1).Take(2));
            Assert.Equal("key=" + Key(lines), lines[lines.IndexOf("[SIGN]") + 1]);
            // Ids 37, 0a, 0d and 0e each get a partner line, 55, 5b, 57 and 58, with the same
            // second field and data 0000. Id 99 gets none.
            Assert.Equal(new[] { "37,12,abcd", "55,12,0000", "0a,13,ef", "5b,13,0000", "0d,1,2", "57,1,0000", "0e,1,2", "58,1,0000", "99,1,2" },
                lines.Skip(lines.IndexOf("[PACKET_DATA]") + 1));
            string log = File.ReadAllText(Path.Combine(dir, "convert.log"));
            Assert.Contains("Error converting file 'failed.run'", log);
            // The count is 1 because the failed file is not counted.
            Assert.Contains(Environment.NewLine + "1 Files Converted", log);
        }

        /// <summary>
        /// A 4WD run, and a 2WD run that already holds a 55 line, must both be left byte for byte
        /// as they were.
        /// </summary>
        [Theory]
        [InlineData("4WD", "37,12,abcd")]
        [InlineData("2WD", "55,12,0000")]
        public void LeavesRunThatIsNot2WDUnchanged(string type, string packet)
        {
            string file = WriteRun(type, packet);
            string before = File.ReadAllText(file);

            new Converter().ConvertFiles(dir);

            Assert.Equal(before, File.ReadAllText(file));
        }
    }
}
