using System;

namespace MiriTor.Utilities
{
	/// <summary>
	/// Checksums for device links. CRC16 is CRC-16/MODBUS (reflected polynomial 0xA001, initial
	/// value 0xFFFF); CRC32 is CRC-32/IEEE (reflected polynomial 0xEDB88320, initial value and
	/// final XOR 0xFFFFFFFF). The devices' side of each link must use the same function.
	/// </summary>
	public static class CrcCalc
	{
		/// <summary>
		/// CRC-16/MODBUS over the first n bytes of data.
		/// </summary>
		public static UInt16 Calculate_CRC16(byte[] data, int n)
		{
			UInt16 crc = 0xFFFF;
			for (int i = 0; i < n; i++)
			{
				crc ^= data[i];
				for (int bit = 0; bit < 8; bit++)
					crc = (crc & 1) != 0 ? (UInt16)((crc >> 1) ^ 0xA001) : (UInt16)(crc >> 1);
			}
			return crc;
		}

		/// <summary>
		/// CRC-32/IEEE over the first n bytes of data.
		/// </summary>
		public static UInt32 Calculate_CRC32(byte[] data, int n)
		{
			UInt32 crc = 0xFFFFFFFF;
			for (int i = 0; i < n; i++)
			{
				crc ^= data[i];
				for (int bit = 0; bit < 8; bit++)
					crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
			}
			return ~crc;
		}
	}
}
