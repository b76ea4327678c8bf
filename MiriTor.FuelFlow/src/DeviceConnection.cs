using System;
using System.Threading;
using MiriTor.Utilities;
using MiriTor.Connection;
using MiriTor.Serial;

// Derived class for dyno specific serial handling

namespace MiriTor.FuelFlow
{
    public class DeviceConnection : SerialConnection, IConnection
    {
        public const byte PKT_ID_FUEL_RATE1 = 150;
        public const byte PKT_ID_FUEL_MEASURED_M1_LOW = 151;
        public const byte PKT_ID_FUEL_MEASURED_M1_HIGH = 152;
        public const byte PKT_ID_FUEL_TEMP1 = 153;
        public const byte PKT_ID_FUEL_RATE2 = 154;
        public const byte PKT_ID_FUEL_MEASURED_M2_LOW = 155;
        public const byte PKT_ID_FUEL_MEASURED_M2_HIGH = 156;
        public const byte PKT_ID_FUEL_TEMP2 = 157;
        public const byte PKT_ID_FUEL_PRESSURE = 158;
        public const byte PKT_ID_ETHANOL_PERCENT = 159;
        public const byte PKT_ID_INJECTOR_FREQ = 41;
        public const byte PKT_ID_INJECTOR_DUTY = 81;
        public const byte PKT_ID_INJECTOR_ONTIME = 80;

		// Maximum allowed consecutive out of range samples before a value is
		// accepted as a good sample
		private const int INJECTOR_MAX_BAD_SAMPLE = 10;

		// The factor is used for setting up the max and min limit for what
		// will be considered a good sample. For example the freq is 1000Hz.
		// The factor is 10, so the max. range of variability is 100 Hz.
		// The maximum limit for a good sample will then be 1000 + 100 = 1100 Hz
		// and the minimum limit 1000 - 100 = 900 Hz
		private const int INJECTOR_LIMIT_FACTOR = 10;
		private const int MIN_FREQ_LIMIT = 100;

		/// <summary>
		/// Callback delegate to pass generated fuel data packets to the owner
		/// </summary>
		/// <param name="TxPkt"></param>
		public delegate void TxMsgCallback(FuelData_Packet TxPkt);
		public TxMsgCallback sendFuelData;

		private const byte TX_PKT_SIZE = 6;
			
		private const byte CMD_RESET_FLOW_METER = 1;
		private const byte SERIAL_SYNCH_CHAR = (byte)'~';

		/// <summary>
		/// Callback delegate to inform owner of received messages
		/// </summary>
		/// <param name="message"></param>
		/// <param name="callbackData"></param>
		public delegate void RxCallback(DeviceMessage message, Object callbackData);
	    /// <summary>
		/// Event to say a message was received
		/// </summary>
		public RxCallback onRecv = null;

		/// <summary>
		/// Callback delegate to inform owner of sent messages
		/// </summary>
		/// <param name="sent"></param>
		/// <param name="start"></param>
		/// <param name="length"></param>
		/// <param name="callbackData"></param>
		public delegate void TxCallback(byte[] sent, int start, int length, Object callbackData);

		/// <summary>
		/// Event to say a message was sent
		/// </summary>
		public TxCallback onSend = null;

		public float fuelPressureZeroPoint_V;
		public float fuelPressureHighPoint_kPa;
		public float fuelPressureHighPoint_V;

		public float ethanolContentZeroPoint_Hz;
		public float ethanolContentHighPoint_Hz;
		public float ethanolContentHighPointPercent;
		
		public float FFM1_PulsesPerLitre;
		public float FFM1_ADC_Rref_Ohms;
		
		public float FFM2_PulsesPerLitre;
		public float FFM2_ADC_Rref_Ohms;

		// Switch between EDM and EFI
		// In EDM mode the Injector Freq algorithm is not used.
		public bool EDM_EFI_Enabled;

		// private variables
		private float fuelFlowRate_M1;
		private UInt16 fuelMeasuredLow_M1;
		private UInt16 fuelMeasuredHigh_M1;

		private float fuelFlowRate_M2;
		private UInt16 fuelMeasuredLow_M2;
		private UInt16 fuelMeasuredHigh_M2;

		private float ethanolContent;
		private float fuelPressure_kPa;

		private float fuelTemperatureM1;
		private float fuelTemperatureM2;

		private float injectorFrequency;
		private float injectorDutyCycle;
		private float injectorOnTime;

		// Sample parameters
		private float LastGoodSample;
		private float LowerLimit;
		private float UpperLimit;
		private int BadSampleCount;

		public string GetName() { return "Fuel Flow Meter Interface"; }

		public DeviceConnection()
		{
			readIntervalTimeout = 5;
			readTotalTimeout = 30;
			MAX_RX_ERRORS = -1;
			MAX_TX_ERRORS = -1;
			MAX_RX_CONSECUTIVE_ERRORS = 10;
			MAX_TX_CONSECUTIVE_ERRORS = 10;
		}

		////////////////////
		private MicroTimer timeRef = new MicroTimer();
		
		////////////////////
		// Find a temperature given the PT100 resistance. Equivalent to a table lookup.
		private float GetPt100Temperature(float resistance)
		{
		    float[] data = { // Resistance value  
                    80.31f,  82.29f,  84.27f,  86.25f,
                    88.22f,  90.19f,  92.16f,  94.12f,  96.09f,  98.04f, 
                    100.00f, 101.95f, 103.90f, 105.85f, 107.79f, 109.73f, 
                    111.67f, 113.61f, 115.54f, 117.47f, 119.40f, 121.32f, 
                    123.24f, 125.16f, 127.07f, 128.98f, 130.89f, 132.80f, 
                    134.70f, 136.60f, 138.50f, 140.39f, 142.29f, 157.31f, 
                    175.84f, 195.84f
            };
			int    temperature = -50;
            int    i = 0;
            int    temp_range = 0;

			// Below the first entry the result is clamped to -50 C rather than extrapolated.
			if (resistance < data[0])
				return -50;

			// A resistance at or above the last entry walks past 250 C and returns 250; the loop
			// ends before data is indexed past its end.
			while (temperature < 250) 
			{
				// Table rows are 5 C apart up to 110 C, then one 40 C step to 150 C and 50 C steps
				// to 250 C. The step chosen must match the spacing of the data entries or the
				// result drifts.
				temp_range = 
					(temperature < 110) ? 5:
					(temperature > 110) ? 50: 40;
                
				if (resistance < data[++i])
					return temperature + ((resistance-data[i-1]) * temp_range) / (data[i] - data[i-1]);
				else
					temperature += temp_range;
			}
			
			return temperature;
		}

		/////////////////////////////////////////////////////////
		private float FilterFrequency(float sample)
		{
			if ((sample >= LowerLimit) && (sample <= UpperLimit))
			{
				LastGoodSample = sample;
				BadSampleCount = 0;
			}
			else
			{
				BadSampleCount++;

				// After 11 consecutive out-of-range samples the new value is taken as genuine, so
				// a real jump in frequency is followed after a short lag.
				if (BadSampleCount > INJECTOR_MAX_BAD_SAMPLE)
				{
					BadSampleCount = 0;
					LastGoodSample = sample;
				}
				else
				{
					sample = LastGoodSample;
				}
			}

			// Limits are only recentred on an accepted sample, so a rejected sample never moves
			// the window.
			if (BadSampleCount == 0)
			{
				// The window is one tenth of the sample, but never narrower than 100 Hz. E.g. 500
				// Hz gives 400..600, and 3000 Hz gives 2700..3300.
				float range = (sample/INJECTOR_LIMIT_FACTOR);

				if (range < MIN_FREQ_LIMIT)
					range = MIN_FREQ_LIMIT;
				
				UpperLimit = sample + range;

				// LowerLimit is clamped at 0 so a small sample never yields a negative limit.
				if (sample > range)
					LowerLimit = sample - range;
				else
					LowerLimit = 0;
			}

			return sample;
		}
		
		////////////////////
		private void ProcessRxMessage(DeviceMessage message)
		{
			// Convert ADC value to FFM4 temperature value
			float rFFM;
			float fuelLitres;
			UInt32 fuelMillilitres;
			// A single packet object is reused: each value overwrites the id and data, then is
			// handed to sendFuelData in turn. A receiver that keeps the reference sees it change.
			FuelData_Packet txPkt = new FuelData_Packet();

			txPkt.SetTimestamp(timeRef.GetShortTS());

			// Fuel M1 Rate
			fuelFlowRate_M1 = message.fuelFreqM1 / FFM1_PulsesPerLitre * 60000.0f;
			txPkt.SetUnsignedValue(PKT_ID_FUEL_RATE1, fuelFlowRate_M1);
			sendFuelData(txPkt);

			// Fuel M2 Rate
			fuelFlowRate_M2 = message.fuelFreqM2/ FFM2_PulsesPerLitre * 60000.0f;
			txPkt.SetUnsignedValue(PKT_ID_FUEL_RATE2, fuelFlowRate_M2);
			sendFuelData(txPkt);

			// Send M1 Fuel Pulses Used
			fuelLitres = (float)message.fuelPulsesM1/ FFM1_PulsesPerLitre;
			// A 32-bit millilitre total is split across two 16-bit packets. E.g. 70000 mL is sent
			// as low 4464 and high 1.
			fuelMillilitres = Convert.ToUInt32(Math.Round(fuelLitres * 1000.0f));
			fuelMeasuredLow_M1 = (ushort)(fuelMillilitres & 0xffff);
			txPkt.SetUnsignedValue(PKT_ID_FUEL_MEASURED_M1_LOW, fuelMeasuredLow_M1);
			sendFuelData(txPkt);
			fuelMeasuredHigh_M1 = (ushort)(fuelMillilitres >> 16);
			txPkt.SetUnsignedValue(PKT_ID_FUEL_MEASURED_M1_HIGH, fuelMeasuredHigh_M1);
			sendFuelData(txPkt);

			// Send M2 Fuel Pulses Used
			fuelLitres = (float)message.fuelPulsesM2 / FFM2_PulsesPerLitre;
			fuelMillilitres = Convert.ToUInt32(Math.Round(fuelLitres * 1000.0f));
			fuelMeasuredLow_M2 = (ushort)(fuelMillilitres & 0xffff);
			txPkt.SetUnsignedValue(PKT_ID_FUEL_MEASURED_M2_LOW, fuelMeasuredLow_M2);
			sendFuelData(txPkt);
			fuelMeasuredHigh_M2 = (ushort)(fuelMillilitres >> 16);
			txPkt.SetUnsignedValue(PKT_ID_FUEL_MEASURED_M2_HIGH, fuelMeasuredHigh_M2);
			sendFuelData(txPkt);

			// Send Ethanol Percentage
			ethanolContent = ethanolContentHighPointPercent * 
				(message.ethanolFreq - ethanolContentZeroPoint_Hz) / 
				(ethanolContentHighPoint_Hz - ethanolContentZeroPoint_Hz);

			// constrain to between 0 and 100
			if (ethanolContent > 100.0f)
				ethanolContent = 100.0f;
			else if (ethanolContent < 0)
				ethanolContent = 0.0f;
			
			// Sent in tenths of a percent.
			txPkt.SetUnsignedValue(PKT_ID_ETHANOL_PERCENT, ethanolContent * 10.0f);
			sendFuelData(txPkt);
	
			// Send Fuel Pressure
			fuelPressure_kPa = fuelPressureHighPoint_kPa *
				(float)(message.fuelPressure_V - fuelPressureZeroPoint_V) / 
				(fuelPressureHighPoint_V -  fuelPressureZeroPoint_V);

			// Scale to tenths of kPa
			fuelPressure_kPa = fuelPressure_kPa * 10;
				
			// constrain to zero minimum
			if (fuelPressure_kPa < 0)
				fuelPressure_kPa = 0;

			txPkt.SetUnsignedValue(PKT_ID_FUEL_PRESSURE, fuelPressure_kPa);
			sendFuelData(txPkt);

			// Send Fuel M1 Temperature			
			rFFM = message.fuelTemperatureM1_raw * 
				FFM1_ADC_Rref_Ohms / 32768.0f;
			fuelTemperatureM1 = GetPt100Temperature(rFFM);
			// Temperature is sent in hundredths of a degree as a signed value, so -50 C is sent as
			// -5000.
			txPkt.SetSignedValue(PKT_ID_FUEL_TEMP1, fuelTemperatureM1 * 100);
			sendFuelData(txPkt);

			// Send Fuel M2 Temperature
			rFFM = message.fuelTemperatureM2_raw * 
				FFM2_ADC_Rref_Ohms / 32768.0f;
			fuelTemperatureM2 = GetPt100Temperature(rFFM);
			txPkt.SetSignedValue(PKT_ID_FUEL_TEMP2, fuelTemperatureM2 * 100);
			sendFuelData(txPkt);

			// The injector values are only sent when EDM_EFI_Enabled is false.
			if(EDM_EFI_Enabled == false)
			{
				// Send Injector Frequency. The sample is filtered
				injectorFrequency = FilterFrequency(message.injectorFreq);
				txPkt.SetUnsignedValue(PKT_ID_INJECTOR_FREQ, injectorFrequency * 100.0f);
				sendFuelData(txPkt);

				// Send Injector On Time
				injectorOnTime = message.injectorOnTime_ms * 125.0f;
				txPkt.SetUnsignedValue(PKT_ID_INJECTOR_ONTIME, injectorOnTime);
				sendFuelData(txPkt);

				// Send Injector Duty Cycle
				injectorDutyCycle = message.injectorDuty_percent * 10.0f;
				txPkt.SetUnsignedValue(PKT_ID_INJECTOR_DUTY, injectorDutyCycle);
				sendFuelData(txPkt);
			}
		}

		/// <summary>
		/// 8-bit additive checksum that wraps modulo 256. len is a byte, so at most 255 bytes are
		/// summed.
		/// </summary>
		public static byte CheckSum8(byte[] data, int startOffset, byte len)
		{
			byte checksum = 0;

			byte[] packet = new byte[len];
			Array.Copy(data, startOffset, packet, 0, len);

			foreach (byte b in packet)
			{
				checksum = (byte)(checksum + b);
			}
			return (checksum);
		}

		public void ProcessRxServerReq(DynoCAN_Packet RxServerReqMsg)
		{
			byte[] txPkt = new byte[TX_PKT_SIZE];

			if ((RxServerReqMsg.Cmd == DynoCAN_Packet.eCmd.DEVICE_CONTROL_1) &&
				(RxServerReqMsg.Param == CMD_RESET_FLOW_METER))
			{
				int index = 0;
				const byte DataCount = 1;

				byte[] dataBytes = new byte[DataCount];
				// byteCount covers the length byte, the type byte and the data, so the checksum
				// over txPkt starting at 1 sums exactly those bytes.
				byte byteCount = DataCount + 2;

				// The reset selector is taken from the second data byte of the bus request.
				dataBytes[0] = RxServerReqMsg.data[1];

				txPkt[index++] = SERIAL_SYNCH_CHAR;
				txPkt[index++] = byteCount;

				// Build Packet Type
				txPkt[index++] = (byte)(DeviceMessage.RESET_FUELFLOW_COUNTER);
			
				// Copy data over. Max number of bytes is 1
				for (int idx = 0; idx < DataCount; idx++)
				{
					txPkt[index++] = dataBytes[idx];
				}

				// Build Checksum
				txPkt[index++] = CheckSum8(txPkt, 1, byteCount);

				// Frame layout: sync, length, type, data, checksum, sync, which fills all six
				// bytes of TX_PKT_SIZE.
				txPkt[index] = SERIAL_SYNCH_CHAR;

				if (Send(txPkt))
				{
					log.LogInfo("Transmitting Serial Reset Meter command");
					Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} Serial Tx: {1:X}", DateTime.Now, txPkt[0]);
				}
				else
				{
					log.LogWarning("ProcessRxServerReq: Serial Tx failed");
				}
			}
		}
		/////////////////////////////////////////////////////////
		protected override int ProcessRxData(byte[] data, int start, int length, Object callbackData)
		{
			bool bContinue = false;
			int offset = 0;
			int Remaining_length = length;

			do
			{
				DeviceMessage message;
				int nUsed;
			
				// Parsing advances through the buffer; the return value tells the base class how
				// many bytes were consumed.
				int parse_start = start+offset;
				Remaining_length = length - offset;

				DeviceMessage.ParseStatus parseStatus = DeviceMessage.Parse(data, parse_start, Remaining_length, out message, out nUsed);

				switch (parseStatus)
				{
					default:
						throw new ApplicationException("unknown rx status");
					// A line shorter than MIN_LINE_LEN throws out of the receive handler instead
					// of being skipped.
					case (DeviceMessage.ParseStatus.InvalidSize):
						throw new ApplicationException("Invalid message size");
					// Keep the partial line; the unconsumed bytes are offered again with the next
					// read.
					case (DeviceMessage.ParseStatus.MoreData):
						bContinue = false;
						break;
					// BadSync is only returned when more than MAX_LINE_LEN bytes hold no line, so
					// the scan drops one byte and retries.
					case (DeviceMessage.ParseStatus.BadSync):
						// start scanning again from next byte in stream
						offset = offset + 1;
						bContinue = true;
						break;
					case (DeviceMessage.ParseStatus.Done):
						offset = offset + nUsed;
						Interlocked.Increment(ref rxMessageCount);
						ProcessRxMessage(message);

						if (onRecv != null)
						{
							onRecv(message, callbackData);
						}
						bContinue = true;
						break;
				}
			}
			while ((bContinue) && (Remaining_length > 0));

			return offset;
		}

		/////////////////////////////////////////////////////////
		protected override void ProcessTxData(byte[] data, int start, int length, Object callbackData)
		{
			if (onSend != null)
			{
				onSend(data, start, length, callbackData);
			}
		}

		eConnectionStatus IConnection.GetStatus() { return base.GetStatus(); }
		eConnectionType IConnection.GetConnectionType() { return base.GetConnectionType(); }

		Int32 IConnection.GetRxByteCount(bool clear) { return base.GetRxByteCount(clear); }
		Int32 IConnection.GetTxByteCount(bool clear) { return base.GetTxByteCount(clear); }

		Int32 IConnection.GetRxMessageCount(bool clear) { return base.GetRxMessageCount(clear); }
		Int32 IConnection.GetTxMessageCount(bool clear) { return base.GetTxMessageCount(clear); }

		Int32 IConnection.GetRxErrorCount(bool clear) { return base.GetRxErrorCount(clear); }
		Int32 IConnection.GetTxErrorCount(bool clear) { return base.GetTxErrorCount(clear); }
	} // end of public class DeviceConnection
}
