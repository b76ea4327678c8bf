/*
 * Byte-sized device identifiers numbered implicitly from PC at zero through 11, then set
 * explicitly to 14 and 15.
 */
namespace MiriTor.Connection
{
    public enum eDeviceId : byte
    {
        PC = 0,
        COMMS_BOX,
        PIT_MASTER,
        EDM,
        HANDHELD,
        OBD2,
        WEATHER_STATION,
        PIT_SLAVE,
        BED_CTRL,
        ECU_INTERFACE,
        GAS_INTERFACE,
        FUEL_FLOW,
        /// <summary>
        /// Values 12 and 13 are left unassigned.
        /// </summary>
        SUPPORT_APP = 14,
        ALL = 15
    }
}
