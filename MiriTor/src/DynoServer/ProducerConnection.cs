/*
 * Keeps a producer attached to a server by repeating discovery, connection, registration and
 * message handling, retrying after failures and starting over when the producer identity changes.
 * ConnectAndRunWithRetries is the entry point. It calls DoConnectAndRun, which repeats
 * DiscoverAndConnect until a server answers, then sends the registration through DoRegister and
 * hands over to DoRun. The producer type, generation and serial are shared state read at
 * registration time. Changing them while the status is above Closed calls Reset, which stops the
 * current session but sets resetFlag, so the outer loop reconnects instead of returning. The
 * calling thread stays in that loop until a session or a wait ends in a stop with resetFlag clear.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using MiriTor.IO;
using MiriTor.Connection;
using MiriTor.DynoServer;
using MiriTor.Utilities;

namespace MiriTor.DynoServer
{
    public class ProducerConnection : ClientConnection
    {
        /// <summary>
        /// Delay between failed discovery or connect attempts inside DoConnectAndRun; a signal on
        /// stopEvent cuts each wait short.
        /// </summary>
        private const int discoverRetryTime = 1000; // 1 second
        /// <summary>
        /// Wait passed to SendMessageDirect for the registration message in DoRegister.
        /// </summary>
        private const int registerTimeout = 1000;   // 1 second
        /// <summary>
        /// Delay before the outer loop tries again after a session ends for any reason other than a
        /// stop.
        /// </summary>
        private const int retryTimeout = 5000;      // 5 seconds;
        /// <summary>
        /// Short delay used by the outer loop after a Reset; the constructor also uses it as the
        /// connect timeout.
        /// </summary>
        private const int resetTimeout = 500;       // 0.5 second;

        /// <summary>
        /// Called after every registration attempt, successful or not, with its IOStatus and the
        /// caller's callback data.
        /// </summary>
        public ClientConnection.EventCallback onRegister;

        /// <summary>
        /// Tells ConnectAndRunWithRetries that a stop came from Reset and that it should reconnect
        /// rather than return. It is volatile so the loop thread sees writes that Reset or Stop
        /// make from other threads.
        /// </summary>
        volatile private bool resetFlag;

        private ushort producerType;                                    // producer type
        private byte producerGeneration;                                // producer generation
        /// <summary>
        /// A first byte of zero, as in this default, makes DoRegister build a serial from the LAN
        /// address instead.
        /// </summary>
        private byte[] producerSerial = new byte[1] { 0 };              // producer serial

        public ProducerConnection(string identity)
            : base(identity)
        {
            connectTimeout = resetTimeout; // Set an aggressive timeout for these client connections
        }

        public ProducerConnection(string identity, eProducerType type, eDynoGeneration generation)
            : this(identity)
        {
        	this.producerType = (ushort)type;
            this.producerGeneration = (byte)generation;
        }

        /// <summary>
        /// The array is stored as given, not copied, so later changes the caller makes to its
        /// contents are sent at the next registration.
        /// </summary>
        public ProducerConnection(string identity, ushort type, byte generation, byte[] serial)
            : this(identity)
        {
        	this.producerType = type;
            this.producerGeneration = generation;
            this.producerSerial = serial;
        }

        /// <summary>
        /// The string serial is encoded as UTF-8 bytes before it is stored.
        /// </summary>
        public ProducerConnection(string identity, ushort type, byte generation, string serial)
            : this(identity, type, generation, System.Text.Encoding.UTF8.GetBytes(serial))
        {
        }

        /// <summary>
        /// Unlike the property setters, this always calls UpdateProducer, even when the values are
        /// unchanged, so a live connection is reset on every call.
        /// </summary>
        public void SetProducer(ushort type, byte generation, byte[] serial)
        {
        	this.producerType = type;
            this.producerGeneration = generation;
            this.producerSerial = serial;
            UpdateProducer();
        }

        public void SetProducer(ushort type, byte generation, string serial)
        {
            SetProducer(type, generation, System.Text.Encoding.UTF8.GetBytes(serial));
        }

        public ushort ProducerType
        {
            get { return (producerType); }
            // Here and in ProducerGeneration, only a real change calls UpdateProducer, so
            // assigning the same value leaves the connection alone.
            set { if (producerType != value) { producerType = value; UpdateProducer(); } }
        }

        public byte ProducerGeneration
        {
            get { return (producerGeneration); }
            set { if (producerGeneration != value) { producerGeneration = value; UpdateProducer(); } }
        }

        public byte[] ProducerSerial
        {
            get { return (producerSerial); }
            set
            {
                // The old array is kept so the contents can be compared after the field is
                // replaced; a different array with equal contents causes no reset.
                byte[] oldSerial = producerSerial;
                producerSerial = value;
                if (!Parser.ByteArraysEqual(oldSerial, producerSerial))
                {
                    UpdateProducer();
                }
            }
        }

        private void UpdateProducer() // if already registered reset connection to allow re-registration
        {
            // Relies on the ordering of eConnectionStatus: only a state ordered above Closed calls
            // Reset. The retry loop then registers again with the new values.
            if (status > eConnectionStatus.Closed)
            {
                Reset();
            }
        }

        protected IOStatus DoRegister()
        {
            byte[] serial;

            // A null, empty or zero-led serial falls back to text built from the last two bytes of
            // the LAN address in the form '>b3.b4'. For example, bytes ending 7 and 42 give the
            // ASCII text '>7.42'.
            if ((producerSerial == null) || (producerSerial.Length <= 0) || (producerSerial[0] == 0))
            {
                byte[] bytes = Network.GetLANAddress().GetAddressBytes();
                uint b3 = bytes[bytes.Length - 2];
                uint b4 = bytes[bytes.Length - 1];
                string str = String.Format(">{0}.{1}", b3, b4);
                serial = System.Text.Encoding.ASCII.GetBytes(str);
            }
            else
            {
                serial = producerSerial;
            }

            RegisterProducerMessage msg = new RegisterProducerMessage(producerType, producerGeneration, serial);
            IOStatus status = IOStatus.None;
            Exception e = null;
            // Any exception is turned into IOStatus.Error and kept, so the switch below decides
            // what happens to it.
            try { status = SendMessageDirect(msg, registerTimeout, null); }
            catch (Exception ex) { status = IOStatus.Error; e = ex; }
            switch (status)
            {
                case IOStatus.Succeeded:
                    // this.status is the connection's field; the local status above holds only the
                    // send result.
                    this.status = eConnectionStatus.Registered;
                    break;
                case IOStatus.Error:
                    // Registration exceptions leave DoConnectAndRun and reach the catch in
                    // ConnectAndRunWithRetries, which reports them through onError.
                    throw e;

                case IOStatus.Failed:
                case IOStatus.Closed:
                case IOStatus.Stopped:
                case IOStatus.Timeout:
                    // These results go back to DoConnectAndRun, which closes the connection and
                    // lets the outer loop retry.
                    break;

                case IOStatus.None:
                default:
                    // None means no status was ever set, and any value not listed above is also
                    // treated as an error.
                    throw new ApplicationException("Impossible Register status");
            }

            return (status);
        }

        // This function performs only the DISCOVERY and CONNECT phases, but NOT the REGISTER phase
        protected IOStatus DiscoverAndConnect(IPAddress serverAddress, Object callbackData)
        {
            IOStatus status;
            DiscoveryReply reply = null;
            IPEndPoint endPoint;
            status = Discover(serverAddress, out endPoint, out reply); // wait for a server to be discovered

            // onDiscover is told of every discovery result, including failures, before any connect
            // is tried.
            if (onDiscover != null)
            {
                onDiscover(status, endPoint, reply, callbackData);
            }
            if (status == IOStatus.Succeeded)
            {
                // Connects to the address the reply came from, on the port carried in the reply
                // message, not to serverAddress itself. This is how a discovery sent to
                // IPAddress.Broadcast reaches a concrete server.
                status = Connect(reply.remoteEndPoint.Address, reply.message.PortNumber);
                if (onConnect != null)
                {
                    onConnect(status, callbackData);
                }
            }
            return (status);
        }

        /// <summary>
        /// Runs one session: discovery and connect with retries, then a single registration
        /// attempt, then DoRun until the connection ends. Returns the status that ended the
        /// session.
        /// </summary>
        IOStatus DoConnectAndRun(IPAddress serverAddress, Object callbackData)
        {
            bool foundServer = false;
            IOStatus status;

            while ( ! foundServer)
            {
                // Do DISCOVERY and CONNECT
                status = DiscoverAndConnect(serverAddress, callbackData);

                switch (status)
                {
                    case IOStatus.Succeeded:
                        foundServer = true;
                        break;

                    case IOStatus.Stopped:
                        return (status);

                    case IOStatus.Failed:
                    case IOStatus.Error:
                    case IOStatus.Started: // impossibe
                    default:
                        // retry after some period of time
                        if (stopEvent.WaitOne(discoverRetryTime, false))
                        {
                            return (IOStatus.Stopped);
                        }
                        break;
                }
            }

            // Set on the new connection before any registration or message traffic goes over it.
            connection.ReceiveTimeout = recvTimeout;

            // REGISTER
            status = DoRegister();
            if (onRegister != null)
            {
                onRegister(status, callbackData);
            }
            // A failed registration closes and drops the connection here, ignoring close errors,
            // so the outer loop starts from a clean state.
            if (status != IOStatus.Succeeded)
            {
                try { connection.Close(); }
                catch { } // ignore errors on cleanup
                connection = null;
                this.status = eConnectionStatus.Closed;
                return (status);
            }

            // MESSAGE
            status = this.DoRun(callbackData);
            // onClose fires only for sessions that registered and ran, not for those that ended
            // earlier.
            if (onClose != null)
            {
                onClose(status, callbackData);
            }
            return (status);
        }

        /// <summary>
        /// Stops the current session like Stop but leaves resetFlag set, so
        /// ConnectAndRunWithRetries waits resetTimeout and reconnects instead of returning.
        /// </summary>
        public void Reset()
        {
            resetFlag = true;
            base.Stop();
        }

        /// <summary>
        /// Declared with new, so it runs only when called through a ProducerConnection reference. A
        /// call through a ClientConnection reference goes straight to base.Stop and leaves
        /// resetFlag as it was.
        /// </summary>
        new public void Stop()
        {
            resetFlag = false;
            base.Stop();
        }

        public IOStatus ConnectAndRunWithRetries(IPAddress serverAddress, Object callbackData)
        {
            resetFlag = false;
            // Clears any leftover stop signal so an earlier Stop or Reset does not end the first
            // session at once.
            stopEvent.Reset();
            while (true)
            {
                // Stays None if DoConnectAndRun throws, which sends the switch below to its
                // default case and the 5 second retry delay.
                IOStatus status = IOStatus.None;
                try
                {
                    status = DoConnectAndRun(serverAddress, callbackData);
                }
                catch (Exception e)
                {
                    if (onError != null) { try { onError(e, callbackData); } catch { } } // just want to report valid errors
                    // and ignore errors that may happen while trying to report the error
                }
                finally
                {
                    if (connection != null)
                    {
                        // cleanisup incase the connection is still in place
                        try { connection.Close(); connection = null; }
                        catch { } // ignore errors
                    }
                    // The status is forced to Closed after every session, so a producer change
                    // made while the loop is waiting does not call Reset.
                    this.status = eConnectionStatus.Closed;
                }
                int timeout;
                switch (status)
                {
                    case IOStatus.Stopped:
                        // The stop signal is consumed here. A Reset finds resetFlag true, clears
                        // it and waits 0.5 s instead of 5 s before reconnecting.
                        stopEvent.Reset();
                        if ( ! resetFlag)
                        {
                            return(IOStatus.Stopped);
                        }
                        resetFlag = false;
                        timeout = resetTimeout;
                        break;

                    default:
                        timeout = retryTimeout;
                        break;
                }
                // A stop during the wait is handled the same way: Stop returns, and Reset clears
                // its flag and starts a new session at once.
                if (stopEvent.WaitOne(timeout, false))
                {
                    stopEvent.Reset();
                    if ( ! resetFlag)
                    {
                        return (IOStatus.Stopped);
                    }
                    resetFlag = false;
                }
            }
        }

        public IOStatus ConnectAndRunWithRetries(Object callbackData)
        {
            // Passes the broadcast address, so discovery is not aimed at one known server.
            return (ConnectAndRunWithRetries(IPAddress.Broadcast, callbackData));
        }
    }
}
