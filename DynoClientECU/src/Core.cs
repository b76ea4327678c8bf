/*
 * Connects an ECU device to a dyno server. It builds a device manager and a server manager, each
 * owning one connection, and runs each manager's Run on its own background thread. A
 * ConnectionReporter writes the status of both connections to the service's report file, taking
 * the connection list, header and footer from callbacks here. Start can be put off with a one-shot
 * timer. Stop tears down the reporter, then the server, then the device. Both managers reach the
 * logger, the config and each other's connection through this class's properties.
 */
using MiriTor.Connection;
using MiriTor.Service;
using MiriTor.Utilities;
using System;
using System.Collections.Generic;
using System.Threading;

namespace DynoClientECU
{
    //#############################################################################################
    /// <summary>
    /// A state machine for the ECU device and server and a reporting thread
    /// </summary>
    class Core
    {
        // References
        Thread servThread;
        /// <summary>
        /// Created fresh on every Start and set to null by Stop, so each start gets a new thread.
        /// </summary>
        Thread deviceThread;
        ServerManager serverManager;
        DeviceManager deviceManager;
        ConnectionReporter report;

        /// <summary>
        /// Source of the logger, the config and the version text. It must be set before the
        /// managers are built.
        /// </summary>
        readonly EcuClientService parent;
        bool isRunning;
        List<IConnection> connectList = new List<IConnection>(2);
        //#############################################################################################
        public Core(EcuClientService service)
        {
            // Must come before the managers are built, because the DeviceManager constructor reads
            // client.Log, which goes through parent.
            parent = service;

            // Create the managers
            deviceManager = new DeviceManager(this);
            serverManager = new ServerManager(this);

            // Setting is in seconds; it stays 0 and is ignored when the key is absent or does not
            // parse.
            double dispInterval = 0; // look for optional retry period setting in config
            if (Parser.FindDouble(service.Config, "Device_Retry_Time", ref dispInterval))
            {
                // Only 1 ms to 1 hour is accepted; out-of-range values leave the connection's own
                // retryTimeout unchanged.
                if (dispInterval >= 0.001 && dispInterval <= 3600)
                {
                    // Seconds to whole milliseconds, truncated: 2.5 gives 2500, and 0.0015 gives
                    // 1.
                    deviceManager.Connection.retryTimeout = (int)(dispInterval * 1000);
                }
            }

            // Device first, then server. The reporter gets this same list through
            // GetConnectionsCallback.
            connectList.Add(deviceManager.Connection);
            connectList.Add(serverManager.Connection);
            // Set up the reporter
            report = new ConnectionReporter(service.ReportFileName);
            report.Append = false;
            // The reporter calls these delegates to gather what it writes; callbackData is not
            // used by any of them.
            report.getConnections = GetConnectionsCallback;
            report.getHeader = GetHeaderCallback;
            report.getFooter = GetFooterCallback;
        }
        //#############################################################################################
        void DelayedStart(object state)
        {
            // The timer fires on a thread-pool thread; the check avoids the "Already running"
            // exception if Start already ran another way. The state is the timer itself, as the
            // one-argument Timer constructor passes it.
            if (!isRunning)
                Start();
            (state as Timer).Dispose();
        }

        /// <summary>
        /// A delay of 0 starts on the calling thread. Any other value arms a one-shot timer whose
        /// period is Timeout.Infinite, so DelayedStart runs once after delayMS.
        /// </summary>
        public void Start(int delayMS)
        {
            if (delayMS == 0)
            {
                Start();
                return;
            }

            Timer timer = new Timer(DelayedStart);
            timer.Change(delayMS, Timeout.Infinite);
        }
        //#############################################################################################
        public void Start()
        {
            if (isRunning)
            {
                throw new InvalidOperationException("Already running");
            }
            // Initialise the managers
            deviceManager.Initialise();
            serverManager.Initialise();
            // Start the threads
            deviceThread = new Thread(EcuThreadFunc);
            // Background threads do not keep the process alive if Stop never joins them.
            deviceThread.IsBackground = true;

            servThread = new Thread(ServThreadFunc);
            servThread.IsBackground = true;
            deviceThread.Start();
            servThread.Start();
            // Start reporting
            report.Start();
            // Indicate we have started
            isRunning = true;
        }
        //#############################################################################################
        public void Stop()
        {
            // Stop the reporter thread
            try { report.Stop(); } catch { }
            // Stop the server thread
            try
            {
                // Stopping the connection is what lets Run return, so Join can succeed within 250
                // ms.
                serverManager.Stop();
                if (!servThread.Join(250))
                {
                    Log.LogError("Server thread failed to stop !");
                    // It didn't finish in time so abort the thread
                    servThread.Abort();
                }
                // If Stop runs before any Start, servThread is null and Join throws, so control
                // lands in the catch, which checks for null.
                servThread = null;
                // Discard the server manager
                serverManager.Shutdown();
            }
            catch 
            {
                // On any failure the thread is aborted if it exists, and Shutdown is skipped.
                if (servThread != null) { try { servThread.Abort(); } catch { } }
                servThread = null;
            }
            // Stop the device client
            try
            {
                deviceManager.Stop();
                if (!deviceThread.Join(250))
                {
                    Log.LogError("ECU Client thread failed to stop !");
                    // It didn't finish in time so abort the thread
                    deviceThread.Abort();
                }
                deviceThread = null;
                // Discard the device manager
                deviceManager.Shutdown();
            }
            catch 
            {
                // Same handling as the server block. isRunning is cleared below whether or not
                // either block failed.
                if (deviceThread != null) { try { deviceThread.Abort(); } catch { } }
                deviceThread = null;
            }
            // Indicate we have stopped
            isRunning = false;
        }
        //#############################################################################################
        public MiriTor.DynoServer.ProducerConnection ServerConnection { get => serverManager.Connection; }
        public MiriTor.ECU.DeviceConnection DeviceConnection { get => deviceManager.Connection; }
        public DDLogger Log { get => parent.Log; }
        public Dictionary<string, string> Config { get => parent.Config; }
        public string ConfigFileName { get => parent.ConfigFileName; }
        //#############################################################################################
        List<IConnection> GetConnectionsCallback(object callbackData)
        {
            // Returns the same list instance on every call, built once in the constructor.
            return connectList;
        }
        //-------------------------------------------------------------
        List<String> GetHeaderCallback(object callbackData, TimeSpan interval)
        {
            // Header has a line of 50 '=' characters, the title, the version, the current time in
            // the full date/time pattern, and the interval rounded to whole seconds (90.6 s gives
            // "Timespan = 91 Seconds"), then a blank line.
            List<String> report = new List<String>();

            report.Add(new string('=', 50));
            report.Add("ECU Client");
            report.Add(parent.VersionMessage());
            report.Add(string.Format("{0:F}", DateTime.Now));
            report.Add(string.Format("Timespan = {0:f0} Seconds", interval.TotalSeconds));
            report.Add("");
            return report;
        }
        //-------------------------------------------------------------
        List<String> GetFooterCallback(object callbackData, TimeSpan interval)
        {
            List<String> report = new List<String>();

            // The footer is a single line of 50 '-' characters closing each report block.
            report.Add(new string('-', 50));
            return report;
        }
        //#############################################################################################
        /// <summary>
        /// Threaded function to manage the server
        /// </summary>
        void ServThreadFunc()
        {
            // The server thread lasts as long as this Run call does.
            serverManager.Run(this);
        }
        //#############################################################################################
        /// <summary>
        /// Threaded function to manage the device
        /// </summary>
        void EcuThreadFunc()
        {
            // The device thread lasts as long as this Run call does.
            deviceManager.Run(this);
        }
    }
}
