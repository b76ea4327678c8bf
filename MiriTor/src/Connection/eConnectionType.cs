/*
 * Transport kinds for a connection, numbered upward from None at zero.
 */
namespace MiriTor.Connection
{
    public enum eConnectionType : int
    {
        None = 0,
        USB,
        CAN,
        Serial,
        Net
    }
}
