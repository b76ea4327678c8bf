/*
 * Core bridges a serial dyno and the dyno server by running two connection loops, each on its own
 * background thread. Start initialises the device and server managers, which attach their
 * callbacks. It then starts the device thread, then the server thread, then a periodic connection
 * reporter. Stop undoes this in the order reporter, server, device, stopping each connection and
 * giving its thread 250 ms to exit before aborting it. The managers reach each other's
 * connections, the log and the configuration through Core's properties, so dyno packets reach the
 * server connection and server CAN data reaches the device.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using MiriTor.Connection;
using MiriTor.Service;



namespace DynoClientSerial
{
    class Core
    {
        /// <summary>
        /// Each thread blocks inside its manager's Run until that connection is stopped; Stop sets
        /// both back to null.
        /// </summary>
        Thread                  servThread, deviceThread;

        readonly DeviceManager  deviceManager;
        readonly ServerManager  serverManager;
        ConnectionReporter      report;
        readonly SerialDynoClient    parent;

        bool                    isRunning;

        /// <summary>
        /// Holds the device connection first and the server connection second, and is handed to the
        /// reporter as is.
        /// </summary>
        List<IConnection>       connectList= new List<IConnection>(2);

        /// <summary>
        /// Set at construction, not in Start, so the reported run time keeps counting across Stop
        /// and a later Start.
        /// </summary>
        DateTime                startTime= DateTime.Now;


        public Core(SerialDynoClient service)
        {
            // Must be assigned before the managers are built, because their constructors read Log,
            // which goes through parent.
            parent= service;

            deviceManager= new DeviceManager(this);
            serverManager= new ServerManager(this);
            connectList.Add(deviceManager.Connection);
            connectList.Add(serverManager.Connection);

            report= new ConnectionReporter(service.ReportFileName);
            report.getConnections = GetConnectionsCallback;
            report.getHeader =      GetHeaderCallback;
            report.getFooter =      GetFooterCallback;
        }

        /// <summary>
        /// Runs once on a thread-pool timer thread. It skips starting if something already started
        /// Core during the delay, then disposes the timer it was given.
        /// </summary>
        void DelayedStart(object state)
        {
            if (!isRunning)
                Start();
            (state as Timer).Dispose();
        }

        public void Start(int delayMS)
        {
            // A zero delay starts synchronously, so a second start throws to the caller here,
            // whereas the delayed path skips it silently.
            if (delayMS == 0)
            {
                Start();
                return;
            }
            // The single-argument Timer constructor passes the timer itself as the callback state,
            // which is how DelayedStart can dispose it. An infinite period makes it fire only
            // once.
            Timer timer = new Timer(DelayedStart);
            timer.Change(delayMS, Timeout.Infinite);
        }

        public void Start()
        {
            if (isRunning)  throw new InvalidOperationException("Already running");

            // Initialise attaches the connection callbacks, so it has to run before either thread
            // enters its Run loop.
            deviceManager.Initialise();
            serverManager.Initialise();

            deviceThread= new Thread(DynoThreadFunc);
            deviceThread.IsBackground= true;
            servThread= new Thread(ServThreadFunc);
            servThread.IsBackground= true;

            deviceThread.Start();
            servThread.Start();

            report.Start();

            // Set only after everything has started, so an exception above leaves Core marked as
            // not running.
            isRunning= true;
        }

        public void Stop()
        {
            try
            {
                // A reporter failure is ignored so that the connections are still shut down.
                report.Stop();
            }
            catch 
            {
            }

            try 
            {
                // Stopping the connection is what makes the server thread's Run return, so the 250
                // ms Join can succeed.
                serverManager.Stop();
                if (!servThread.Join(250))
                {
                    Log.LogError("Server thread failed to stop !");
                    servThread.Abort();
                }
                servThread= null;

                serverManager.Shutdown();
            }
            catch 
            {
                // Any failure in the block above ends with the thread aborted if it is still
                // referenced, and the field cleared.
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
                servThread= null;
            }

            try 
            {
                deviceManager.Stop();
                if (!deviceThread.Join(250))
                {
                    Log.LogError("Client thread failed to stop !");
                    deviceThread.Abort();
                }
                deviceThread= null;
            
                deviceManager.Shutdown();
            }
            catch
            {
                if (deviceThread != null)
                {
                    try 
                    {
                        deviceThread.Abort();
                    }
                    catch 
                    {
                    }
                }
                deviceThread= null;
            }
            isRunning= false;
        }


        public MiriTor.DynoServer.ProducerConnection   ServerConnection { get { return serverManager.Connection; } }
        public MiriTor.SerialDyno.DeviceConnection DynoConnection    { get { return deviceManager.Connection; } }
        public MiriTor.Utilities.DDLogger                    Log              { get { return parent.Log; } }
        public Dictionary<string,string>                   Config           { get { return parent.Config; } }
        public string                                      ConfigFileName   { get { return parent.ConfigFileName; } }


        List<IConnection> GetConnectionsCallback(object callbackData)
        {
            return connectList;
        }

        /// <summary>
        /// With a 60 s interval and Core built an hour ago, the fifth line reads "Timespan = 60
        /// Seconds;  Run Time  = 3600".
        /// </summary>
        List<string> GetHeaderCallback(object callbackData, TimeSpan interval)
        {
            List<string> list= new List<string>();
            list.Add(new string('=', 50));
            list.Add("Serial Dyno Client");
            list.Add(parent.VersionMessage());
            list.Add(string.Format("{0:F}", DateTime.Now));
            list.Add(string.Format("Timespan = {0:f0} Seconds;  Run Time  = {1:f0}", interval.TotalSeconds, (DateTime.Now - startTime).TotalSeconds));
            list.Add("");
            return list;
        }

        List<string> GetFooterCallback(object callbackData, TimeSpan interval)
        {
            List<string> list= new List<string>();
            list.Add(new string('-', 50));
            return list;
        }


        void ServThreadFunc()
        {
            // Core is passed as the callback data that the connection hands back to every
            // callback.
            serverManager.Run(this);
        }

        void DynoThreadFunc()
        {
            deviceManager.Run(this);
        }
    }
}
