/*
 * Holds per-connection state: the accepted socket, empty observer and observer-mode collections,
 * and a DiscoveryData that is a separate object from the argument, filled through its Copy method.
 */
using System.Collections;
using System.Net.Sockets;

namespace DynoServer
{
    //ServerConnection.cs must be altered if any of the connection mode variables change
    class ServerConnectionData
    {
        public DiscoveryData discoveryData;
        public Socket incomingSocket;

        public ArrayList registeredObservers;
        public Hashtable observerModes;

        public ServerConnectionData(DiscoveryData discoveryData, System.Net.Sockets.Socket incomingSocket)
        {
            this.discoveryData = new DiscoveryData();
            this.discoveryData.Copy(discoveryData);

            this.incomingSocket = incomingSocket;

            registeredObservers = new ArrayList();
            observerModes = new Hashtable();
        }
    }
}
