/*
 * Packages gas-analyzer readings as current-state packets sent from the gas interface to all
 * devices. Every value constructor first chains to the type-only constructor, which puts the
 * reading type in data[0], and then sets the value and the timestamp.
 */
using System;
using MiriTor.Utilities;
using MiriTor.Connection;

namespace MiriTor.GasAnalyzer
{
    // Constructor will be different for derived class 
    public class GasData_Packet : DynoCAN_Packet
    {
        public const byte CMD_GAS_DATA = 15; // data packet for gas analyser

        #region Constructor
        public GasData_Packet(byte dataType)  // use when filling using setValue
        {
            SetId(eDeviceId.GAS_INTERFACE, eDeviceId.ALL);
            Cmd = eCmd.CURRENT_STATE;
            data[0] = dataType;
            data[1] = 0;
        }
        public GasData_Packet(byte dataType, UInt16 value, UInt16 timestamp) : this(dataType)
        {
            ValueUnsigned = value;
            Timestamp = timestamp;
        }
        public GasData_Packet(byte dataType, Int16 value, UInt16 timestamp) : this(dataType)
        {
            ValueSigned = value;
            Timestamp = timestamp;
        }
        /// <summary>
        /// Keeps raw byte order from the analyzer: MSB 0x01 and LSB 0x2C are stored as data[3]=0x01
        /// and data[2]=0x2C, so the value is never rebuilt as a number here.
        /// </summary>
        public GasData_Packet(byte dataType, byte MSB, byte LSB, UInt16 timestamp) : this(dataType)
        {
            ValueMSB = MSB;
            ValueLSB = LSB;
            Timestamp = timestamp;
        }
        #endregion

        #region Interface
        public byte ValueLSB
        {
            get { return data[2]; }
            set { data[2] = value; }
        }
        public byte ValueMSB
        {
            get { return data[3]; }
            set { data[3] = value; }
        }
        #endregion Interface
    }

}
