/*
 * Rewrites each 2WD run file (*.run) in a directory into a 4WD run, in place. ConvertFiles reads a
 * file into a list of lines, checks the [VERSION] header and the TYPE entry, and stamps TYPE=4WD
 * plus a CONVERTED time. It then passes the same list through CopyBedEnv and CopyBedParasitics,
 * which overwrite the _1 bed sections from the _0 ones, and UpdateSign, which recomputes the key
 * under [SIGN]. ConvertPacketData then returns a new list with extra packet lines. Progress is
 * shown on one console line and appended to convert.log in the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/*
 * This is a 1 shot class to convert a directory full of runs to 4wd. 
 */
public class Converter
{
    /// <summary>
    /// Eighty spaces, written by ShowMessage to blank the previous message; any text past 80
    /// columns of a longer earlier message stays on screen.
    /// </summary>
    private static readonly string pad = new string(' ',80);
    
    public Converter()
    {}

    /// <summary>
    /// Copies the body of [ENVIRONMENT_BED_0] line by line over the body of [ENVIRONMENT_BED_1],
    /// except that a loadCellZero entry is written as loadCellZero=0.0. A body runs from the line
    /// after its header up to the first empty line or next [ header, and both bodies must have the
    /// same number of lines or it throws.
    /// </summary>
    private void CopyBedEnv(List<string> lines)
    {
        // IndexOf only matches the header as a whole line with no surrounding spaces.
        int start = lines.IndexOf("[ENVIRONMENT_BED_0]");

        if (start == -1) throw new Exception("[ENVIRONMENT_BED_0] not found");

        start++;

        int end = -1;

        for (int i = start; i < lines.Count; i++)
        {
            if (string.IsNullOrEmpty(lines[i]) || lines[i].StartsWith("["))
            {
                end = i - 1;
                break;
            }
        }

        // A body that runs to the end of the file with no blank line or header after it counts as
        // unterminated.
        if (end == -1) throw new Exception("[ENVIRONMENT_BED_0] not terminated");

        int start2 = lines.IndexOf("[ENVIRONMENT_BED_1]");

        if (start2 == -1) throw new Exception("[ENVIRONMENT_BED_1] not found");

        start2++;

        int end2 = -1;

        for (int i = start2; i < lines.Count; i++)
        {
            if (string.IsNullOrEmpty(lines[i]) || lines[i].StartsWith("["))
            {
                end2 = i - 1;
                break;
            }
        }

        if (end2 == -1) throw new Exception("[ENVIRONMENT_BED_1] not terminated");

        int length1 = end - start + 1;
        int length2 = end2 - start2 + 1;

        if (length1 != length2) throw new Exception("[ENVIRONMENT_BED_X] mismatch");

        // Copying is by position, so bed 1 takes bed 0's keys in bed 0's order, whatever bed 1
        // held before.
        for (int i = 0; i < length1; i++)
        {
            string line = lines[start + i];

            if (line.StartsWith("loadCellZero"))
            {
                line = "loadCellZero=0.0";
            }

            lines[start2 + i] = line;
        }
    }

    /// <summary>
    /// Same search and length rules as CopyBedEnv, but the body of [ENVIRONMENT_BED_PARASITIC_0] is
    /// copied unchanged over [ENVIRONMENT_BED_PARASITIC_1].
    /// </summary>
    private void CopyBedParasitics(List<string> lines)
    {
        int start = lines.IndexOf("[ENVIRONMENT_BED_PARASITIC_0]");

        if (start == -1) throw new Exception("[ENVIRONMENT_BED_PARASITIC_0] not found");

        start++;

        int end = -1;

        for (int i = start; i < lines.Count; i++)
        {
            if (string.IsNullOrEmpty(lines[i]) || lines[i].StartsWith("["))
            {
                end = i - 1;
                break;
            }
        }

        if (end == -1) throw new Exception("[ENVIRONMENT_BED_PARASITIC_0] not terminated");

        int start2 = lines.IndexOf("[ENVIRONMENT_BED_PARASITIC_1]");

        if (start2 == -1) throw new Exception("[ENVIRONMENT_BED_PARASITIC_1] not found");

        start2++;

        int end2 = -1;

        for (int i = start2; i < lines.Count; i++)
        {
            if (string.IsNullOrEmpty(lines[i]) || lines[i].StartsWith("["))
            {
                end2 = i - 1;
                break;
            }
        }

        if (end2 == -1) throw new Exception("[ENVIRONMENT_BED_PARASITIC_1] not terminated");

        int length1 = end - start + 1;
        int length2 = end2 - start2 + 1;

        if (length1 != length2) throw new Exception("[ENVIRONMENT_BED_X] mismatch");

        for (int i = 0; i < length1; i++)
        {
            lines[start2 + i] = lines[start + i];
        }
    }

    /// <summary>
    /// Replaces the key line under [SIGN] with an uppercase hex MD5 of the UTF-8 bytes of every
    /// non-empty, non-header line before [SIGN], fed in order with nothing between lines. It runs
    /// after the other edits so that inserted and copied lines before [SIGN] are reflected in the
    /// key.
    /// </summary>
    private void UpdateSign(List<string> lines)
    {
        var hasher = MD5.Create();
        hasher.Initialize();

        foreach (string line in lines)
        {
            // Blank lines are skipped, so adding or removing them does not change the key.
            if (string.IsNullOrEmpty(line)) continue;

            // Code from file at this point - bail out
            if (line.Equals("[SIGN]")) break;

            // Ignore headers
            if (line.StartsWith("[")) continue;

            var bytes = Encoding.UTF8.GetBytes(line);
            hasher.TransformBlock(bytes, 0, bytes.Length, null, 0);
        }

        // Ends the hash with no extra data; Hash can only be read after this call.
        hasher.TransformFinalBlock(new byte[] { }, 0, 0);

        byte[] hash = hasher.Hash;

        hasher.Clear();

        // Now convert to hex string
        StringBuilder sb = new StringBuilder(hash.Length * 2);

        // Each of MD5's 16 bytes becomes two hex digits, giving a 32-character key.
        foreach (byte b in hash)
        {
            sb.Append(b.ToString("X2"));
        }

        int loc = lines.IndexOf("[SIGN]");

        if (loc == -1) throw new Exception("[SIGN] not found");

        // The key must sit on the line directly after [SIGN]; only that line is replaced.
        if (!(lines[loc + 1].StartsWith("key="))) throw new Exception("'key=' not found");

        lines[loc + 1] = "key=" + sb.ToString();
    }

    /// <summary>
    /// Returns a new list in which lines before [PACKET_DATA] are copied unchanged, then each line
    /// from the header on is kept and, for the four 2WD codes, followed by a new 4WD packet line.
    /// Meeting a 4WD code already present throws, and the caller then leaves the file unwritten.
    /// </summary>
    private List<string> ConvertPacketData(List<string> lines)
    {
        int start = lines.IndexOf("[PACKET_DATA]");

        if (start == -1) throw new Exception("[PACKET_DATA] not found");

        // Twice the count covers the case where every line gains a packet line.
        List<string> newLines = new List<string>(lines.Count * 2);

        // Copy up to and including [PACKET_DATA]
        for (int i = 0; i < start; i++)
        {
            newLines.Add(lines[i]);
        }
        
        for (int i = start; i < lines.Count; i++)
        {
            string line = lines[i];

            newLines.Add(line);

            // The header line splits into one part and matches no case, so it is only copied.
            string[] parts = line.Split(',');

            string newLine = null;

            // Change from 2WD packets - can't update 4wd and 2wd
            switch (parts[0].ToLower())
            {
                case "55" : // IMA
                case "5b" : // OMA
                case "57" : // IEXT
                case "58" : throw new Exception("4wd data found in file");
                case "37"  : newLine = "55"; break; // SETTINGS
                case "0a"  : newLine = "5b"; break; // MOTOR CONTROL
                case "0d"  : newLine = "57"; break; // EXTENDED DATA
                case "0e"  : newLine = "58"; break; // EXTENDED DATA
            }
            if (newLine != null)
            {
                newLines.Add(string.Format("{0},{1},0000", newLine, parts[1]));
            }
        }
        return newLines;
    }

    /// <summary>
    /// Blanks 80 columns at (col, row) and writes s there, so each message replaces the one shown
    /// before.
    /// </summary>
    private void ShowMessage(int row, int col, string s)
    {
        Console.SetCursorPosition(col, row);
        Console.Write(pad);
        Console.SetCursorPosition(col, row);
        Console.Write(s);
    }

    /// <summary>
    /// Converts each *.run file directly under dir. Invalid, non-2WD and failing files are logged
    /// and skipped; an exception from reading or writing a file is not caught here and ends the
    /// run.
    /// </summary>
    public void ConvertFiles(string dir)
    {
        int converted = 0;

        if (!Directory.Exists(dir))
        {
            throw new ArgumentException("No such directory exists");
        }

        // The log is appended to, so repeated runs add to the same convert.log inside the
        // converted directory.
        string log = Path.Combine(dir, "convert.log");
        string s = string.Format(" **** Run File Converter started at {0} ****", DateTime.Now);
        File.AppendAllText(log, s + Environment.NewLine);

        dir = Path.GetFullPath(dir);

        string[] files = Directory.GetFiles(dir, "*.run");
        s = string.Format("Converting {0} runs in directory '{1}'", files.Length, dir);
        File.AppendAllText(log, s + Environment.NewLine);
        Console.WriteLine(s);
        Console.WriteLine();

        // The cursor position is saved so each file's message overwrites the previous one on the
        // same line.
        int startLine = Console.CursorTop;
        int startCol = Console.CursorLeft;

        foreach (var file in files)
        {
            // Write over previous text
            Console.SetCursorPosition(startCol, startLine);

            string name = Path.GetFileName(file);

            List<string> lines = new List<string>(File.ReadAllLines(file));

            // Requiring at least 50 lines also keeps the TYPE= search below inside the list.
            if (lines.Count < 50 || !lines[0].Equals("[VERSION]"))
            {
                s = string.Format("File '{0}' is not a valid run file", name);
                File.AppendAllText(log, s + Environment.NewLine);
                ShowMessage(startLine, startCol, s);
                continue;
            }

            bool twoWD = false;
            int loc = -1;

            for (int i = 1; i < 10; i++)
            {
                if (lines[i].StartsWith("[")) break;

                if (lines[i].StartsWith("TYPE="))
                {
                    loc = i;

                    string type = lines[i].Substring(5).Trim();
                    // An empty TYPE counts as 2WD; any other value, such as 4WD, leaves the file
                    // unconverted.
                    twoWD = type.Equals("2WD") || type.Equals("");
                    break;
                }
            }

            // A file with no TYPE= line in that range is treated as 2WD.
            bool convert = twoWD || (loc == -1);


            if (!convert)
            {
                s = string.Format("File '{0}' is not a 2WD run", name);
                File.AppendAllText(log, s + Environment.NewLine);
                ShowMessage(startLine, startCol, s);
                continue;
            }

            s = string.Format("Converting #{0:d} : '{1}'", converted + 1, name);
            File.AppendAllText(log, s + Environment.NewLine);

            ShowMessage(startLine, startCol, s);

            if (loc != -1)
            {
                lines[loc] = "TYPE=4WD";
            }
            else
            {
                // With no TYPE= line, the type goes at index 2 and the CONVERTED line right after
                // it.
                loc = 2;
                lines.Insert(loc, "TYPE=4WD");
            }

            // Add convert header

            lines.Insert(loc + 1, string.Format("CONVERTED={0:g}", DateTime.Now));

            // UpdateSign must follow the bed copies so the key covers the copied values, and
            // ConvertPacketData replaces the list. If any step throws, nothing is written and the
            // file on disk is left as it was.
            try
            {
                CopyBedEnv(lines);

                // This MUST be done because the Hpp429 files now use the parasitic resistance
                CopyBedParasitics(lines);

                UpdateSign(lines);
                lines = ConvertPacketData(lines);
            }
            catch (Exception e)
            {
                s = string.Format("Error converting file '{0}' : {1}", name, e.Message);
                File.AppendAllText(log, s + Environment.NewLine);
                ShowMessage(startLine, startCol, s);
                // Moving the status line down keeps this error on screen instead of letting the
                // next file's message overwrite it.
                startLine++;
                continue;
            }


            // Overwrites the original file, joining lines with the platform newline.
            File.WriteAllLines(file, lines.ToArray());
            converted++;
        }

        s = string.Format("{0:d} Files Converted", converted);
        Console.WriteLine();
        Console.WriteLine(s);
        File.AppendAllText(log, s + Environment.NewLine);
        s = string.Format("Run File Converter finished at {0}", DateTime.Now);
        File.AppendAllText(log, s + Environment.NewLine);
    }
}
