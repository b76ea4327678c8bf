// STAND-IN (not part of the product): the dyno controller's text console as DynoConfigurator
// expects it. Commands are CR-terminated ASCII lines (LF is ignored), replies end in CR LF; files
// go both ways as "#<size>", base64 lines of 57 bytes, "*<checksum>" (XOR of the little-endian
// int32 words, zero-padded), acknowledged by "Ok". The controller's files live in a folder given
// on the command line and are looked up without regard to case, as on the controller.
// A file named .bye put in that folder makes it say "BYE!".
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;

namespace FakeDevices
{
    static partial class Program
    {
        static readonly byte[] DynoExitFrame = { 0x37, 0x55, 0xA0, 0x03, (byte)'E', (byte)'N', (byte)'D', 0xF9 };

        static void DynoConsole(Stream output, string[] args)
        {
            string folder = Path.GetFullPath(args.Length > 1 ? args[1] : ".");
            string serial = args.Length > 2 ? args[2] : "12345";
            string ftVersion = args.Length > 3 ? args[3] : "1.13.14";
            string dynoVersion = args.Length > 4 ? args[4] : "7.1.0";
            Directory.CreateDirectory(folder);
            string cwd = folder;
            Stream input = Console.OpenStandardInput();
            Func<string> readLine = () => DynoReadLine(input);
            Action<string> say = text => DynoSay(output, text);
            bool raw = false;
            // A file named .bye in the folder asks the controller to say "BYE!", as its dyno
            // application does when it ends.
            new Thread(() =>
            {
                for (string bye = Path.Combine(folder, ".bye"); ; Thread.Sleep(200))
                    if (File.Exists(bye)) { File.Delete(bye); say("BYE!"); }
            }) { IsBackground = true }.Start();
            string cmd;
            while ((cmd = readLine()) != null)
            {
                Console.Error.WriteLine("dyno: {0}", cmd);
                if (cmd.Length > 0 && cmd[0] == 0x1b) { raw = false; continue; }
                string[] parts = cmd.Trim().Split(new[] { ' ' }, 2);
                string arg = parts.Length > 1 ? parts[1].Trim() : "";
                switch (parts[0].ToUpperInvariant())
                {
                    case "": case "OK": case "EXIT": break;
                    case "HELLO?": say("HELLO!"); break;
                    case "GETSERIALNUMBER": say("SERIALNUMBER " + serial); break;
                    case "FTVER": say("FTVERSION " + ftVersion); break;
                    case "DYNOVER": say("DYNOVERSION " + dynoVersion); break;
                    case "GETFILECRC":
                        say("FILECRC " + string.Join(",", arg.Split(',').Select(name =>
                        {
                            string file = DynoFile(cwd, name);
                            return File.Exists(file) ? DynoChecksum(File.ReadAllBytes(file)).ToString() : "0";
                        })));
                        break;
                    case "GET":
                        string getFile = DynoFile(cwd, arg);
                        if (!File.Exists(getFile)) { say("ERROR! File not found " + arg); break; }
                        say("Sending...");
                        DynoSendFile(say, File.ReadAllBytes(getFile), readLine);
                        break;
                    case "DIR":
                        say("Sending...");
                        var listing = new StringBuilder();
                        foreach (string entry in Directory.GetFileSystemEntries(cwd).OrderBy(e => e))
                            listing.AppendFormat("{0,-12} {1,10}\r\n", Path.GetFileName(entry).ToUpperInvariant(), File.Exists(entry) ? new FileInfo(entry).Length.ToString() : "<DIR>");
                        DynoSendFile(say, Encoding.ASCII.GetBytes(listing.ToString()), readLine);
                        break;
                    case "CD":
                        // The folder stands for C:\DYNO. As in DOS, only a bare CD answers (the
                        // current directory); changing directory answers nothing.
                        string target = Path.GetFullPath(DynoFile(cwd, arg)).TrimEnd('/');
                        if (arg.Length == 0)
                            say(("C:\\DYNO" + cwd.Substring(folder.Length).Replace('/', '\\')).ToUpperInvariant());
                        else if (arg.ToUpperInvariant().TrimEnd('\\') == "C:\\DYNO")
                            cwd = folder;
                        else if (Directory.Exists(target) && target.StartsWith(folder))
                            cwd = target;
                        break;
                    case "PUT":
                        say("Receiving...");
                        say(DynoReceiveFile(readLine, DynoFile(cwd, arg)));
                        break;
                    case "DEL":
                        File.Delete(DynoFile(cwd, arg));
                        break;
                    case "REN":
                        string[] names = arg.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                        if (names.Length == 2) File.Move(DynoFile(cwd, names[0]), Path.Combine(cwd, names[1]));
                        break;
                    case "RUN":
                        say(DynoRun(cwd, arg));
                        break;
                    case "RAWDATA":
                        say("Ok");
                        say("x,16,y,48");
                        raw = true;
                        new Thread(() =>
                        {
                            for (int n = 0; raw; n++)
                            {
                                var values = Enumerable.Range(0, 16).Select(i => ((i + n) % 50 / 10.0).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture))
                                    .Concat(Enumerable.Range(0, 48).Select(i => ((i + n) % 2).ToString()));
                                say(string.Join(",", values));
                                Thread.Sleep(200);
                            }
                        }) { IsBackground = true }.Start();
                        break;
                    default:
                        say("ERROR! :unknown command " + parts[0]);
                        break;
                }
            }
        }

        /// <summary>
        /// Reads one CR-terminated line; LF is ignored and the binary "exit dyno application"
        /// frame (with the zero bytes before it) is dropped. Null at the end of input.
        /// </summary>
        static string DynoReadLine(Stream input)
        {
            var line = new List<byte>();
            int b;
            while ((b = input.ReadByte()) >= 0)
            {
                if (b == '\r') return Encoding.ASCII.GetString(line.ToArray());
                if (b == '\n' || b == 0) continue;
                line.Add((byte)b);
                if (line.Count >= DynoExitFrame.Length && line.Skip(line.Count - DynoExitFrame.Length).SequenceEqual(DynoExitFrame))
                {
                    Console.Error.WriteLine("dyno: exit frame");
                    line.Clear();
                }
            }
            return null;
        }

        /// <summary>
        /// Writes one reply line once the time it takes at 57600 baud (the console's default
        /// speed) has passed.
        /// </summary>
        static void DynoSay(Stream output, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text + "\r\n");
            Thread.Sleep(1 + bytes.Length * 10 * 1000 / 57600);
            Send(output, bytes);
        }

        static string DynoFile(string cwd, string name)
        {
            string path = Path.Combine(cwd, name.Replace('\\', '/'));
            string dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir)) return path;
            return Directory.GetFileSystemEntries(dir).FirstOrDefault(e => string.Equals(Path.GetFileName(e), Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)) ?? path;
        }

        static int DynoChecksum(byte[] data)
        {
            byte[] padded = new byte[(data.Length + 3) / 4 * 4];
            data.CopyTo(padded, 0);
            int sum = 0;
            for (int i = 0; i < padded.Length; i += 4)
                sum ^= BitConverter.ToInt32(padded, i);
            return sum;
        }

        static void DynoSendFile(Action<string> say, byte[] data, Func<string> readLine)
        {
            say("# " + data.Length);
            for (int pos = 0; pos < data.Length; pos += 57)
                say(Convert.ToBase64String(data, pos, Math.Min(57, data.Length - pos)));
            say("*" + DynoChecksum(data));
            Console.Error.WriteLine("dyno: sent {0} bytes, host answered {1}", data.Length, readLine());
        }

        static string DynoReceiveFile(Func<string> readLine, string file)
        {
            string size = readLine();
            if (size == null || !size.StartsWith("#")) return "ERROR! expected #size";
            int length = int.Parse(size.Substring(1).Trim());
            var data = new MemoryStream();
            while (data.Length < length)
            {
                string line = readLine();
                if (line == null) return "ERROR! end of input";
                byte[] bytes = Convert.FromBase64String(line);
                data.Write(bytes, 0, bytes.Length);
            }
            string sum = readLine();
            if (sum == null || sum != "*" + DynoChecksum(data.ToArray())) return "ERROR! checksum";
            File.WriteAllBytes(file, data.ToArray());
            Console.Error.WriteLine("dyno: received {0} ({1} bytes)", Path.GetFileName(file), length);
            return "Ok";
        }

        /// <summary>
        /// RUN PKUNZIP [-o] zip  /  RUN PKZIP zip pattern: unzips or zips for real in the folder.
        /// </summary>
        static string DynoRun(string cwd, string command)
        {
            string[] words = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string[] files = words.Skip(1).Where(w => !w.StartsWith("-")).ToArray();
            try
            {
                if (words.Length > 0 && words[0].ToUpperInvariant() == "PKUNZIP" && files.Length > 0)
                {
                    using (ZipArchive zip = ZipFile.OpenRead(DynoFile(cwd, files[0])))
                        foreach (ZipArchiveEntry entry in zip.Entries)
                            entry.ExtractToFile(DynoFile(cwd, entry.FullName), true);
                    return "Ok";
                }
                if (words.Length > 0 && words[0].ToUpperInvariant() == "PKZIP" && files.Length > 1)
                {
                    string zipFile = DynoFile(cwd, files[0]);
                    File.Delete(zipFile);
                    string pattern = files[1].Replace("*.*", "*");
                    using (ZipArchive zip = ZipFile.Open(zipFile, ZipArchiveMode.Create))
                        foreach (string file in Directory.GetFiles(cwd).Where(f => f != zipFile && MatchesPattern(Path.GetFileName(f), pattern)))
                            zip.CreateEntryFromFile(file, Path.GetFileName(file).ToUpperInvariant());
                    return "Ok";
                }
            }
            catch (Exception e)
            {
                return "ERROR! " + e.Message;
            }
            return "ERROR! cannot run " + command;
        }

        static bool MatchesPattern(string name, string pattern)
        {
            return pattern == "*" || (pattern.StartsWith("*") && name.EndsWith(pattern.Substring(1), StringComparison.OrdinalIgnoreCase));
        }
    }
}
