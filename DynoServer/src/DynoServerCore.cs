/*
 * Owns the connection state of an active server: one Discovery listener per port in
 * DynoServer.allocatedDiscoveryPorts, plus shared lists of Registration and ServerConnection
 * objects with consumer and producer counters. DynoServer calls start when it enables the server
 * and stop when it disables or shuts down. The core thread builds the lists and listeners in
 * openConnections, idles, and on stop tears everything down in closeConnections, leaving the lists
 * null. In between, callers add, remove and look up entries through the attach, detach and lookup
 * methods, each holding the lock object for its list. The open, close, attach, detach and lookup
 * methods log exceptions instead of throwing them.
 */
using System;
using System.Threading;
using System.Collections;

namespace DynoServer
{
    static class DynoServerCore
    {
        /// <summary>
        /// Used only by the core thread, in openConnections and closeConnections, so it has no
        /// lock.
        /// </summary>
        private static ArrayList discoveryPorts;
        private static volatile object registrationConnectionsLockHandle = new object();
        /// <summary>
        /// Null outside the window between openConnections and closeConnections; attach calls made
        /// then are logged as failures, and the counts report 0.
        /// </summary>
        private static volatile ArrayList registrationConnections;
        public static volatile object serverConnectionsLockHandle = new object();
        public static volatile ArrayList serverConnections;
        /// <summary>
        /// Changed only by attach and detach while holding serverConnectionsLockHandle. They are
        /// not reset by openConnections or closeConnections, so their values carry over from one
        /// enable to the next.
        /// </summary>
        public static volatile int serverConnections_ConsumerCount = 0;
        public static volatile int serverConnections_ProducerCount = 0;

        //================================================================================
        //
        // ArrayList handling
        //
        //================================================================================
        public static int getNumberOfRegistrations()
        {
            // Reads the count without taking registrationConnectionsLockHandle, which
            // getRegistrationCount does take; a null list, meaning the core is not running, gives
            // 0.
            if (registrationConnections == null)
                return 0;
            
            return registrationConnections.Count;
        }

        //================================================================================
        //
        // Discovery Thread Handling
        //
        //================================================================================
        static ThreadControl thread_DynoServerCore = new ThreadControl("DynoServerCore", coreThread);
        
        //================================================================================
        //
        // ThreadControl callback
        //
        //================================================================================

        public static void start()
        {
            // Only sets the status flag; coreThread sets Running itself when it begins.
            thread_DynoServerCore.ThreadStatus = ThreadControl.THREAD_STATUS.Start;
        }

        public static void stop()
        {
            thread_DynoServerCore.ThreadStatus = ThreadControl.THREAD_STATUS.RequestToTerminated;
        }
        
        /// <summary>
        /// The loop does no work of its own; it keeps the connections open, checking every 500 ms
        /// for a stop request, then closes them before marking Terminated.
        /// </summary>
        private static void coreThread()
        {
            thread_DynoServerCore.ThreadStatus = ThreadControl.THREAD_STATUS.Running;

            openConnections();

            while (thread_DynoServerCore.ThreadStatus != ThreadControl.THREAD_STATUS.RequestToTerminated)
            {
                Thread.Sleep(500);
            }

            closeConnections();
            
            thread_DynoServerCore.ThreadStatus = ThreadControl.THREAD_STATUS.Terminated;
        }
        
        
        private static void openConnections()
        {
            try 
            {
                // Each open builds new lists, so no entries from an earlier enable carry over;
                // only the counters do.
                discoveryPorts = new ArrayList();
                discoveryPorts.Clear();

                lock (registrationConnectionsLockHandle)
                {
                    registrationConnections = new ArrayList();
                    registrationConnections.Clear();
                }

                lock (serverConnectionsLockHandle)
                {
                    serverConnections = new ArrayList();
                    serverConnections.Clear();
                }
                
                // establish a well known proxy UDP connection to listen to the discovery message
                for (int iPort = 0; iPort < DynoServer.allocatedDiscoveryPorts.Length; iPort++)
                {
                    // All listeners are constructed before any is started, so a constructor
                    // exception is logged and no listener starts.
                    discoveryPorts.Add(new Discovery(DynoServer.allocatedDiscoveryPorts[iPort]));
                }
                
                foreach (Discovery discoveryPort in discoveryPorts)
                {
                    // If one startThread throws, the ports after it are not started, the error is
                    // logged, and those already started keep running.
                    discoveryPort.startThread();
                }
            }
            catch (Exception exp)
            {
                DynoServer.logger.TYPE_Error("openConnections() failed.," + exp.ToString().Replace(',', '-'));
            }
        }
        
        private static void closeConnections()
        {
            try 
            {
                // kill the UDP handling connections
                foreach (Discovery discoveryPort in discoveryPorts)
                {
                    discoveryPort.stopThread();
                }
                discoveryPorts.Clear();
                discoveryPorts = null;
                DynoServer.logger.TYPE_Debug("DiscoveryPorts Closed");

                lock (registrationConnectionsLockHandle)
                {
                    // kill the RegistrationConnections
                    if (registrationConnections.Count > 0)
                    {
                        DynoServer.logger.TYPE_Debug("RegistrationConnections Closing," + registrationConnections.Count + ",connections");
                        foreach (Registration registration in registrationConnections)
                        {
                            // Each registration is stopped while registrationConnectionsLockHandle
                            // is held, so attach and detach calls from other threads wait until
                            // the list has been cleared and set to null.
                            registration.stopThread();
                        }
                    }
                    registrationConnections.Clear();
                    registrationConnections = null;
                    DynoServer.logger.TYPE_Debug("RegistrationConnections Closed");
                }

                lock (serverConnectionsLockHandle)
                {
                    // kill the ServerConnections
                    if (getServerConnectionCount() > 0)
                    {
                        DynoServer.logger.TYPE_Debug("ServerConnections Closing," + getServerConnectionCount() + ",connections");
                        foreach (ServerConnection serverConnection in serverConnections)
                        {
                            serverConnection.stopThread();
                        }
                    }
                    serverConnections.Clear();
                    serverConnections = null;
                    DynoServer.logger.TYPE_Debug("ServerConnections Closed");
                }
            }
            catch (Exception exp)
            {
                DynoServer.logger.TYPE_Error("closeConnections() failed.," + exp.ToString().Replace(',', '-'));
            }
        }

        
        
        /// <summary>
        /// Adds a registration only if it is non-null, not already listed, and the list exists. A
        /// null, a duplicate, or a call while the core is stopped is logged as an error and
        /// ignored.
        /// </summary>
        public static void registrationConnectionAttach(Registration connectionToAttach)
        {
            try
            {
                lock (registrationConnectionsLockHandle)
                {
                    if ((connectionToAttach != null)
                        && (registrationConnections != null)
                        && (registrationConnections.Contains(connectionToAttach) == false))
                    {
                        registrationConnections.Add(connectionToAttach);
                    }
                    else
                    {
                        DynoServer.logger.TYPE_Error("registrationConnectionAttach() failed.");
                    }
                }
            }
            catch (Exception exp )
            {
                DynoServer.logger.TYPE_Error("registrationConnectionAttach() failed.," + exp.ToString().Replace(',', '-'));
            }
        }

        /// <summary>
        /// Does nothing while the list is null, that is, while the core is stopped; a null or
        /// unlisted registration is logged as an error.
        /// </summary>
        public static void registrationConnectionDetach(Registration connectionToDetach)
        {
            try
            {
                lock (registrationConnectionsLockHandle)
                {
                    if (registrationConnections != null)
                    {
                        if ((connectionToDetach != null) && (registrationConnections.Contains(connectionToDetach) == true))
                        {
                            registrationConnections.Remove(connectionToDetach);
                        }
                        else
                        {
                            DynoServer.logger.TYPE_Error("registrationConnectionDetach() failed.");
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                DynoServer.logger.TYPE_Error("registrationConnectionDetach() failed.," + exp.ToString().Replace(',', '-'));
            }
        }

        /// <summary>
        /// Adds the connection and increments the counter for its ConnectionType. An unknown type
        /// is still added but counted in neither counter, and is logged. Attaching one Consumer and
        /// two Producers gives counts of 1 and 2, and getServerConnectionCount returns 3.
        /// </summary>
        public static void serverConnectionAttach(ServerConnection connectionToAttach)
        {
            try
            {
                lock (serverConnectionsLockHandle)
                {
                    if ((connectionToAttach != null) 
                        && (serverConnections != null) 
                        && (serverConnections.Contains(connectionToAttach) == false))
                    {
                        serverConnections.Add(connectionToAttach);

                        switch (connectionToAttach.ConnectionType)
                        {
                            case DiscoveryData.ClientTypes.Consumer:
                                serverConnections_ConsumerCount++;
                                break;

                            case DiscoveryData.ClientTypes.Producer:
                                serverConnections_ProducerCount++;
                                break;

                            default:
                                DynoServer.logger.TYPE_Error("serverConnectionAttach() failed - Attaching unknown type.");
                                break;
                        }
                    }
                    else
                    {
                        DynoServer.logger.TYPE_Error("serverConnectionAttach() failed.");
                    }
                }
            }
            catch (Exception exp)
            {
                DynoServer.logger.TYPE_Error("serverConnectionAttach() failed.," + exp.ToString().Replace(',', '-'));
            }
        }

        /// <summary>
        /// Removes the connection if it is listed, then decrements the consumer or producer counter
        /// that matches its ConnectionType. A null argument is logged, and an unknown type is
        /// logged without changing either counter.
        /// </summary>
        public static void serverConnectionDetach(ServerConnection connectionToDetach)
        {
            try
            {
                lock (serverConnectionsLockHandle)
                {
                    if ((serverConnections != null) && (serverConnections.Contains(connectionToDetach) == true))
                    {
                        serverConnections.Remove(connectionToDetach);
                    }
                    
                    if (connectionToDetach != null)
                    {
                        switch (connectionToDetach.ConnectionType)
                        {
                            case DiscoveryData.ClientTypes.Consumer:
                                serverConnections_ConsumerCount--;
                                break;

                            case DiscoveryData.ClientTypes.Producer:
                                serverConnections_ProducerCount--;
                                break;

                            default:
                                DynoServer.logger.TYPE_Error("serverConnectionDetach() failed - Detaching unknown type.");
                                break;
                        }
                    }
                    else
                    {
                        DynoServer.logger.TYPE_Error("serverConnectionDetach() failed.");
                    }
                }
            }
            catch (Exception exp)
            {
                DynoServer.logger.TYPE_Error("serverConnectionDetach() failed.," + exp.ToString().Replace(',', '-'));
            }
        }

        /// <summary>
        /// Linear search that returns the first connection whose ConnectionHandle equals Handle;
        /// returning from inside the lock releases it. A null list or no match logs a status line
        /// and returns null, so callers must check the result.
        /// </summary>
        public static ServerConnection getConnectionFromHandle(ushort Handle)
        {
            try
            {
                lock (serverConnectionsLockHandle)
                {
                    if (serverConnections != null)
                    {
                        foreach (ServerConnection serverConnection in serverConnections)
                        {
                            if (serverConnection.ConnectionHandle == Handle)
                            {
                                return (serverConnection);
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                DynoServer.logger.TYPE_Error("getConnectionFromHandle(," + Handle + ",) failed.," + exp.ToString().Replace(',', '-'));
            }
            
            DynoServer.logger.TYPE_Status("getConnectionFromHandle(," + Handle + ",) was not found.");
            return (null);
        }

        /// <summary>
        /// Returns 0 both while the core is stopped and after a logged exception, so 0 does not by
        /// itself mean an empty list.
        /// </summary>
        public static int getServerConnectionCount()
        {
            try
            {
                lock (serverConnectionsLockHandle)
                {
                    if (serverConnections != null)
                    {
                        return (serverConnections.Count);
                    }
                }
            }
            catch (Exception exp)
            {
                DynoServer.logger.TYPE_Error("getServerConnectionCount() failed.," + exp.ToString().Replace(',', '-'));
            }
            return (0);
        }

        /// <summary>
        /// Same as getServerConnectionCount but for registrations, and unlike
        /// getNumberOfRegistrations it reads the count while holding the registration lock.
        /// </summary>
        public static int getRegistrationCount()
        {
            try
            {
                lock (registrationConnectionsLockHandle)
                {
                    if (registrationConnections != null)
                    {
                        return (registrationConnections.Count);
                    }
                }
            }
            catch (Exception exp)
            {
                DynoServer.logger.TYPE_Error("getRegistrationCount() failed.," + exp.ToString().Replace(',', '-'));
            }
            return (0);
        }
    }
}
