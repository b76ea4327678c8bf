/*
 * Tests Parser helpers: reading a key=value config file into a dictionary and looking values up by
 * key in any case, parsing lines of hex byte pairs, and cutting CRLF-ended lines out of a byte
 * buffer.
 */
using System.IO;
using System.Text;
using MiriTor.Utilities;
using Xunit;

namespace Dyno.Tests
{
    public class ParserTests
    {
        [Fact]
        public void ConfigFileKeysMatchInAnyCaseAndCommentsAreSkipped()
        {
            string file = Path.GetTempFileName();
            // The "***" line is skipped as a comment, so SERIAL_PORT comes from the next line with
            // its spaces trimmed. The line with no '=' is dropped, which leaves 3 keys.
            File.WriteAllText(file, "*** SERIAL_PORT=COM9\r\nSERIAL_PORT = /dev/ttyS1 \r\nDEVICE_RESET_TIME=2.5\r\nEDM_EFI_ENABLED=Yes\r\nno equals here\r\n");
            var dict = Parser.ParseDictFile(file, false);
            File.Delete(file);

            Assert.Equal("/dev/ttyS1", dict["Serial_Port"]);
            double d = 0;
            Assert.True(Parser.FindDouble(dict, "Device_Reset_Time", ref d));
            Assert.Equal(2.5, d);
            bool b = false;
            Assert.True(Parser.FindBool(dict, "EDM_EFI_Enabled", ref b));
            Assert.True(b);
            Assert.False(Parser.FindDouble(dict, "Device_Retry_Time", ref d));
            Assert.Equal(3, dict.Count);
        }

        [Fact]
        public void HexLinesParseAndTextDoesNot()
        {
            // Null is returned for words that are not hex pairs and for a lone single digit.
            Assert.Equal(new byte[] { 0x41, 0x0C, 0x1A, 0xF8 }, Parser.ParseHexLine("41 0C 1A F8"));
            Assert.Null(Parser.ParseHexLine("NO DATA"));
            Assert.Null(Parser.ParseHexLine("ELM327 v1.5"));
            Assert.Null(Parser.ParseHexLine("41 0"));
        }

        [Fact]
        public void GetLineWaitsForLineEndAndSkipsLeftoverLineEnds()
        {
            // The leading "\n" is skipped, and "abc\r\n" ends the line, so 1 + 3 + 2 = 6 bytes are
            // used. "def" has no line end, so it gives null, and so does a buffer holding only
            // "\n".
            byte[] data = Encoding.ASCII.GetBytes("\nabc\r\ndef");
            int used;
            Assert.Equal("abc", Parser.GetLine(data, 0, data.Length, out used));
            Assert.Equal(6, used);
            Assert.Null(Parser.GetLine(data, used, data.Length - used, out used));
            Assert.Null(Parser.GetLine(data, 0, 1, out used));
        }
    }
}
