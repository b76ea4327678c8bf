using System;using System.Collections.Generic;using System.Globalization;using System.Text;using MiriTor.Utilities;
namespace MiriTor.FuelFlow{
	public class DeviceMessage	{
		public enum ParseStatus
		{
			BadSync,
			InvalidSize,
			MoreData,
			Done
		}

		// Min RAW line length:
		// DDFuelFlowV1_0,-99.998,65535,65535,-99.998,65535,65535,-99.998,-99.998,-99.998,100.000,12.345,\r\n
		private const int MIN_LINE_LEN = 26;
		// Max RAW line length
		private const int MAX_LINE_LEN = 80;
		private const int NUM_OF_PARAMS = 11;
		public const byte RESET_FUELFLOW_COUNTER = 0x01;
		
		// All messages start with this prefix or signature
		// The version number is the last separated by a '_'
		private const string prefix = "DDFuelFlowV1_0";

		public float fuelFreqM1;
		public UInt32 fuelPulsesM1;
		public float fuelFreqM2;
		public UInt32 fuelPulsesM2;
		public float ethanolFreq;
		public float fuelPressure_V;
		public UInt16 fuelTemperatureM1_raw;
		public UInt16 fuelTemperatureM2_raw;
		public float injectorFreq;
		public float injectorDuty_percent;
		public float injectorOnTime_ms;
		private static int injectorDutyErrorCnt = 0;

		private readonly char[] comma = new char[] { ',' };

		public DeviceMessage(string msg)
		{
			string[] values;
			
			if (!msg.StartsWith(prefix))
				throw new ApplicationException("bad signature");
			
			values = msg.Split(comma);
			
			// Split must yield at least 12 fields, the prefix plus 11 values. The trailing comma
			// before the line end adds one more field.
			if (values.Length <= NUM_OF_PARAMS)
				throw new ApplicationException("too few parameters");

			// float.Parse uses the invariant culture, so a decimal-comma locale does not misread these
			// fields.
			fuelFreqM1 = float.Parse(values[1], CultureInfo.InvariantCulture);
			fuelPulsesM1 = UInt32.Parse(values[2]);
			// The field order on the line differs from the declaration order: temperature comes
			// third in each meter group, and pressure before ethanol.
			fuelTemperatureM1_raw = UInt16.Parse(values[3]);

			fuelFreqM2 = float.Parse(values[4], CultureInfo.InvariantCulture);
			fuelPulsesM2 = UInt32.Parse(values[5]);
			fuelTemperatureM2_raw = UInt16.Parse(values[6]);

			fuelPressure_V = float.Parse(values[7], CultureInfo.InvariantCulture);
			ethanolFreq = float.Parse(values[8], CultureInfo.InvariantCulture);
			injectorFreq = float.Parse(values[9], CultureInfo.InvariantCulture);
			injectorDuty_percent = float.Parse(values[10], CultureInfo.InvariantCulture);						
			injectorOnTime_ms = float.Parse(values[NUM_OF_PARAMS], CultureInfo.InvariantCulture);

			////////////////////
			// Detect 100% duty issue
			if(injectorDuty_percent == 100.00f)
				injectorDutyErrorCnt++;
			else
				injectorDutyErrorCnt = 0;

			if(injectorDutyErrorCnt >= 100)
			{
				injectorDuty_percent = 0.00f;
			}
		}
		// using byte array data
		public static DeviceMessage GetMessage(byte[] buffer, int offset, int length, out int nUsed)
		{
			string raw = Parser.GetLine(buffer, offset, length, out nUsed);

			if (string.IsNullOrEmpty(raw))
				return null;

			return new DeviceMessage(raw);
		}

		/// <summary>
		/// Parse a data stream
		/// </summary>
		/// <param name="data"></param>
		/// <param name="offset"></param>
		/// <param name="length"></param>
		/// <param name="msg"></param>
		/// <param name="nUsed"></param>
		/// <returns></returns>
		public static ParseStatus Parse(byte[] data, int offset, int length, out DeviceMessage msg, out int nUsed)
		{
			msg = null;

			// scan for a valid data stream between delimiters.
			string raw = Parser.GetLine(data, offset, length, out nUsed);

			// Without a complete line, keep waiting until more than MAX_LINE_LEN bytes are
			// buffered, then report a sync loss.
			if (raw == null)
			{
				// if we have more than max message length and we 
				// didn't find a valid message we should give up
				if (length > MAX_LINE_LEN)
					return ParseStatus.BadSync;
				else
					return ParseStatus.MoreData;
			}
			else if ((raw.Length < MIN_LINE_LEN))
			{
				return ParseStatus.InvalidSize;
			}

			msg = new DeviceMessage(raw);
			return ParseStatus.Done;
		}
		
		public static ParseStatus Parse(byte[] data, out DeviceMessage msg, out int nUsed)
		{
			return Parse(data, 0, data.Length, out msg, out nUsed);
		}
	}
}
