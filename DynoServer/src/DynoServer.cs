/*
 * Runs the supervising loop that decides whether this machine's DynoServerCore should be active.
 * coreThread is started through start() and stopped through stop() by way of ThreadControl; it
 * runs a DynoServerPing handler and, every 500 ms, sends a ping that reflects the current mode.
 * While disabled it waits for the network to be quiet before enabling itself and starting
 * DynoServerCore, and while enabled it asks the ping handler whether to disable or back off after
 * a torpedo. dynoServerMode, the run-timeout and the report counter are static state changed only
 * by that loop and doPeriodicTasks, and the IP helpers resolve and cache one local IPv4 address
 * for pings and reports.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Reflection;

namespace DynoServer
{
    static class DynoServer
    {
        /// <summary>
        /// Disabled is the starting mode (see dynoServerMode), and ShutDown is assigned only after
        /// the loop has ended.
        /// </summary>
        public enum DynoServerModeStates : int { DynoServer_Enabled = 0, DynoServer_Disabled = 1, DynoServer_Torpedoed = 2, DynoServer_ShutDown = 3 };

        //================================================================================
        //
        // Ports
        //
        //================================================================================
        public static ushort[] allocatedDiscoveryPorts = new ushort[] { 52123, 59748, 63123 };
        public static ushort dynoServerPingPort = 62987;

        //================================================================================
        //
        // Protocol version (discovery identifier and ping)
        //
        //================================================================================
        public const byte PROTOCOL_VERSION_MAJOR = 1;
        public const byte PROTOCOL_VERSION_MINOR = 0;
        public const byte PROTOCOL_VERSION_PATCH = 0;

		//================================================================================
        //
        // Local IP Address Process
        //
		//================================================================================
        private static string dynoServerIPv4Address = "";

        //================================================================================
        //
        // Logging
        //
		//================================================================================
		public static Logger logger = new Logger(0x4);
        
        //================================================================================
        //
        // Discovery Thread Handling
        //
		//================================================================================
        static ThreadControl thread_DynoServer = new ThreadControl("DynoServer", coreThread);
        /// <summary>
        /// Starting in Disabled means the first passes wait for networkIsQuite before
        /// DynoServerCore is started.
        /// </summary>
        private static DynoServerModeStates dynoServerMode = DynoServerModeStates.DynoServer_Disabled;
        /// <summary>
        /// Set when the class is initialized, so getDynoServerRuntime counts from first use of
        /// DynoServer rather than from start().
        /// </summary>
        private static Int64 DynoServer_startTime = DateTime.Now.Ticks;
        
        //================================================================================
        //
        // 2 second timer and reporting
        //
        //================================================================================
        private static int timer_2sec = 0;
        /// <summary>
        /// doPeriodicTasks runs once per 500 ms pass, so a trigger of 4 writes the report about
        /// every 2 seconds.
        /// </summary>
        private const int timer_2sec_TRIGGER = 4;
        /// <summary>
        /// Filled by coreThread from the assembly version; it is null in any report made before the
        /// loop starts.
        /// </summary>
        private static string dynoServerVersion;

		//================================================================================
        //
        // DynoServer API
        //
		//================================================================================
		public static UInt32 getDynoServerRuntime()
        {
            // Ticks are 100 ns units, so dividing by 10,000,000 gives whole seconds; for example,
            // 36,000,000,000 elapsed ticks gives 3600.
            return ((uint)((DateTime.Now.Ticks - DynoServer_startTime) / 10000000));
        }

        public static uint getDynoServerIPAddress()
        {
            string dynoServerIPaddress = getDynoServerIPAddressString();

            string[] values = dynoServerIPaddress.Split('.');

            uint rawIPaddress = (Convert.ToUInt32(byte.Parse(values[3])) | (Convert.ToUInt32(byte.Parse(values[2])) * 256) | (Convert.ToUInt32(byte.Parse(values[1])) * 65536) | (Convert.ToUInt32(byte.Parse(values[0])) * 16777216));

            return rawIPaddress;
        }

        public static string getDynoServerIPAddressString()
        {
            if ((dynoServerIPv4Address == null) || (dynoServerIPv4Address == ""))
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if ((adapter.Name.Contains("Local Area Connection")) || (adapter.Name.Contains("Wireless Network Connection")))
                    {
                        if (adapter.OperationalStatus == OperationalStatus.Up)
                        {
                            foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
                            {
                                if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    dynoServerIPv4Address = unicast.Address.ToString();
                                    // This break only leaves the address loop; the check below
                                    // also ends the adapter loop once an address is found.
                                    break;
                                }
                            }
                        }
                    }
                    if ((dynoServerIPv4Address != null) && (dynoServerIPv4Address != ""))
                        break;
                }
            }
                
            if ((dynoServerIPv4Address == null) || (dynoServerIPv4Address == ""))
            {
                dynoServerIPv4Address = "127.0.0.1";
            }
            
            return (dynoServerIPv4Address);
        }

        public static IPAddress getDynoServerIPAddressObject()
        {
            string dynoServerIPaddress = getDynoServerIPAddressString();

            string[] values = dynoServerIPaddress.Split('.');

            uint rawIPaddress = (Convert.ToUInt32(byte.Parse(values[0])) | (Convert.ToUInt32(byte.Parse(values[1])) * 256) | (Convert.ToUInt32(byte.Parse(values[2])) * 65536) | (Convert.ToUInt32(byte.Parse(values[3])) * 16777216));

            return (new IPAddress(rawIPaddress));
        }
        
        
        //================================================================================
        //
        // DynoServer to ThreadControl API
        //
        //================================================================================
        
        /// <summary>
        /// start()
        /// </summary>
        public static void start()
        {
            // Only sets the status flag; coreThread sets Running itself when it begins.
            thread_DynoServer.ThreadStatus = ThreadControl.THREAD_STATUS.Start;
        }
        
        /// <summary>
        /// stop()
        /// </summary>
        public static void stop()
        {
            // coreThread tests this flag once per 500 ms pass, so shutdown starts after the
            // current pass and ends with the status set to Terminated.
            thread_DynoServer.ThreadStatus = ThreadControl.THREAD_STATUS.RequestToTerminated;
        }

        //================================================================================
        //
        // DynoServer to ThreadControl Callback
        //
        //================================================================================

        /// <summary>
        /// coreThread()
        /// </summary>
        private static void coreThread()
        {
            thread_DynoServer.ThreadStatus = ThreadControl.THREAD_STATUS.Running;

            // The version is read from the assembly file's metadata for use in the report.
            dynoServerVersion = AssemblyName.GetAssemblyName(Assembly.GetExecutingAssembly().Location).Version.ToString();

            // timeout grows by 500 on each disabled pass, and dynoSeverRunTimeout is the wait
            // before checking the network. At 2000 the check fires on the fifth pass, when timeout
            // reaches 2500, about 2.5 s.
            int timeout = 0;
            int dynoSeverRunTimeout = 2 * 1000;
            
            // Handle incomming UDP connections to the Discovery Port
            DynoServerPing dynoServerPingHandler = new DynoServerPing();

            // The handler is started before the first mode check and stopped only after the loop
            // exits, so every networkIsQuite and requestToDisableDynoServer call uses the same
            // running instance.
            dynoServerPingHandler.start();

            while (thread_DynoServer.ThreadStatus != ThreadControl.THREAD_STATUS.RequestToTerminated)
            {
                switch (dynoServerMode)
                {
                    case DynoServerModeStates.DynoServer_Disabled:
                    case DynoServerModeStates.DynoServer_Torpedoed:
                        // While waiting, including after a torpedo, each pass announces this
                        // server as disabled.
                        DynoServerPing.Ping(PingType.disabledDynoServer, DynoServer.getDynoServerIPAddressString());
                        
                        timeout += 500;
						
						// poll the udp for requests
                        if (timeout > dynoSeverRunTimeout)
                        {
                            timeout = 0;

							// poll to see if other activity
                            if (dynoServerPingHandler.networkIsQuite() == true)
                            {
                                // Enabling resets the wait to its 2 s minimum and starts
                                // DynoServerCore, which opens the discovery listeners.
                                dynoServerMode = DynoServerModeStates.DynoServer_Enabled;
                                dynoSeverRunTimeout = (2 * 1000);

								// when available, startup
                                DynoServerCore.start();
                            }
                            // pings for activity, reduce spacing
                            else if (dynoSeverRunTimeout > (2 * 1000))
                            {
                                // When the network is busy, the wait shrinks by 500 ms per failed
                                // check but never drops below 2000. After a torpedo it steps
                                // 20000, 19500, 19000 and so on, so checks come gradually sooner.
                                dynoSeverRunTimeout = dynoSeverRunTimeout - (500);
                                if (dynoSeverRunTimeout < (2 * 1000))
                                    dynoSeverRunTimeout = (2 * 1000);
                            }
                        }
                        break;

                    case DynoServerModeStates.DynoServer_Enabled:
                        DynoServerPing.Ping(PingType.enabledDynoServer, DynoServer.getDynoServerIPAddressString());

                        // The handler's answer becomes the new mode; an Enabled answer leaves the
                        // core running, and pinging continues on the next pass.
                        dynoServerMode = dynoServerPingHandler.requestToDisableDynoServer();
                        switch (dynoServerMode)
                        {
                            case DynoServerModeStates.DynoServer_Disabled:
                                timeout = 0;
                                dynoSeverRunTimeout = (2 * 1000);
                                DynoServerCore.stop();
                                break;

                            case DynoServerModeStates.DynoServer_Torpedoed:
                                timeout = 0;
                                // A torpedo sets a 20000 ms wait, ten times the 2000 used after a
                                // plain disable. The first quiet check then comes on the 41st
                                // pass, about 20.5 s later.
                                dynoSeverRunTimeout = (2 * 10000);
                                DynoServerCore.stop();
                                break;
                        }
                        break;

                }

                // The current wait is passed only so the report can show it.
                doPeriodicTasks(dynoSeverRunTimeout);

                System.Threading.Thread.Sleep(500);
            }           
            
            dynoServerPingHandler.stop();
            
            // Clean up
            if (dynoServerMode == DynoServerModeStates.DynoServer_Enabled)
            {
                // The core is stopped here only when the mode is Enabled; in Disabled or Torpedoed
                // it was already stopped when the mode changed.
                DynoServerCore.stop();
            }
            
			// Operation mode -> exit
            dynoServerMode = DynoServerModeStates.DynoServer_ShutDown;

			// write one last time before shutting it down
			timer_2sec = timer_2sec_TRIGGER;
			// With the counter preset to the trigger, the increment inside doPeriodicTasks passes
			// it, so a final report is written showing mode ShutDown and a run-timeout of 0.
			doPeriodicTasks(0);

			// Set last, after the ping handler, the core and the final report have finished.
			thread_DynoServer.ThreadStatus = ThreadControl.THREAD_STATUS.Terminated;
        }

        /// <summary>
        /// Counts calls and writes the status report only on every fourth one, then restarts the
        /// count at 0.
        /// </summary>
        private static void doPeriodicTasks(int runTimeTimeout)
        {
            try 
            {
                timer_2sec++;
                if (timer_2sec >= timer_2sec_TRIGGER)
                {
                    timer_2sec = 0;

                    uint serverRuntime = getDynoServerRuntime();

                    // Runtime in days is integer division of seconds by 86400; for example, 200000
                    // s shows as 2 days. The counter fields are read directly, without
                    // DynoServerCore's lock.
                    logger.TYPE_Report("DynoServer Report ->" + System.DateTime.Now.TimeOfDay + "\n\n"
                        + "Consumer count ......... = " + DynoServerCore.serverConnections_ConsumerCount + "\n"
                        + "Producer count ......... = " + DynoServerCore.serverConnections_ProducerCount + "\n"
                        
                        + "Registrations .......... = " + DynoServerCore.getNumberOfRegistrations() + "\n"
                        + "ServerConnections ...... = " + DynoServerCore.getServerConnectionCount() + "\n"
                        
                        + "\nServer version ......... = " + dynoServerVersion + "\n"
						+ "Server Mode is ......... = " + dynoServerMode.ToString() + "\n"
                        + "Server IPaddress ....... = " + getDynoServerIPAddressString() + "\n"
                        + "Server RunTimeout is ... = " + runTimeTimeout + "\n"
                        + "Server Runtime is ...... = " + serverRuntime + " -> " + (serverRuntime / 60 / 60 / 24) + " days\n"

                        + "\nEnabled Server IPaddress = " + DynoServerPing.getEnabledDynoServerIPAddressString());
                }
            }
            catch (Exception exp)
            {
                // A failure while building the report is logged and swallowed so the loop keeps
                // running. Commas in the exception text become hyphens because commas separate the
                // fields of these log lines.
                logger.TYPE_Error("doPeriodicTasks() failed.," + exp.ToString().Replace(',', '-'));
            }
        }
    }
}
