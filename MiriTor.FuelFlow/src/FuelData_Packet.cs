/*
 * Builds packets sent from the fuel-flow module to the pit master with the CURRENT_STATE command,
 * each carrying a packet id in data[0] and one 16-bit reading set through SetDataValue; the float
 * overloads round and saturate before storing, so one instance can be refilled for each reading.
 */
using System;

using MiriTor.Connection;
namespace MiriTor.FuelFlow
{
	/// <summary>
	/// Sensor Supported by Fuel Flow Module
	/// </summary>
	public class FuelData_Packet : DynoCAN_Packet
	{
		public FuelData_Packet() : base()
		{
			SetId(eDeviceId.FUEL_FLOW, eDeviceId.PIT_MASTER);
			Cmd = DynoCAN_Packet.eCmd.CURRENT_STATE;
			data[0] = 0x00;
			data[1] = 0x00;

			SetTimestamp(0);
		}

		public FuelData_Packet(byte pktId) : base()
		{
			SetId(eDeviceId.FUEL_FLOW, eDeviceId.PIT_MASTER);
			Cmd = DynoCAN_Packet.eCmd.CURRENT_STATE;
			data[0] = pktId;
			data[1] = 0x00;
			SetTimestamp(0);
		}

		// Set data values
		public void SetUnsignedValue(byte pktId, UInt16 value)
		{
			data[0] = pktId;
			SetDataValue(value);
		}

		/// <summary>
		/// Rounds and clamps to 0..65535, so negative or oversized values saturate rather than
		/// wrap.
		/// </summary>
		public void SetUnsignedValue(byte pktId, float value)
		{
			data[0] = pktId;
			// Math.Round defaults to round-half-to-even, so 2.5 becomes 2 and 3.5 becomes 4.
			Int64 tempValue = Convert.ToInt64(Math.Round(value));

			// Any negative input lands here, e.g. -3.2 rounds to -3 and is stored as 0.
			if(tempValue <= UInt16.MinValue)
				SetDataValue(UInt16.MinValue);
			else if(tempValue >= UInt16.MaxValue)
				SetDataValue(UInt16.MaxValue);
			else
				SetDataValue((UInt16)tempValue);
		}

		public void SetSignedValue(byte pktId, Int16 value)
		{
			data[0] = pktId;
			SetDataValue(value);
		}

		public void SetSignedValue(byte pktId, float value)
		{
			data[0] = pktId;
			// E.g. a temperature of 23.456 scaled by 100 gives 2345.6, which rounds to 2346.
			Int32 tempValue = Convert.ToInt32(Math.Round(value));

			if (tempValue <= Int16.MinValue)
				SetDataValue(Int16.MinValue);
			else if (tempValue >= Int16.MaxValue)
				SetDataValue(Int16.MaxValue);
			else
				SetDataValue((Int16)tempValue);
		}
	}
}
