/*
 * Describes a link by its name, status and transport type, and exposes byte, message and error
 * counters for receive and transmit.
 */
namespace MiriTor.Connection
{
	public interface IConnection
	{
		string GetName();
        eConnectionStatus GetStatus();
        eConnectionType GetConnectionType();
		int GetRxByteCount(bool clear);
		int GetTxByteCount(bool clear);
		int GetRxMessageCount(bool clear);
		int GetTxMessageCount(bool clear);
		int GetRxErrorCount(bool clear);
		int GetTxErrorCount(bool clear);
	}
}
