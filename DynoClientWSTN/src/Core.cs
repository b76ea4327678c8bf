/*
 * Ties the device side and the server side together. Core builds a DeviceManager and a
 * ServerManager and applies reset and retry times from the service configuration. On Start it
 * initialises both and runs each manager's Run on its own background thread. Stop reverses this:
 * it asks each manager to stop, waits briefly for its thread, then shuts the manager down. Both
 * connections also go to a ConnectionReporter writing to the service's report file, for which this
 * class supplies the header and footer lines.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MiriTor.Connection;
using MiriTor.Utilities;
using MiriTor.DynoServer;
using MiriTor.WeatherStation;
using MiriTor.Service;

namespace DynoClientWSTN
{
    internal class Core
    {
        private Thread servThread = null;
        private Thread deviceThread = null;
        private readonly ServerManager serverManager;
        private readonly DeviceManager deviceManager;
        private readonly ConnectionReporter report;
        private readonly WeatherClientService parent;
        private bool isRunning = false;

        /// <summary>
        /// Holds the device connection, then the server connection; the reporter gets this same
        /// list on every callback.
        /// </summary>
        private List<IConnection> connectList = new List<IConnection>(2);

        public Core(WeatherClientService service)
        {
            this.parent = service;
            this.deviceManager = new DeviceManager(this);
            this.serverManager = new ServerManager(this);

            double d = 0;

            // Device_Reset_Time is given in seconds and stored in milliseconds, so 2.5 becomes
            // 2500; a value outside 0.001 to 60, or a missing key, keeps the connection's own
            // default.
            if (Parser.FindDouble(service.Config, "Device_Reset_Time", ref d))
            {
                if (d >= 0.001 && d <= 60.0)
                {
                    this.deviceManager.Connection.resetTimeout = (int)(d * 1000);
                }
            }

            // Device_Retry_Time works the same way with an upper limit of 3600 seconds, so 90
            // becomes 90000 ms.
            if (Parser.FindDouble(service.Config, "Device_Retry_Time", ref d))
            {
                if (d >= 0.001 && d <= 3600)
                {
                    this.deviceManager.Connection.retryTimeout = (int)(d * 1000); ;
                }
            }
            connectList.Add(this.deviceManager.Connection);
            connectList.Add(this.serverManager.Connection);

            this.report = new ConnectionReporter(service.ReportFileName);
            this.report.getConnections = GetConnectionsCallback;
            this.report.getHeader = GetHeaderCallback;
            this.report.getFooter = GetFooterCallback;

        }

        /// <summary>
        /// The one-shot timer passes itself as state, so it disposes of itself; Core then starts
        /// unless it already runs.
        /// </summary>
        private void DelayedStart(Object state)
        {
            (state as Timer).Dispose();
            if (!this.isRunning)
            {
                this.Start();
            }
        }

        public void Start(Int32 delayMS)
        {
            // A delay of zero starts at once on the caller's thread, so a start failure reaches
            // the caller; any other delay arms a one-shot timer whose callback is DelayedStart.
            if (delayMS == 0)
            {
                this.Start();
                return;
            }
            Timer t = new Timer(DelayedStart);
            t.Change(delayMS, Timeout.Infinite);
        }

        public void Start()
        {
            if (this.isRunning)
            {
                throw new InvalidOperationException("Already running");
            }
            // Initialise assigns the connection callbacks, so it runs before the threads that call
            // each manager's Run.
            this.deviceManager.Initialise();
            this.serverManager.Initialise();
            this.deviceThread = new Thread(WeatherThreadFunc);
            this.deviceThread.IsBackground = true;
            this.servThread = new Thread(ServThreadFunc);
            this.servThread.IsBackground = true;
            this.deviceThread.Start();
            this.servThread.Start();
            this.report.Start();
            // The flag is set only after everything has started, so a throw part way through
            // leaves Core marked as not running.
            this.isRunning = true;
        }

        public void Stop()
        {
            try
            {
                // A failing report stop is ignored so the connections are still stopped.
                this.report.Stop();
            }
            catch { }
            try
            {
                this.serverManager.Stop();
                // After the connection is told to stop, the thread gets 250 ms to leave Run and is
                // aborted otherwise.
                if (!this.servThread.Join(250))
                {
                    this.Log.LogError("Server thread failed to stop !");
                    this.servThread.Abort();
                }
                this.servThread = null;
                this.serverManager.Shutdown();
            }
            catch
            {
                // Any failure above ends here: the thread is aborted if it still exists and is
                // cleared, and the device side below is still stopped.
                if (this.servThread != null)
                {
                    try
                    {
                        this.servThread.Abort();
                    }
                    catch { }
                }
                this.servThread = null;
            }
            try
            {
                // The device side follows the same stop, wait, abort and shutdown order; its
                // Shutdown disposes the weather timer created in Initialise.
                this.deviceManager.Stop();
                if (!this.deviceThread.Join(250))
                {
                    this.Log.LogError("WSTN thread failed to stop !");
                    this.deviceThread.Abort();
                }
                this.deviceThread = null;
                this.deviceManager.Shutdown();
            }
            catch
            {
                if (this.deviceThread != null)
                {
                    try
                    {
                        this.deviceThread.Abort();
                    }
                    catch { }
                }
                this.deviceThread = null;
            }
            this.isRunning = false;
        }

        public ProducerConnection ServerConnection { get { return this.serverManager.Connection; } }
        public DeviceConnection DeviceConnection { get { return this.deviceManager.Connection; } }
        public DDLogger Log { get { return this.parent.Log; } }
        public Dictionary<string, string> Config { get { return this.parent.Config; } }
        public string ConfigFileName { get { return this.parent.ConfigFileName; } }

        private List<IConnection> GetConnectionsCallback(object callbackData)
        {
            return this.connectList;
        }

        private List<string> GetHeaderCallback(object callbackData, TimeSpan interval)
        {
            // The header is a rule of 50 '=' characters, the title, the service version, the
            // current time in full date and time format, the interval in whole seconds, and a
            // blank line; an interval of 300.4 s prints as 'Timespan = 300 Seconds'.
            List<string> headerLines = new List<string>();
            headerLines.Add(new string('=', 50));
            headerLines.Add("Weather Station Client");
            headerLines.Add(this.parent.VersionMessage());
            headerLines.Add(string.Format("{0:F}", DateTime.Now));
            headerLines.Add(string.Format("Timespan = {0:f0} Seconds", interval.TotalSeconds));
            headerLines.Add("");
            return headerLines;
        }

        private List<string> GetFooterCallback(object callbackData, TimeSpan interval)
        {
            List<string> footerLines = new List<string>();
            footerLines.Add(new string('-', 50));
            return footerLines;
        }

        private void ServThreadFunc()
        {
            this.serverManager.Run(this);
        }

        private void WeatherThreadFunc()
        {
            this.deviceManager.Run(this);
        }
    }
}
