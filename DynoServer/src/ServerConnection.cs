/*
 * Relays TCP traffic between clients: every accepted socket gets a ServerConnection with a unique
 * handle and its own receive thread. That thread forwards each received chunk to the sockets of
 * all registered observers, logging it per connection. At start a producer links itself to the
 * matching service or dyno producer at the same IP by copying that peer's controller and debugger
 * observers. observerAttach keeps the links two-way by giving a controller or debugger this
 * connection back as a Listener. Callers construct, then startThread; the loop ends on a closed
 * socket or a receive error, and the thread then detaches from DynoServerCore and closes the
 * socket.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;

namespace DynoServer
{
	internal class ServerConnection
	{
		/// <summary>
		/// Controller is limited to one per producer through producerConnectedController in
		/// observerAttach; Listener is the mode given to the reverse links observerAttach creates.
		/// </summary>
		public enum ConnectModes
		{
			/// <summary>Connection is closed</summary>
			Unknown       = 0,
			/// <summary>More connections can listen</summary>
			Listener      = 0x01,
			/// <summary>Only one connection per Producer can be a controller</summary>
			Controller    = 0x02,	
			/// <summary>An unlimited number of debug monitors are allowed.</summary>
			Debugger      = 0x03
		};

		/// <summary>
		/// One Receive returns at most this many bytes, and that chunk is forwarded to observers as
		/// one unit.
		/// </summary>
		private const   int			DATA_STREAM_SIZE		   = 32768;
		
		#region Globals
		/// <summary>
		/// Static list of handles in use, shared by all instances. Entries are boxed ushort values,
		/// so Contains matches only ushort arguments.
		/// </summary>
		private static ArrayList clientHandlesUsed				   = new ArrayList();
		private ushort connectionHandle;
		private DiscoveryData.ClientTypes						   connectionType;
		private ConnectModes									   connectionMode;
		private ServerConnectionData                               serverConnectionData;
		private System.Object									   serverConnectionDataLockHandle;
		private byte[]											   dataStream;
		private ThreadControl									   serverConnectionThread = null;
		#endregion
		#region Constructors and Deconstructors
		//	Constructors and deconstructors
		public ushort ConnectionHandle
		{
			get
			{
				return connectionHandle;
			}
		}

		public DiscoveryData.ClientTypes ConnectionType
		{
			get
			{
				return connectionType;
			}
		}

		public ConnectModes ConnectionMode
		{
			get
			{
				return connectionMode;
			}
		}

		public ServerConnection(DiscoveryData discoveryData,Socket incomingSocket)
		{
			connectionType = discoveryData.clientType;

			serverConnectionDataLockHandle				= new object();
			serverConnectionData = new ServerConnectionData(discoveryData,incomingSocket);
			dataStream									= new byte[DATA_STREAM_SIZE];

			serverConnectionThread						= 
				new ThreadControl("ServerConnection-" + serverConnectionData.discoveryData.ToString(),
				new ThreadControl.threadDelegate(this.coreThread));

			// Takes the lowest free handle from 1 up: with {1,3} in use the new connection gets 2,
			// and with {1,2} it gets 3.
			ushort clientHandleSeed = 0;
			//	Allocate a handle for this connection:
			if (clientHandlesUsed != null)
			{
				clientHandleSeed = 1;
				// When all handles are taken, the ushort wraps from 65535 to 0 and the loop stops
				// at 0, which is then reported as a failed allocation.
				while (clientHandlesUsed.Contains(clientHandleSeed) && clientHandleSeed != 0)
				{
					clientHandleSeed ++;
				}
			}
			connectionHandle = (ushort)clientHandleSeed;
			// The handle is added even when it is 0.
			clientHandlesUsed.Add(connectionHandle);
			if ( connectionHandle  == 0)
			{
				DynoServer.logger.TYPE_Error("ServerConnection() clientHandleSeed allocation failed.");
			}
		}


		/// <summary>
		/// The handle returns to the pool only when the garbage collector finalizes this object, so
		/// it stays reserved until then.
		/// </summary>
		~ServerConnection()
		{
			//	Clear out the client handles as this collection gets destroyed:
			try
			{
				if (clientHandlesUsed != null && clientHandlesUsed.Contains(connectionHandle))
				{
					clientHandlesUsed.Remove(connectionHandle);
				}
			}
			catch
			{
				DynoServer.logger.TYPE_Error("   ~ServerConnection(," + connectionHandle + ",) failed.");
			}

		}

		#endregion	//	Construcotors and Destructors.
		#region Methods
		/// <summary>
		/// Format is "address-port to discoveryText"; it is also the file name TYPE_DataLog uses
		/// for this connection.
		/// </summary>
		public override string ToString()
		{
			return serverConnectionData.discoveryData.serverAddress + "-"
				+ serverConnectionData.discoveryData.serverPort 
				+ " to " + serverConnectionData.discoveryData.ToString(); ;
		}
		

		
		public byte[] getClientID()
		{
			return serverConnectionData.discoveryData.clientID;
		}

		/// <summary>
		/// Reads two bytes at offsets 9 and 10 of the client ID and swaps their order; IDs shorter
		/// than 11 bytes give -1, which neither IsDyno nor IsService accepts.
		/// </summary>
		public short getClientIDType()
		{
			if( this.serverConnectionData.discoveryData.clientID != null
				&& this.serverConnectionData.discoveryData.clientID.Length >= 11 )
			{
				return System.Net.IPAddress.HostToNetworkOrder( System.BitConverter.ToInt16(serverConnectionData.discoveryData.clientID,9));
			}

			return -1;
		}

		public UInt16 getClientIDLength()
		{
			return (UInt16)serverConnectionData.discoveryData.clientID.Length;
		}

		public string getClientIdentifier()
		{
			return serverConnectionData.discoveryData.clientIndentifier;
		}

		public IPAddress getIP()
		{
			return serverConnectionData.discoveryData.serverAddress;
		}
		#region Licensing Service:
		private DiscoveryData.ClientTypes getClientType()
		{
			return serverConnectionData.discoveryData.clientType;
		}
		/// <summary>
		/// Returns 1 when this producer already has a controller attached, else 0.
		/// </summary>
		public byte HasClientController()
		{
			if (serverConnectionData.discoveryData.producerConnectedController != null)
				return 1;
			else 
				return 0;
		}

		/// <summary>
		/// Types 0 to 8 are dynos, and 9 or 20 and above are services; 10 to 19 and -1 match
		/// neither, so for example type 12 is neither dyno nor service.
		/// </summary>
		static public bool IsDyno(short idType)
		{
			return idType >= 0 && idType <= 8;
		}

		static public bool IsService(short idType)
		{
			return idType == 9
				|| idType >= 20 ;
		}

		public bool IsDyno()
		{
			return IsDyno(getClientIDType());
		}

		public bool IsService()
		{
			return IsService(getClientIDType());
		}


		public bool IsProducer()
		{
			return this.getClientType() == DiscoveryData.ClientTypes.Producer;
		}

		public bool IsConsumer()
		{
			return this.getClientType() == DiscoveryData.ClientTypes.Consumer;
		}

		#endregion	//	Licensing Service:
		#endregion  Methods

		#region Execution Thread
		/// <summary>
		/// The ThreadControl setter creates and starts the thread running coreThread, so this must
		/// come after construction.
		/// </summary>
		public void startThread()
		{
			serverConnectionThread.ThreadStatus = ThreadControl.THREAD_STATUS.Start;
		}

		/// <summary>
		/// Only sets the status; coreThread checks it between receives, so a blocked Receive delays
		/// the exit until data arrives or the socket fails.
		/// </summary>
		public void stopThread()
		{
			serverConnectionThread.ThreadStatus=(ThreadControl.THREAD_STATUS.RequestToTerminated);
		}

		/// <summary>
		/// Returns the first dyno producer in the core list with the same IP, which can be this
		/// connection itself.
		/// </summary>
		private ServerConnection FindDynoAtMyIP()
		{
			for (int index = 0; index < DynoServerCore.getServerConnectionCount() ; index++)
			{
				ServerConnection connectionSearch = (ServerConnection)DynoServerCore.serverConnections[index];
				if ( connectionSearch.IsProducer() 
					&& connectionSearch.IsDyno()
					&& this.getIP().Equals(connectionSearch.getIP()))
				{
					return connectionSearch;
				}
			}
			return null;
		}

		/// <summary>
		/// Copies a same-IP dyno's controller and debugger observers onto this service. Observers
		/// whose ID type equals this service's are skipped, and Listener entries are not copied.
		/// Returns false only when no dyno is found.
		/// </summary>
		private bool LinkServiceToDyno()
		{
			ServerConnection searchConnection = FindDynoAtMyIP();

			if ( searchConnection == null )
			{
				return false;
			}

			DynoServer.logger.TYPE_Debug("LINK to dyno : found dyno " +searchConnection.ToString());

			for (int observer = 0; observer < searchConnection.serverConnectionData.registeredObservers.Count; observer ++)
			{
				ServerConnection myObserver = (ServerConnection)searchConnection.serverConnectionData.registeredObservers[observer];
				//	Don't add other services:
				if (myObserver.getClientIDType() != this.getClientIDType() )
				{
					ServerConnection.ConnectModes connectMode = 
						(ServerConnection.ConnectModes)searchConnection.serverConnectionData.observerModes[myObserver];
					DynoServer.logger.TYPE_Debug("LINK Child : " 
						+ searchConnection.ToString()
						+ " mode " + connectMode);
					if (
						connectMode == ConnectModes.Controller 
						|| connectMode == ConnectModes.Debugger)
					observerAttach(myObserver,connectMode);
				}
			}
			return true;
			
		}

		private bool LinkDynoToService()
		{
			ServerConnection searchConnection = FindDynoAtMyIP();

			// If a different dyno at this IP comes first in the list, this one links to nothing.
			if ( searchConnection != null && searchConnection != this )
			{
				DynoServer.logger.TYPE_Debug("LINK to svc: found another dyno ");
				return false;
			}

			
			//	Locate the dyno's connected service:

			for (int index = 0; index < DynoServerCore.getServerConnectionCount() ; index++)
			{
				// Every service producer at the same IP is handled, not just the first one found.
				searchConnection = (ServerConnection)DynoServerCore.serverConnections[index];
				if ( searchConnection.IsProducer()
					&& searchConnection.IsService()
					&& this.getIP().Equals(searchConnection.getIP()))
				{
					DynoServer.logger.TYPE_Debug("LINK to svc : found " + searchConnection.ToString());
			
					for (int observer = 0; observer < searchConnection.serverConnectionData.registeredObservers.Count; observer ++)
					{
						ServerConnection myObserver = (ServerConnection)searchConnection.serverConnectionData.registeredObservers[observer];
						ServerConnection.ConnectModes connectMode = 
							(ServerConnection.ConnectModes)searchConnection.serverConnectionData.observerModes[myObserver];
						DynoServer.logger.TYPE_Debug("LINK Child : " 
							+ searchConnection.ToString()
							+ " mode " + connectMode);
						if (
							connectMode == ConnectModes.Controller 
							|| connectMode == ConnectModes.Debugger)
							observerAttach(myObserver,connectMode);
					}
				}
			}
			return true;
		}



		/// <summary>
		/// Thread body: log the registration, link producers once, then relay received data until
		/// the socket closes or fails, then unregister and close.
		/// </summary>
		private void coreThread()
		{
			serverConnectionThread.ThreadStatus = ThreadControl.THREAD_STATUS.Running;

			//	Followup acknowledgement is done automatically (for now).

			lock(DynoServerCore.serverConnectionsLockHandle)
			{
				if (DynoServerCore.serverConnections != null)
				{
					DynoServer.logger.TYPE_Status(   "SERVER registered connection : " 
						+ ToString()
						+ ",Handle="+connectionHandle
						+ ",Connections="
						+ DynoServerCore.getServerConnectionCount()
						+ ",Prod="
						+ IsProducer()
						+",Scv="
						+ IsService()
						+",dyno="
						+ IsDyno());
				}
			}	//	lock(DynoServerCore.serverConnectionsLockHandle)

			// Linking happens once, before the loop, so observers added to the peer later are not
			// copied by this step.
			if (IsProducer())
			{
				DynoServer.logger.TYPE_Debug("XWIRE " + this.ToString());

				if (this.IsService())
				{
					LinkServiceToDyno();
				}
				else
					if ( IsDyno())
				{
					LinkDynoToService();
				}
			}	//	IsProducer()

			//	Main thread handling for the I/O reads and writes takes place here:
			int bytesSent;

			while (serverConnectionThread.ThreadStatus != ThreadControl.THREAD_STATUS.RequestToTerminated)
			{	
				//	Read from the Server:
				try
				{
					// Blocks until data arrives, the peer closes, or the socket fails.
					bytesSent = serverConnectionData.incomingSocket.Receive(dataStream);
					if ( bytesSent > 0 ) 
					{
						DynoServer.logger.TYPE_DataLog(this.ToString(),dataStream,bytesSent);
						// Walks backwards because the catch below calls observerDetach, which
						// removes the current entry; counting down keeps the indexes still to
						// visit valid.
						for(int index=serverConnectionData.registeredObservers.Count-1;index >=0; index--)
						{
							try
							{
								// Traffic sent to each observer is also logged under that
								// observer's own name.
								DynoServer.logger.TYPE_DataLog(((ServerConnection)serverConnectionData.registeredObservers[index]).ToString(),dataStream,bytesSent);
								((ServerConnection)serverConnectionData.registeredObservers[index]).serverConnectionData.incomingSocket.Send(
									dataStream,
									bytesSent,
									SocketFlags.None);
							}
							catch
							{
								DynoServer.logger.TYPE_Status("UNGRACEFUL registered observer exit");
								// A failed send detaches only that observer; receiving continues
								// for the rest.
								observerDetach((ServerConnection)serverConnectionData.registeredObservers[index]);
							}
						}
					}	//	if ( bytesSent > 0 ) 
					else
					{
						// Zero bytes means the peer closed the connection, so the loop ends.
						lock(DynoServerCore.serverConnectionsLockHandle)
						{
							DynoServer.logger.TYPE_Status("UNGRACEFUL server connection exit (No Traffic)," + serverConnectionData.discoveryData.ToString()+ "," + serverConnectionData.discoveryData.clientIndentifier);
						}
						break ;
					}	//	bytesSent	=0
					System.Threading.Thread.Sleep(1);
				}
				catch
				{
					// Any exception from Receive or the logging also ends the loop.
					lock(DynoServerCore.serverConnectionsLockHandle)
					{
						DynoServer.logger.TYPE_Status("UNGRACEFUL server connection exit (Receive Timeout)," + serverConnectionData.discoveryData.ToString());
					}
					break ;
				}	//	try - catch
			}	//	Thread.ThreadStatus != RequestToTerminated

			//	If we are closing down the ServerConnection observers will be terminated via observerDetaach.

			DynoServerCore.serverConnectionDetach(this);

			DynoServer.logger.TYPE_Status("Connections=" + DynoServerCore.getServerConnectionCount());

			// The socket is closed after leaving the core list, and Terminated is set last.
			if (serverConnectionData != null)
				if (serverConnectionData.incomingSocket != null)
					serverConnectionData.incomingSocket.Close();
			serverConnectionThread.ThreadStatus = ThreadControl.THREAD_STATUS.Terminated;

		} 	//	ServerConnection.coreThread()
		#endregion
		#region Operations

		/// <summary>
		/// Example: controller C attaches to dyno D, so D lists C and C gets D as a Listener.
		/// Debugger G then attaches to D: D lists C and G, G lists D, and the loop below adds G to
		/// C as a Listener. G now receives traffic from both D and C. Returns false when the
		/// observer is this connection, is already registered, or the controller slot is taken.
		/// </summary>
		public bool observerAttach(ServerConnection connectionObserver,ConnectModes connectMode)
		{
			bool result = true;

			try
			{
				lock(serverConnectionDataLockHandle)
				{
					if (this != connectionObserver
						&& !serverConnectionData.registeredObservers.Contains(connectionObserver))
					{

						
						if (connectMode == ConnectModes.Controller)
						{
							// A second controller is refused while the slot is filled;
							// observerDetach clears it.
							if (serverConnectionData.discoveryData.producerConnectedController == null )
							{
								serverConnectionData.discoveryData.producerConnectedController = connectionObserver;
							}
							else
								result = false;
									
						}

						if (result)
						{
							DynoServer.logger.TYPE_Status("ATTACHED "+connectMode+" '"
								+ connectionObserver.serverConnectionData.discoveryData.ToString()
								+ "' to '"
								+ serverConnectionData.discoveryData.ToString()
								+ "' ,Observers="
								+ (serverConnectionData.registeredObservers.Count+1) );
							serverConnectionData.registeredObservers.Add(connectionObserver);
							// Hashtable.Add throws on a duplicate key; the Contains check above
							// keeps that from happening.
							serverConnectionData.observerModes.Add(connectionObserver,connectMode);
						}
					}
					else
						result = false;
				}	//	lock(serverConnectionDataLockHandle)

				//	view service can monitor in debug mode.
				if (result)
				{
					if (connectMode == ConnectModes.Controller
						|| connectMode == ConnectModes.Debugger)
					{
						// The reverse Listener link lets the controller's or debugger's own
						// traffic reach this connection.
						if ( ! connectionObserver.serverConnectionData.registeredObservers.Contains(this) )
							result = connectionObserver.observerAttach(this,ConnectModes.Listener);
					}
				}

				if (result && connectMode == ConnectModes.Debugger)
				{
					//	If the new debugger has any registers observers (usually one,
					//	the Dyno hardware) add the debugger as an observer:
					for (int index=0;index < serverConnectionData.registeredObservers.Count;index++)
					{
						// Adds the debugger as a Listener to each of this connection's other
						// observers, stopping at the first refusal.
						ServerConnection connectionObserved = (ServerConnection)serverConnectionData.registeredObservers[index];
						if ( connectionObserved != connectionObserver
							&& !connectionObserved.serverConnectionData.registeredObservers.Contains(connectionObserver)
							)
						{
							result = connectionObserved.observerAttach(connectionObserver,ConnectModes.Listener);
							if (! result) break;
						}
					}//	for
				}	//	if (result && connectMode == ConnectModes.Debugger)
			}
			catch
			{
				// Any exception gives false; links made before it are kept.
				result = false;
			}
			
			DynoServer.logger.TYPE_Debug("observerAttach '" 
				+ connectionObserver.serverConnectionData.discoveryData.ToString()
				+ "' mode=" + connectMode
				+ " result=" + result);

			return result;
		}

		/// <summary>
		/// Removes only this connection's link to the observer; the reverse link on the observer
		/// remains. Clearing the controller slot lets another controller attach later.
		/// </summary>
		public void observerDetach(ServerConnection connectionObserver)
		{
			lock(serverConnectionDataLockHandle)
			{
				if (connectionObserver != null
					&& this.serverConnectionData.registeredObservers != null
					&& this.serverConnectionData.registeredObservers.Contains(connectionObserver))
				{
					if (this.serverConnectionData.discoveryData.producerConnectedController == connectionObserver)
					{
						DynoServer.logger.TYPE_Status("DETACHED controller observer,"
							+ connectionObserver.serverConnectionData.discoveryData.ToString()
							+ ",from,"
							+ serverConnectionData.discoveryData.ToString()
							+ ",Observers,"
							+ (serverConnectionData.registeredObservers.Count-1) );
						serverConnectionData.discoveryData.producerConnectedController = null;
					}
					else
					{
						DynoServer.logger.TYPE_Status("DETACHED registered observer,"
							+ connectionObserver.serverConnectionData.discoveryData.ToString()
							+ ",from,"
							+ serverConnectionData.discoveryData.ToString()
							+ ",Observers,"
							+ (serverConnectionData.registeredObservers.Count-1) );
					}

					serverConnectionData.registeredObservers.Remove(connectionObserver);
					serverConnectionData.observerModes.Remove(connectionObserver);
		
				}
			}	//	lock(serverConnectionDataLockHandle)
		}


		#endregion
	}	//	class ServerConnection
} //	namespace DynoServer
