/*
 * Builds dyno CAN packets that carry weather-station status and readings, each addressed from
 * WEATHER_STATION to ALL with a zero timestamp. The data subclasses share one command code and
 * differ only by the type byte in data[0]. Their SetValue methods scale a float to a fixed-point
 * 16-bit value and clamp it to range before storing it with SetDataValue.
 */
using System;
using MiriTor.Connection;

namespace MiriTor.WeatherStation
{
    // subset of existing dyno messages that is of interest
    public class WeatherStatus_Packet : DynoCAN_Packet
    {
        public WeatherStatus_Packet()
        {
            // hard code send ids
            SetId(eDeviceId.WEATHER_STATION, eDeviceId.ALL);

            // remap cmd code names
            Cmd = (eCmd)37;
            data[0] = 0; // set if operating in metric

            data[1] = 0; // set temperature valid

            data[2] = 0;
            data[3] = 0;

            SetTimestamp(0);
        }

        public void SetStatus(bool isValid)
        {
            // Writes the whole byte, so only the top bit can be set and any other bits in data[1]
            // are cleared.
            data[1] = (byte)(isValid ? 0x80: 0);
        }
    }

    public class WeatherData_Packet : DynoCAN_Packet
    {
        public const byte CMD_WEATHER_DATA = 15;

        public const byte DATA_TYPE_TEMPERATURE = (byte)27;
        public const byte DATA_TYPE_HUMIDITY = (byte)28;
        public const byte DATA_TYPE_PRESSURE = (byte)29;

        public WeatherData_Packet(byte dataType)
        {
            // hard code send ids
            SetId(eDeviceId.WEATHER_STATION, eDeviceId.ALL);

            // remap cmd code names
            Cmd = (eCmd)CMD_WEATHER_DATA;

            // Selects which reading the packet carries; each subclass passes one of the three
            // DATA_TYPE constants.
            data[0] = dataType;

            data[1] = 0;

            SetTimestamp(0);
        }
    };

    public class WeatherHumidity_Packet : WeatherData_Packet
    {
        // humidity*500
        public WeatherHumidity_Packet() : base(DATA_TYPE_HUMIDITY)
        {
        }

        public void SetValue(float value)
        {
            // Convert.ToInt32 rounds half to even, so 45.5 becomes 22750. Values of 131.07 and
            // above saturate at 65535, and negative values clamp to 0.
            int val = Convert.ToInt32(value * 500.0);

            if (val <= 0)
            {
                SetDataValue((ushort)0);
            }
            else if (val >= 65535)
            {
                SetDataValue((ushort)65535);
            }
            else
            {
                SetDataValue((ushort)val);
            }
        }
    }

    public class WeatherPressure_Packet : WeatherData_Packet
    {
        // pressure*50
        public WeatherPressure_Packet()
            : base(DATA_TYPE_PRESSURE)
        {
        }

        public void SetValue(float value)
        {
            // Example: 1013.25 × 50 = 50662.5, which rounds to even as 50662. Values of 1310.7 and
            // above saturate at 65535.
            int val = Convert.ToInt32(value * 50.0);

            if (val <= 0)
            {
                SetDataValue((ushort)0);
            }
            else if (val >= 65535)
            {
                SetDataValue((ushort)65535);
            }
            else
            {
                SetDataValue((ushort)val);
            }
        }
    }

    public class WeatherTemperature_Packet : WeatherData_Packet
    {
        public WeatherTemperature_Packet()
            : base(DATA_TYPE_TEMPERATURE)
        {
        }

        public void SetValue(float value)
        {
            // Signed, unlike the other two readings: 25 becomes 5000, and values beyond about
            // ±163.8 clamp to the Int16 limits.
            int val = Convert.ToInt32(value * 200.0);

            if (val <= Int16.MinValue)
            {
                SetDataValue(Int16.MinValue);
            }
            else if (val >= Int16.MaxValue)
            {
                SetDataValue(Int16.MaxValue);
            }
            else
            {
                SetDataValue((short)val);
            }
        }
    }

}
