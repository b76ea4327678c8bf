/*
 * Gives named access to the first four data bytes of a DynoCAN_Packet: Pid, ModeSub, and a value
 * split into LSB and MSB. The two subclasses differ only in the command, data or status, passed to
 * the base constructor.
 */
using MiriTor.Connection;

namespace MiriTor.OBD2 
{
    public class Obd2_Packet : DynoCAN_Packet
    {
        /// <summary>
        /// Every packet is addressed from the OBD2 device to the PC, with the command chosen by the
        /// subclass.
        /// </summary>
        protected Obd2_Packet(DynoCAN_Packet.eCmd cmd)
        {
            SetId(eDeviceId.OBD2, eDeviceId.PC);
            this.Cmd = cmd;
        }

        public byte Pid
        {
            get
            {
                return data[0];
            }
            set
            {
                data[0] = value;
            }
        }

        public byte ModeSub
        {
            get
            {
                return data[1];
            }
            set
            {
                data[1] = value;
            }
        }

        public byte ValueLSB
        {
            get
            {
                return data[2];
            }
            set
            {
                data[2] = value;
            }
        }

        public byte ValueMSB
        {
            get
            {
                return data[3];
            }
            set
            {
                data[3] = value;
            }
        }
    }

    public class Obd2_DataPacket : Obd2_Packet
    {
        public Obd2_DataPacket() : 
            base( eCmd.OBD2_DATA)
        {
        }
    }

    public class Obd2_StatusPacket : Obd2_Packet 
    {
        public Obd2_StatusPacket()
            : base( eCmd.OBD2_STATUS)
        {
        }
    }
}
