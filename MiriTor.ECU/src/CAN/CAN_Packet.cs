using System.Runtime.InteropServices;

namespace MiriTor.CAN
{
    /// <summary>
    /// The eight data bytes of a CAN frame; w0..w3 overlay the byte pairs in host order
    /// (little-endian: w0 = b0 | b1 &lt;&lt; 8).
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct CAN_Data
    {
        [FieldOffset(0)] public byte b0;
        [FieldOffset(1)] public byte b1;
        [FieldOffset(2)] public byte b2;
        [FieldOffset(3)] public byte b3;
        [FieldOffset(4)] public byte b4;
        [FieldOffset(5)] public byte b5;
        [FieldOffset(6)] public byte b6;
        [FieldOffset(7)] public byte b7;
        [FieldOffset(0)] public ushort w0;
        [FieldOffset(2)] public ushort w1;
        [FieldOffset(4)] public ushort w2;
        [FieldOffset(6)] public ushort w3;

        public byte this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return b0; case 1: return b1; case 2: return b2; case 3: return b3;
                    case 4: return b4; case 5: return b5; case 6: return b6; default: return b7;
                }
            }
            set
            {
                switch (index)
                {
                    case 0: b0 = value; break; case 1: b1 = value; break; case 2: b2 = value; break; case 3: b3 = value; break;
                    case 4: b4 = value; break; case 5: b5 = value; break; case 6: b6 = value; break; default: b7 = value; break;
                }
            }
        }
    }

    /// <summary>
    /// One CAN frame: identifier (11 bits, or 29 when extended), data length and data.
    /// </summary>
    public struct CAN_Packet
    {
        public uint id;
        public bool extended;
        public byte length;
        public CAN_Data data;
    }
}
