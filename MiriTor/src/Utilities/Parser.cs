using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MiriTor.Utilities
{
	/// <summary>
	/// Reads and writes values in byte arrays. Plain names are big-endian (network order, as
	/// the frames on the wire); the _LE names are little-endian.
	/// </summary>
	public static class Parser
	{
		public static UInt16 GetUInt16(byte[] data, int offset)
		{
			return (UInt16)((data[offset] << 8) | data[offset + 1]);
		}

		public static UInt32 GetUInt32(byte[] data, int offset)
		{
			return ((UInt32)data[offset] << 24) | ((UInt32)data[offset + 1] << 16) | ((UInt32)data[offset + 2] << 8) | data[offset + 3];
		}

		public static byte[] GetBytes(UInt16 value)
		{
			return new byte[] { (byte)(value >> 8), (byte)value };
		}

		public static byte[] GetBytes(UInt32 value)
		{
			return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
		}

		public static UInt16 GetUInt16_LE(byte[] data, int offset)
		{
			return (UInt16)(data[offset] | (data[offset + 1] << 8));
		}

		public static byte[] GetBytes_LE(UInt16 value)
		{
			return new byte[] { (byte)value, (byte)(value >> 8) };
		}

		/// <summary>
		/// A 16-bit word read from memory in host order, taken as big-endian: on a little-endian
		/// host the bytes of 0x3412 give 0x1234.
		/// </summary>
		public static UInt16 GetUInt16_BE(UInt16 value)
		{
			return BitConverter.IsLittleEndian ? (UInt16)((value << 8) | (value >> 8)) : value;
		}

		public static UInt32 GetUInt32_LE(byte[] data, int offset)
		{
			return data[offset] | ((UInt32)data[offset + 1] << 8) | ((UInt32)data[offset + 2] << 16) | ((UInt32)data[offset + 3] << 24);
		}

		public static byte[] GetBytes_LE(UInt32 value)
		{
			return new byte[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) };
		}

		public static float GetFloat32_LE(byte[] data, int offset)
		{
			byte[] b = new byte[4];
			Array.Copy(data, offset, b, 0, 4);
			if (!BitConverter.IsLittleEndian)
				Array.Reverse(b);
			return BitConverter.ToSingle(b, 0);
		}

		public static byte[] GetBytes_LE(float value)
		{
			byte[] b = BitConverter.GetBytes(value);
			if (!BitConverter.IsLittleEndian)
				Array.Reverse(b);
			return b;
		}

		/// <summary>
		/// True when both are null, or both hold the same bytes.
		/// </summary>
		public static bool ByteArraysEqual(byte[] a, byte[] b)
		{
			if (a == b)
				return true;
			if (a == null || b == null || a.Length != b.Length)
				return false;
			for (int i = 0; i < a.Length; i++)
				if (a[i] != b[i])
					return false;
			return true;
		}

		/// <summary>
		/// Returns the first complete line (ASCII, ended by CR or LF) in data, or null when none
		/// is there yet. CR/LF runs before and after the line are skipped and counted in nUsed, so
		/// a line ending split across two reads never gives an empty line.
		/// </summary>
		public static string GetLine(byte[] data, int offset, int length, out int nUsed)
		{
			nUsed = 0;
			int start = offset;
			int end = offset + length;
			while (start < end && (data[start] == '\r' || data[start] == '\n'))
				start++;
			int eol = start;
			while (eol < end && data[eol] != '\r' && data[eol] != '\n')
				eol++;
			if (eol == end)
				return null;
			string line = Encoding.ASCII.GetString(data, start, eol - start);
			while (eol < end && (data[eol] == '\r' || data[eol] == '\n'))
				eol++;
			nUsed = eol - offset;
			return line;
		}

		/// <summary>
		/// Hex bytes of a text line such as "41 0C 1A F8" (spaces optional); null when the line
		/// holds anything but pairs of hex digits.
		/// </summary>
		public static byte[] ParseHexLine(string line)
		{
			string hex = line.Replace(" ", "").Replace("\t", "");
			if (hex.Length % 2 != 0)
				return null;
			byte[] bytes = new byte[hex.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
				if (!byte.TryParse(hex.Substring(2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
					return null;
			return bytes;
		}

		/// <summary>
		/// Reads KEY=VALUE lines; blank lines and lines starting with '*' are skipped. Keys and
		/// values are trimmed; a later key replaces an earlier one.
		/// </summary>
		public static Dictionary<string, string> ParseDictFile(string fileName, bool caseSensitive)
		{
			Dictionary<string, string> dict = new Dictionary<string, string>(
				caseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
			string key, value;
			foreach (string raw in File.ReadAllLines(fileName))
			{
				if (SplitDictLine(raw, out key, out value))
					dict[key] = value;
			}
			return dict;
		}

		/// <summary>
		/// The trimmed key and value of a KEY=VALUE line; false for a blank line, a line starting
		/// with '*' or one without a key.
		/// </summary>
		private static bool SplitDictLine(string raw, out string key, out string value)
		{
			string line = raw.Trim();
			int eq = line.IndexOf('=');
			key = value = null;
			if (line.Length == 0 || line[0] == '*' || eq <= 0)
				return false;
			key = line.Substring(0, eq).Trim();
			value = line.Substring(eq + 1).Trim();
			return true;
		}

		/// <summary>
		/// The value of key in a KEY=VALUE file; false when the file or the key is missing.
		/// </summary>
		public static bool FindInDict(string fileName, string key, bool caseSensitive, ref string value)
		{
			string found;
			if (!File.Exists(fileName) || !ParseDictFile(fileName, caseSensitive).TryGetValue(key, out found))
				return false;
			value = found;
			return true;
		}

		/// <summary>
		/// Rewrites the line of key in a KEY=VALUE file with value, or, when there is none and add is
		/// set, appends one; other lines stay as they are. False when the key was not written.
		/// </summary>
		public static bool UpdateDictFile(string fileName, string key, bool caseSensitive, string value, bool add)
		{
			StringComparison comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
			List<string> lines = new List<string>(File.ReadAllLines(fileName));
			bool written = false;
			string lineKey, lineValue;
			for (int i = 0; i < lines.Count; i++)
			{
				if (SplitDictLine(lines[i], out lineKey, out lineValue) && string.Equals(lineKey, key, comparison))
				{
					lines[i] = key + "=" + value;
					written = true;
				}
			}
			if (!written && add)
			{
				lines.Add(key + "=" + value);
				written = true;
			}
			if (written)
				File.WriteAllLines(fileName, lines.ToArray());
			return written;
		}

		/// <summary>
		/// Sets value and returns true only when the key is present and holds a number.
		/// </summary>
		public static bool FindDouble(Dictionary<string, string> dict, string key, ref double value)
		{
			string s;
			double d;
			if (dict == null || !dict.TryGetValue(key, out s)
				|| !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
				return false;
			value = d;
			return true;
		}

		/// <summary>
		/// Accepts true/false, yes/no and 1/0 in any case.
		/// </summary>
		public static bool FindBool(Dictionary<string, string> dict, string key, ref bool value)
		{
			string s;
			if (dict == null || !dict.TryGetValue(key, out s))
				return false;
			switch (s.Trim().ToUpperInvariant())
			{
				case "TRUE": case "YES": case "1": value = true; return true;
				case "FALSE": case "NO": case "0": value = false; return true;
				default: return false;
			}
		}

		/// <summary>
		/// Drops the zero bytes at both ends of data.
		/// </summary>
		public static void TrimZero(ref byte[] data)
		{
			int start = 0;
			int end = data.Length;
			while (start < end && data[start] == 0)
				start++;
			while (end > start && data[end - 1] == 0)
				end--;
			byte[] trimmed = new byte[end - start];
			Array.Copy(data, start, trimmed, 0, trimmed.Length);
			data = trimmed;
		}
	}
}
