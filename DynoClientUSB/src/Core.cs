/*
 * Runs a USB dyno device link and a dyno server link, each on its own background thread, and feeds
 * both to a ConnectionReporter. The constructor builds the two managers, collects their
 * connections and wires the reporter's connection, header and footer callbacks. Start initialises
 * both managers, then starts the device thread, the server thread and the reporter. Stop undoes
 * these in the reverse order. The isRunning flag is shared by Start, the delayed-start timer and
 * Stop, and it blocks a second start.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using MiriTor.USBDyno;
using MiriTor.DynoServer;
using MiriTor.Utilities;
using MiriTor.Connection;


namespace DynoClientUSB
{
    sealed class Core
    {
        /// <summary>
        /// Holds the device connection, then the server connection. The reporter's getConnections
        /// callback returns this same list on every call.
        /// </summary>
        List<IConnection> connectList = new List<IConnection>(2);
        

        Thread servThread;
        Thread deviceThread;

        readonly DeviceManager deviceManager;
        readonly ServerManager serverManager;
        ConnectionReporter report;       
        readonly USBDynoClientService parent;

        bool isRunning;

        public Core(USBDynoClientService service)
        {
            parent = service;

       
            deviceManager = new DeviceManager(this);
            serverManager = new ServerManager(this);
           

            connectList.Add(deviceManager.Connection);
            connectList.Add(serverManager.Connection);
           

            report = new ConnectionReporter(service.ReportFileName);

            report.getConnections = GetConnectionsCallback;
            report.getHeader = GetHeaderCallback;
            report.getFooter = GetFooterCallback;
           
            
        }

        /// <summary>
        /// Timer callback for a delayed start, where state is the timer itself. It skips Start if
        /// the service has started in the meantime, so no exception is thrown, and then disposes
        /// the one-shot timer.
        /// </summary>
        private void DoStart(Object state)
        {
            if (!isRunning)
                Start();
            (state as Timer).Dispose();
        }

        /// <summary>
        /// A delay of 0 starts at once on the calling thread. Any other value schedules a single
        /// DoStart call after that many milliseconds, because the period is Timeout.Infinite. For
        /// example, 5000 runs DoStart once, five seconds later.
        /// </summary>
        public void Start(int delayMS)
        {
            if (delayMS == 0)
            {
                Start();
                return;
            }

            Timer t = new Timer(new TimerCallback(DoStart));
            t.Change(delayMS, Timeout.Infinite);
        }

        /// <summary>
        /// Throws if already running. Both managers are initialised before their threads start, and
        /// isRunning becomes true only after the reporter has started.
        /// </summary>
        public void Start()
        {
            if (isRunning)
                throw new InvalidOperationException("Already running");

            deviceManager.Initialise();
            serverManager.Initialise();
           

            deviceThread = new Thread(new ThreadStart(DynoThreadFunc));
            deviceThread.IsBackground = true;
          
            servThread = new Thread(new ThreadStart(ServThreadFunc));
            servThread.IsBackground = true;

            deviceThread.Start();
            servThread.Start();
            
            report.Start();

            isRunning = true;
        }

        public void Stop()
        {
            // Each stage has its own try, so a failure in one does not skip the others. Reporter
            // errors are ignored.
            try
            {
                report.Stop();
            }
            catch
            {
            }

            try
            {
                serverManager.Stop();

                // Gives the server thread 250 ms to leave Run after serverManager.Stop, then
                // aborts it. If Stop runs before any Start, servThread is null, so Join throws and
                // the catch clears the thread without calling Shutdown.
                if (servThread.Join(250) == false)
                {
                    Log.LogError("Server thread failed to stop !");
                    servThread.Abort();
                }

                servThread = null;

                serverManager.Shutdown();
            }
            catch
            {
                if (servThread != null)
                {
                    try
                    {
                        servThread.Abort();
                    }
                    catch
                    {

                    }
                }

                servThread = null;
            }

            try
            {
                deviceManager.Stop();

                if (deviceThread.Join(250) == false)
                {
                    Log.LogError("USB thread failed to stop !");
                    deviceThread.Abort();
                }

                deviceThread = null;

               deviceManager.Shutdown();
            }
            catch
            {
                if (deviceThread!= null)
                {
                    try
                    {
                        deviceThread.Abort();
                    }
                    catch
                    {

                    }
                }

                deviceThread = null;
            }
          
            isRunning = false;
        }

        public ProducerConnection ServerConnection
        {
            get { return serverManager.Connection; }
        }

        public DeviceConnection DynoConnection { get { return deviceManager.Connection; } }

        public DDLogger Log { get { return parent.Log; } }

        public Dictionary<string, string> Config { get { return parent.Config; } }

        public string ConfigFileName { get { return parent.ConfigFileName; } }

        private List<IConnection> GetConnectionsCallback(Object callbackData)
        {
            return connectList;
        }

        /// <summary>
        /// Builds the header for each report: a 50-character '=' rule, the title, the version, the
        /// current local time in full format, the interval in whole seconds and a blank line. For
        /// example, a 300 s interval gives "Timespan = 300 Seconds".
        /// </summary>
        private List<string> GetHeaderCallback(Object callbackData, TimeSpan interval)
        {
            List<string> lines = new List<string>();

            lines.Add(new string('=', 50));
            lines.Add("USB Dyno Client");
            lines.Add(parent.VersionMessage());
            lines.Add(string.Format("{0:F}", DateTime.Now));
            lines.Add(string.Format("Timespan = {0:f0} Seconds", interval.TotalSeconds));
            lines.Add("");

            return lines;
        }

        private List<string> GetFooterCallback(Object callbackData, TimeSpan interval)
        {
            List<string> lines = new List<string>();

            lines.Add(new string('-', 50));

            return lines;
        }

        private void ServThreadFunc()
        {
            serverManager.Run(this);

        }

        private void DynoThreadFunc()
        {           
            deviceManager.Run(this);
        }       
    }
}
