namespace DynoServer
{
    /// <summary>
    /// Heartbeat type carried in the byte at offset 63 of a DynoServer ping.
    /// </summary>
    enum PingType : byte
    {
        RESERVED = 0,
        enabledDynoServer = 1,
        disabledDynoServer = 2,
        torpedoDynoServer = 3
    }
}
