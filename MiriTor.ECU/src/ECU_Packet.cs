using MiriTor.Connection;

namespace MiriTor.ECU
{
    /// <summary>
    /// One ECU channel value for the server: ECU_DATA from the ECU interface, channel number in
    /// data[0] (low byte) and data[1] (high byte), value in data[2-3].
    /// </summary>
    public class ECU_Packet : DynoCAN_Packet
    {
        public ECU_Packet()
        {
            SetId(eDeviceId.ECU_INTERFACE, eDeviceId.PC);
            Cmd = eCmd.ECU_DATA;
        }

        public void SetEcuChannel(int channel)
        {
            data[0] = (byte)channel;
            data[1] = (byte)(channel >> 8);
        }
    }
}
