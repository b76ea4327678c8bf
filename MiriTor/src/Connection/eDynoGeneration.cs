/*
 * Byte-sized dyno hardware generation: None at zero, then Analog and Digital.
 */
namespace MiriTor.Connection
{
    public enum eDynoGeneration : byte
    {
        None = 0,
        Analog,
        Digital
    }
}
