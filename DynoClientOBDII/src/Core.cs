/*
 * Connects the OBDII device side to the server side. The constructor builds a DeviceManager and a
 * ServerManager, applies optional timeout settings from the service configuration and sets up a
 * periodic connection report. Start runs each manager's Run loop on its own background thread,
 * device first, then starts the report. Stop tears these down in reverse order (report, server,
 * device) and aborts any thread that has not finished within 250 ms. isRunning stops a second
 * Start, and the managers reach the logger, the configuration and each other's connections through
 * this object's properties.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MiriTor.Connection;
using MiriTor.DynoServer;
using MiriTor.OBD2;
using MiriTor.Utilities;

namespace DynoClientOBDII
{
   /// <summary>
   /// Encapsulate the client business logic
   ///</summary>
   internal class Core
   {
      private Thread servThread;
      private Thread deviceThread;

      private ServerManager serverManager;
      private DeviceManager deviceManager;
      private ConnectionReporter report = null;

      /// <summary>
      /// Holds the device and server connections. GetConnectionsCallback hands this same list
      /// object to the reporter each time it is asked.
      /// </summary>
      private List<IConnection> connectList = new List<IConnection>(2);

      private readonly Obd2ClientService parent;

      private bool isRunning = false;

      public Core(Obd2ClientService service)
      {
         parent = service;

         // Device manager -> handles interface to OBDII USB
         deviceManager = new DeviceManager(this);

         // Server connection manager -> handles communication with the server
         serverManager = new ServerManager(this);

         // val is shared by both lookups. FindDouble writes into it by reference, and a setting is
         // applied only when the key is found and the value is within range. For example,
         // Device_Reset_Time 2.5 seconds becomes 2500 ms, while 0 or 61 is rejected and the
         // connection keeps its existing resetTimeout.
         double val = 0;

         // Device reset & retry timeout parameters
         if (Parser.FindDouble(service.Config, "Device_Reset_Time", ref val) && (val >= 0.001) && (val <= 60))
            deviceManager.Connection.resetTimeout = (int)(val * 1000);

         // The retry time accepts 0.001 to 3600 seconds. For example, 90 becomes 90000 ms; 0.0005
         // is ignored.
         if (Parser.FindDouble(service.Config, "Device_Retry_Time", ref val) && (val >= 0.001) && (val <= 3600))
            deviceManager.Connection.retryTimeout = (int)(val * 1000);

         // Keep track of all active connections for our periodic report
         connectList.Add(deviceManager.Connection);
         connectList.Add(serverManager.Connection as IConnection);

         // Setup periodic report
         report = new ConnectionReporter(service.ReportFileName);
         // The reporter pulls its list of connections, its header and its footer through these
         // delegates instead of being handed the data.
         report.getConnections = GetConnectionsCallback;
         report.getHeader = GetHeaderCallback;
         report.getFooter = GetFooterCallback;
      }

      /// <summary>
      /// Handles delayed startup
      ///</summary>
      private void DelayedStart(object state)
      {
         // Runs on a timer thread. If a direct Start already ran during the delay, this call is
         // skipped, because a second Start would throw.
         if (!isRunning)
            Start();

         ((Timer)state).Dispose();  // Release delayed start timer
      }

      /// <summary>
      /// Delayed start
      ///</summary>
      public void Start(int delayMS)
      {
         Log.LogInfo(String.Format("Starting Service with delay {0:d}ms", delayMS));
         // With zero delay, Start runs at once on the caller's thread, so an "Already running"
         // exception reaches the caller. With a delay, a repeat start is skipped silently.
         if (delayMS == 0)
         {
            Start();
         }
         else
         {
            // The constructor that takes only a callback passes the timer itself as state, and
            // DelayedStart relies on this to dispose it. An Infinite period makes the timer fire
            // once.
            Timer TimerObject = new Timer(DelayedStart);
            TimerObject.Change(delayMS, Timeout.Infinite);
         }
      }

      public void Start()
      {
         // isRunning is set only at the end. If Initialise or a thread start throws, the flag
         // stays false.
         if (isRunning)
            throw new InvalidOperationException("Already running");

         deviceManager.Initialise();
         serverManager.Initialise();

         servThread = new Thread(new ThreadStart(ServThreadFunc));
         servThread.IsBackground = true;
         deviceThread = new Thread(new ThreadStart(Obd2ThreadFunc));
         deviceThread.IsBackground = true;

         // Start threads in correct order to avoid race condition.
         // DeviceManager should be instantiated before ServerManager.
         // Provided both are non-blocking on their start calls (should be)
         deviceThread.Start();
         servThread.Start();

         report.Start();

         isRunning = true;
      }

      public void Stop()
      {
         try
         {
            report.Stop();
         }
         catch { }  // report may not be running

         try
         {
            serverManager.Stop();

            // Stopping the manager first lets its Run call return. The thread then gets 250 ms to
            // finish before it is aborted.
            if (!servThread.Join(250))
            {
               Log.LogError("Server thread failed to stop !");
               servThread.Abort();
            }

            servThread = null;

            serverManager.Shutdown();
         }
         catch
         {
            // Reached if any step above throws, for example Join on a null thread when Start never
            // ran. The thread is aborted if it exists and the reference is cleared, so the device
            // teardown below still runs.
            if (servThread != null)
            {
               try
               {
                  servThread.Abort();
               }
               catch { }
            }

            servThread = null;
         }

         try
         {
            deviceManager.Stop();

            if (!deviceThread.Join(250))
            {
               Log.LogError("OBDII thread failed to stop !");
               deviceThread.Abort();
            }

            deviceThread = null;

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
               catch { }
            }

            deviceThread = null;
         }

         // Cleared even if teardown failed, so a later Start is allowed.
         isRunning = false;
      }

      ///<summary>
      /// Force a reset of the OBDII interface device
      ///</summary>
      public void Reset()
      {
         deviceManager.Reset();
      }

      public ProducerConnection ServerConnection { get { return serverManager.Connection; } }
      public DeviceConnection DeviceConnection { get { return deviceManager.Connection; } }

      public DDLogger Log { get { return parent.Log; } }
      public Dictionary<string, string> Config { get { return parent.Config; } }

      public string ConfigFileName { get { return parent.ConfigFileName; } }

      private List<IConnection> GetConnectionsCallback(object callbackData)
      {
         return connectList;
      }

      /// <summary>
      /// Builds a 50-character '=' rule, the title, the version, the current time and the interval
      /// in whole seconds (300.4 s prints "Timespan = 300 Seconds"), followed by a blank line.
      /// </summary>
      private List<string> GetHeaderCallback(object callbackData, TimeSpan interval)
      {
         List<string> list = new List<string>();

         list.Add(new string('=', 50));
         list.Add("OBDII Client");
         list.Add(parent.VersionMessage());
         list.Add(String.Format("{0:F}", DateTime.Now));
         list.Add(String.Format("Timespan = {0:f0} Seconds", interval.TotalSeconds));
         list.Add("");

         return list;
      }

      private List<string> GetFooterCallback(object callbackData, TimeSpan interval)
      {
         List<string> list = new List<string>();

         list.Add(new string('-', 50));

         return list;
      }

      /// <summary>
      /// Thread entry point. This Core object is passed through as callbackData.
      /// </summary>
      private void ServThreadFunc()
      {
         serverManager.Run(this);
      }

      private void Obd2ThreadFunc()
      {
         deviceManager.Run(this);
      }
   }
}
