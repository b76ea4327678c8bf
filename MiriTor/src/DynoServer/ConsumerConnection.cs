/*
 * Runs a consumer client session in sequence: discover a server, connect to the port its reply
 * names, register for a set of producers, then hand off to DoRun. Registration first asks the
 * server for its producer list and maps each requested producer ID to a server handle. It then
 * sends those handles back and checks that the server's reply echoes every one. The onDiscover,
 * onConnect and onRegister callbacks fire after each step with that step's status, including
 * failures. ConnectAndRun wraps the session so the connection is closed and onClose is called
 * however it ends.
 */
using System;
using System.Net;
using MiriTor.Connection;
using MiriTor.IO;

namespace MiriTor.DynoServer
{
	public class ConsumerConnection : ClientConnection
	{
		private const int discoverRetryTime = 1000;
		private const int registerTimeout   = 1000;
		private const int retryTimeout      = 5000;
		private const int resetTimeout      = 500;
		
		public EventCallback onRegister;
		
		public ConsumerConnection(string identity):base(identity)
		{
			// Connection attempts use the short 500 ms timeout; after a successful connect the
			// receive timeout is replaced with recvTimeout.
			connectTimeout = resetTimeout;
		}
		
		public struct ProducerConnect
		{
			public byte[] ID;
			public Connection.eConnectMode ConnectMode;
		}
		
		#region register_helpers
		
		protected IOStatus DoRegister(ProducerConnect[] producers, Object callbackData)
		{
			IOStatus ret;
			
			ret = SendMessageDirect(new ProducerListRequestMessage(),
			                        resetTimeout,
			                        null);
			if(ret != IOStatus.Succeeded)
				return ret;
			
			ProducerListReplyMessage.ProducerData[] serverProducers = null;
			// Captures the producer list into serverProducers and returns true only for a
			// ProducerListReplyMessage; any other message returns false.
			WaitMessageCallback waitProducerListInfo = (ServerMessage message, Object data)=>{
				if(message is ProducerListReplyMessage){
					serverProducers = ((ProducerListReplyMessage)message).GetProducers();
					return true;
				}
				return false;
			};
			
			ret = WaitForMessages(waitProducerListInfo, registerTimeout, null);
			if(ret != IOStatus.Succeeded)
				return ret;

			RegisterConsumerMessage.ProducerData[] clientProducers = new RegisterConsumerMessage.ProducerData[producers.Length];
			int i = 0;
			RegisterConsumerMessage.ProducerData clientProducer;
			foreach(ProducerConnect pconnect in producers){
				clientProducer = new RegisterConsumerMessage.ProducerData();
				clientProducer.ConnectMode = pconnect.ConnectMode;
				
				bool found = false;
				// Matches by byte-wise ID equality; the first server entry with an equal ID
				// supplies the handle.
				foreach(ProducerListReplyMessage.ProducerData pdata in serverProducers){
					if(Utilities.Parser.ByteArraysEqual(pconnect.ID, pdata.ID)){
						found = true;
						clientProducer.Handle = pdata.Handle;
						break;
					}
				}
				
				// A single unknown producer ID aborts registration before any register message is
				// sent.
				if(!found)
					return IOStatus.Failed;
				
				clientProducers[i++] = clientProducer;
			}
			
			RegisterConsumerMessage registerProducers = new RegisterConsumerMessage(clientProducers);
			ret = SendMessageDirect(registerProducers,
			                        registerTimeout,
			                        null);
			if(ret != IOStatus.Succeeded)
				return ret;
			
			RegisterConsumerReplyMessage.ProducerData[] producerReply = null;
			WaitMessageCallback waitRegisterConsumerInfo = (ServerMessage message, Object data)=>{
				if(message is RegisterConsumerReplyMessage){
					producerReply = ((RegisterConsumerReplyMessage)message).GetProducers();
					return true;
				}
				return false;
			};
			
			// The registration reply gets 30000 ms, far longer than the 1000 ms allowed for the
			// producer list.
			ret = WaitForMessages(waitRegisterConsumerInfo, 30000, null);
			if(ret != IOStatus.Succeeded)
				return ret;
			
			//let us check the registrations were successful
			foreach(RegisterConsumerMessage.ProducerData cproducer in clientProducers){
				// Every handle that was sent must appear in the reply; extra handles in the reply
				// are ignored.
				bool found = false;
				foreach(RegisterConsumerReplyMessage.ProducerData sproducer in producerReply){
					if(cproducer.Handle == sproducer.Handle){
						found = true;
						break;
					}
				}
				if(!found)
					return IOStatus.Failed;
			}
			return IOStatus.Succeeded;
		}
		#endregion register_helpers
	
		private IOStatus DoConnectAndRun(IPAddress serverAddress, ProducerConnect[] producers, Object callbackData)
		{
			IOStatus     ret;
			
			//initial discovery of a Server
			DiscoveryReply discReply = null;
			IPEndPoint remote;
			ret = Discover(serverAddress, out remote, out discReply);
			
			// Invoked before the status check, so subscribers also learn of failed discovery, with
			// whatever remote and reply Discover produced.
			if(onDiscover != null) onDiscover(ret, remote, discReply, callbackData);
			
			if(ret != IOStatus.Succeeded)
				return ret;
			
			//connect with portNumber provided by the Discoverable server
			ret = Connect(discReply.remoteEndPoint.Address, discReply.message.PortNumber);
			if(onConnect != null) onConnect(ret, callbackData);
			if(ret != IOStatus.Succeeded)
				return ret;

			//connect successful, set the proper timeout
			connection.ReceiveTimeout = recvTimeout;

			ret = DoRegister(producers, callbackData);
			if(onRegister != null) onRegister(ret, callbackData);
			if(ret != IOStatus.Succeeded)
				return ret;
			
			//we are registered, now set to receive data from producers
			return DoRun(callbackData);
		}
		
		/// <summary>
		/// Resets stopEvent before running so that an earlier stop request does not end this run at
		/// once.
		/// </summary>
		public IOStatus ConnectAndRun(IPAddress serverAddress, ProducerConnect[] producers, Object callbackData)
		{
			stopEvent.Reset();
			
			// If an exception escapes, ret stays None, and that is the status onClose and the
			// caller receive.
			IOStatus ret = IOStatus.None;
			try{
				ret = DoConnectAndRun(serverAddress, producers, callbackData);
			}catch(Exception ee){
				// Exceptions thrown by the onError handler are swallowed, so cleanup in the
				// finally block still runs.
				if(onError != null)try{
					onError(ee, callbackData);
				}catch{}
			}finally{
				if(connection != null){
					try{
						connection.Close();
					}catch{}
					connection = null;
				}
				
				status = eConnectionStatus.Closed;
			}
			
			// Called only after the connection is closed and the status is Closed; it sits outside
			// the try, so an exception thrown here reaches the caller.
			if(onClose != null) onClose(ret, callbackData);
			
			if(ret == IOStatus.Stopped)
				stopEvent.Reset();
			
			return ret;
		}
		
		/// <summary>
		/// Start the consumer client by discovering a server and registering with a single producer
		/// </summary>
		/// <param name="serverAddress">Address used for the discovery of the server</param>
		/// <param name="ID">Identifier of the producer to register with</param>
		/// <param name="connectMode">Connection mode requested for the producer</param>
		/// <param name="callbackData">User data that is passed back as part of the callbacks (or null)</param>
		/// <returns>IOStatus </returns>
		public IOStatus ConnectAndRun(IPAddress serverAddress, byte[] ID, Connection.eConnectMode connectMode, Object callbackData)
		{
			// Wraps the single producer in a one-element array and delegates to the list overload.
			ProducerConnect[] item = new ProducerConnect[1]; item[0] = new ProducerConnect();
			item[0].ID = ID;
			item[0].ConnectMode = connectMode;
			
			return ConnectAndRun(serverAddress, item, callbackData);
		}
	}
}
