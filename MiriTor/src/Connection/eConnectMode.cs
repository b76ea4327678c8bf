/*
 * Byte-sized enum of connection roles, with None as the zero default.
 */
namespace MiriTor.Connection
{
    public enum eConnectMode : byte
    {
        None = 0,
        Listener,
        Controller,
        Debugger
    }
}
