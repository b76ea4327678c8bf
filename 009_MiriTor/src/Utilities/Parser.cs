using System;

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
	}
}
