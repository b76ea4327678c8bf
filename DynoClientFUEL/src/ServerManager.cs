/*
 * Runs this client's link to the dyno server as a fuel-flow producer. Initialise installs the
 * handlers on the ProducerConnection and resets the remembered statuses. Run then blocks in
 * ConnectAndRunWithRetries, using the server address taken from the configuration, and Stop asks
 * the connection to end. The handlers print each event to the console but log only successes and
 * changes. discoveryStatus, connectStatus and lastError keep repeated failures from filling the
 * log during retries. CAN data from the server is passed to the device connection, and verbose
 * messages set the log level.
 */
using System;
using System.Net;
using MiriTor.Connection;
using MiriTor.DynoServer;
using MiriTor.FuelFlow;
using MiriTor.IO;
using MiriTor.Utilities;
using MiriTor.Service;


namespace DynoClientFUEL
{
	internal class ServerManager
	{
		private ProducerConnection connection = new ProducerConnection( "Fuel Flow", eProducerType.FuelFlow, eDynoGeneration.Digital );

		private readonly Core client;
        /// <summary>
        /// These hold the last status seen for each phase. Initialise and OnClose reset them to
        /// None, so the first result after a reconnect is always logged.
        /// </summary>
        private IOStatus connectStatus;
		private IOStatus discoveryStatus;
		/// <summary>
		/// The text of the last logged error. It is cleared on successful connect, register,
		/// receive and close, so a recurring error is logged again after any progress.
		/// </summary>
		private string lastError;

		public ServerManager( Core client )
		{
			this.client = client;
			connection.log = Log;
		}
		public DeviceConnection DeviceConnection
		{
			get { return client.DeviceConnection; }
		}
		public DDLogger Log
		{
			get { return client.Log; }
		}
		public ProducerConnection Connection
		{
			get { return connection; }
		}

        public void Initialise()
        {
			connection.onConnect = OnConnect;
			connection.onDiscover = OnDiscover;
			connection.onRegister = OnRegister;
			connection.onRecv = OnRecv;
			connection.onSend = OnSend;
			connection.onError = OnError;
			connection.onClose = OnClose;
            discoveryStatus = IOStatus.None;
            connectStatus = IOStatus.None;
            lastError = null;
        }
		public void Shutdown()
		{
		}
        public void Stop()
        {
            connection.Stop();
        }
        public void Run( object callbackData )
        {
            // Runs on Core's server thread and returns only when the connection stops.
            // callbackData is the Core and comes back as state in the handlers.
            connection.ConnectAndRunWithRetries( DynoService.GetServerAddress( client.Config ), callbackData );
        }
        private void OnDiscover(IOStatus ioStatus,
                                IPEndPoint localEP,
                                ClientConnection.DiscoveryReply reply,
                                object state )
		{
			var ss = string.Format( " Server Discover ({0})", ioStatus.ToString() );
            Console.Write("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, ss);
            // A successful discovery is always logged together with its port details. A failure is
            // logged only if its status differs from the previous one, so a run of identical
            // failures logs just the first.
            if (ioStatus == IOStatus.Succeeded)
            {
                Log.LogStatus(ss);
                if (localEP != null)
                {
                    Log.LogInfo( " local port=" + localEP.Port );
                    Console.Write(" local port=" + localEP.Port);
                }
                if (reply != null)
                {
                    Log.LogInfo(" remote=" + reply.remoteEndPoint);
                    Log.LogInfo(" connect port=" + reply.message.PortNumber);
                    Console.Write(" remote=" + reply.remoteEndPoint);
                    Console.Write(" connect port=" + reply.message.PortNumber);
                }
                Console.WriteLine("");
            }
			else if( ioStatus != discoveryStatus )
			{
                Log.LogStatus(ss);
			}
			discoveryStatus = ioStatus;
        }
        private void OnConnect(IOStatus ioStatus, object state)
		{
            // Discovery & Connect are pretty much the same, so tell us that we're trying to connect ...
            Console.Write("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, " Server Connect (" + ioStatus.ToString() + ")");
			var ss = string.Format( "Server Connect ({0})", ioStatus.ToString() );
            if (ioStatus == IOStatus.Succeeded)
            {
                // Clearing lastError lets the next error be logged even if its text matches the
                // one before.
                lastError = null;
                Log.LogStatus(ss);
                IPEndPoint localEP = connection.LocalEndPoint;
                IPEndPoint remoteEP = connection.RemoteEndPoint;
                if (localEP != null)
                {
                    Console.Write(" local port=" + localEP.Port);
                }
                if (remoteEP != null)
                {
                    Console.Write(" remote=" + remoteEP);
                }
                Console.WriteLine("");
            }
            else if (ioStatus != connectStatus)
            {
                Log.LogStatus(ss);
            }
            connectStatus = ioStatus;
        }
		private void OnRegister( IOStatus ioStatus, object state )
		{
            if (ioStatus == IOStatus.Succeeded)
            {
                lastError = null;
            }
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, " Server Register (" + ioStatus.ToString() + ")");
            Log.LogStatus( string.Format( "Server Register ({0})", ioStatus.ToString() ) );
		}
		private void OnClose(IOStatus ioStatus, object state)
		{
			var ss = string.Format( "Server Close ({0})", ioStatus.ToString() );
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, ss);
			Log.LogStatus( ss );
			// Resetting the statuses means the next discovery and connect attempts will log their
			// first result even if it matches an earlier failure.
			discoveryStatus = IOStatus.None;
			connectStatus = IOStatus.None;
			lastError = null;
		}
		private void OnRecv( ServerMessage message, object state )
		{
			lastError = null;
			var ms = message.GetType().ToString();
			var index = ms.LastIndexOf( "+" );
			ms = ms.Substring( index > 0 ? index + 1 : 0 );

			// A verbose message changes the level of the shared log. A CAN data message has its
			// packet handed to the device connection through ProcessRxServerReq. Any other message
			// type is only used to clear lastError.
			if( message is VerboseMessage )
			{
				var verbMsg = message as VerboseMessage;
				verbMsg.SetLogLevel( Log );
			}
			else if( message is CANDataMessage )
			{
				var canMessage = (CANDataMessage)message;
				DeviceConnection.ProcessRxServerReq( canMessage.Packet );
			}
		}
		private void OnSend( byte[] sent, object state )
		{
		}
		private void OnError( Exception ex, object state )
		{
			var ss = "Server Error " + ex.Message;
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss:ffff} {1}", DateTime.Now, ss);
			// Errors always go to the console, but the log gets an error line and a full stack
			// trace only when the message text differs from the last one logged.
			if( ss.Equals( lastError ) == false )
			{
				lastError = ss;
				Log.LogError( ss );
				Log.LogDebug( ex.ToString() );
			}
		}
	}
}
