/*
 * Connection states with explicit int values, from Closed at zero up to Running.
 */
namespace MiriTor.Connection
{
    public enum eConnectionStatus : int
    {
        Closed = 0,
        Connected = 1,
        Registered = 2,
        Running = 3
    }
}
