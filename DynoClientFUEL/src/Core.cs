/*
 * Connects the fuel-flow device side and the dyno server side for the hosting service. The
 * constructor builds both managers and copies calibration and timing values from the service
 * configuration onto the device connection, but only those that pass a range check. It also hooks
 * a ConnectionReporter to both connections through three callbacks. Start initialises both
 * managers, runs each manager's Run loop on its own background thread and starts the reporter.
 * Stop tears these down in the order reporter, server, device, giving each thread 250 ms to exit
 * before aborting it. The isRunning flag is shared by Start, the timer-driven DelayedStart and
 * Stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MiriTor.Connection;
using MiriTor.IO;
using MiriTor.Serial;
using MiriTor.DynoServer;
using MiriTor.FuelFlow;
using MiriTor.Utilities;
using MiriTor.Service;


namespace DynoClientFUEL
{
    class Core
    {
		private Thread servThread = null;
		private Thread deviceThread = null;
		private ServerManager serverManager = null;
		private DeviceManager deviceManager = null;
		private ConnectionReporter report = null;
		private readonly FuelClientService parent;
		/// <summary>
		/// Set true only as the last step of Start and cleared at the end of Stop. If any step of
		/// Start throws, it stays false.
		/// </summary>
		private bool isRunning = false;

        /// <summary>
        /// Holds the device connection and then the server connection. The reporter gets this same
        /// list instance on every callback.
        /// </summary>
        private List<IConnection> connectList = new List<IConnection>(2);

        public Core( FuelClientService service )
        {
            parent = service;

            deviceManager = new DeviceManager( this );
            serverManager = new ServerManager( this );

            // Apply additional configuration to the module connections
            double value = 0.0;
            // A setting is applied only when Parser.FindDouble reports the key as found and the
            // value lies in range. A missing or out-of-range key leaves the connection's existing
            // value in place.
            bool state = false;

            if ( Parser.FindDouble( service.Config, "Device_Reset_Time", ref value ) == true )
            {
                if ((value >= (1.0/1000.0)) && (value <= 60.0))
                {
                    // Converts seconds to milliseconds, truncating toward zero: 2.5 becomes 2500
                    // and the minimum 0.001 becomes 1.
                    deviceManager.Connection.resetTimeout = (int)(value * 1000);
                }
            }
            if ( Parser.FindDouble( service.Config, "Device_Retry_Time", ref value ) == true )
            {
                if ((value >= (1.0/1000.0)) && (value <= (60.0*60.0)))
                {
                    // The allowed range here runs up to one hour, so 3600 seconds becomes
                    // 3,600,000 ms.
                    deviceManager.Connection.retryTimeout = (int)(value * 1000);
                }
            }

            if ( Parser.FindDouble( service.Config, "Fuel_Pressure_Zero_Point_V", ref value ) == true )
            {
                if ((value >= 0.0) && (value <= 65535.0))
                {
                    deviceManager.Connection.fuelPressureZeroPoint_V = (float)value;
                }
            }
            if ( Parser.FindDouble( service.Config, "Fuel_Pressure_High_Point_kPa", ref value ) == true )
            {
                if ((value >= 0.0) && (value <= 65535.0))
                {
                    deviceManager.Connection.fuelPressureHighPoint_kPa = (float)value;
                }
            }
            if ( Parser.FindDouble( service.Config, "Fuel_Pressure_High_Point_V", ref value ) == true )
            {
                if ((value >= 0.0) && (value <= 65535.0))
                {
                    deviceManager.Connection.fuelPressureHighPoint_V = (float)value;
                }
            }
            if ( Parser.FindDouble( service.Config, "Ethanol_Content_Zero_Point_Hz", ref value ) == true )
            {
                if ((value >= 0.0) && (value <= 65535.0))
                {
                    deviceManager.Connection.ethanolContentZeroPoint_Hz = (float)value;
                }
            }
            if ( Parser.FindDouble( service.Config, "Ethanol_Content_High_Point_Hz", ref value ) == true )
            {
                if ((value >= 0.0) && (value <= 65535.0))
                {
                    deviceManager.Connection.ethanolContentHighPoint_Hz = (float)value;
                }
            }
            if ( Parser.FindDouble( service.Config, "Ethanol_Content_High_Point_Percent", ref value ) == true )
            {
                if ((value >= 0.0) && (value <= 100.0))
                {
                    deviceManager.Connection.ethanolContentHighPointPercent = (float)value;
                }
            }
            if ( Parser.FindDouble( service.Config, "FFM1_Pulses_Per_Litre", ref value ) == true )
            {
                // Unlike the other calibration values, zero is rejected here; the value must be
                // strictly positive.
                if ((value > 0.0) && (value <= 65535.0))
                {
                    deviceManager.Connection.FFM1_PulsesPerLitre = (float)value;
                }
            }
            if ( Parser.FindDouble( service.Config, "FFM1_ADC_Rref_Ohms", ref value ) == true )
            {
                if ((value >= 0.0) && (value <= 65535.0))
                {
                    deviceManager.Connection.FFM1_ADC_Rref_Ohms = (float)value;
                }
            }
            if ( Parser.FindDouble( service.Config, "FFM2_Pulses_Per_Litre", ref value ) == true )
            {
                // Same strictly positive rule as for the first meter.
                if ((value > 0.0) && (value <= 65535.0))
                {
                    deviceManager.Connection.FFM2_PulsesPerLitre = (float)value;
                }
            }
            if ( Parser.FindDouble( service.Config, "FFM2_ADC_Rref_Ohms", ref value ) == true )
            {
                if ((value >= 0.0) && (value <= 65535.0))
                {
                    deviceManager.Connection.FFM2_ADC_Rref_Ohms = (float)value;
                }
            }
            if ( Parser.FindBool( service.Config, "EDM_EFI_Enabled", ref state ) == true )
            {
                // The boolean is copied whenever the key is found, with no further check.
                deviceManager.Connection.EDM_EFI_Enabled = state;
            }
            // Prepare the connection list & reporter for status callbacks
            connectList.Add( deviceManager.Connection );
            connectList.Add( serverManager.Connection );
            report = new ConnectionReporter( service.ReportFileName );
            // The reporter pulls its connections, header lines and footer lines through these
            // delegates whenever it writes a report.
            report.getConnections = GetConnectionsCallback;
            report.getHeader = GetHeaderCallback;
            report.getFooter = GetFooterCallback;
        }

        /// <summary>
        /// Runs as the timer callback. The Timer was built with the single-argument constructor, so
        /// the state argument is the timer itself, and the cast is valid. The isRunning check stops
        /// the callback from throwing if Start already ran during the delay. The timer disposes
        /// itself after its one firing.
        /// </summary>
        private void DelayedStart(object state)
        {
            if (!isRunning)
                Start();
            ((Timer)state).Dispose();
        }

        public void Start(int delayMS)
        {
            // A zero delay starts synchronously on the caller's thread, and no timer is created.
            if (delayMS == 0)
            {
                Start();
                return;
            }
            Timer tmr = new Timer(DelayedStart);
            // Fires once after delayMS milliseconds; the Infinite period means it never repeats.
            tmr.Change(delayMS, Timeout.Infinite);
        }

		public void Start()
		{
			if( isRunning )
				throw new InvalidOperationException( "Already running" );

            // Initialise runs before the threads start, so the connection callbacks are in place
            // before either Run loop begins.
            deviceManager.Initialise();
            serverManager.Initialise();

            // Both threads are background threads, so they do not keep the process alive on their
            // own.
            deviceThread = new Thread(new ThreadStart(this.FuelFlowThreadFunc));
            deviceThread.IsBackground = true;
			servThread = new Thread( new ThreadStart( this.ServThreadFunc ) );
			servThread.IsBackground = true;

			// Start the module threads going
			deviceThread.Start();
            servThread.Start();

            // Start the periodic connection status reporter
            report.Start();
            isRunning = true;
        }

        public void Stop()
        {
            // Each stage has its own try block, so a failure in one stage does not skip the stages
            // after it.
            try
            {
                // Stop the periodic connection status reporter
                report.Stop();
            }
            catch
            {
            }
			try
			{
                // Asks the server connection to stop, which lets the Run loop on servThread return
                // so the Join below can succeed.
                serverManager.Stop();

                if (!servThread.Join(250))
                {
                    Log.LogError("Server thread failed to stop !");
                    servThread.Abort();
                }
                servThread = null;
                // Shutdown is reached only after the thread has been joined or aborted without an
                // exception.
                serverManager.Shutdown();
            }
            catch
            {
                // If Stop runs before any Start, servThread is null. The Join then throws and this
                // handler only clears the field, skipping Shutdown.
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

                if( !deviceThread.Join( 250 ) )
                {
                    Log.LogError( "FUEL FLOW thread failed to stop !" );
                    deviceThread.Abort();
                }
                deviceThread = null;
                // As on the server side, Shutdown runs only when the stop-and-join sequence
                // completed without throwing.
                deviceManager.Shutdown();
            }
            catch
            {
                if( deviceThread != null )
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
			// Cleared whether or not the stages above failed, so a later Start is allowed.
			isRunning = false;
		}

		public ProducerConnection ServerConnection
		{
			get { return serverManager.Connection; }
		}

		public DeviceConnection DeviceConnection
		{
            get { return deviceManager.Connection; }
		}

		/// <summary>
		/// Log, Config and ConfigFileName are forwarded from the owning service, so the managers
		/// see the service's own instances.
		/// </summary>
		public DDLogger Log
		{
			get { return parent.Log; }
		}

		public Dictionary<string, string> Config
		{
			get { return parent.Config; }
		}

		public string ConfigFileName
		{
			get { return parent.ConfigFileName; }
		}

		///////////////////////////////////////////////////////////////////////////////////

		private List<IConnection> GetConnectionsCallback( object callbackData )
        {
            return connectList;
        }
        /// <summary>
        /// The header is a 50-character '=' rule, a title, the version text, the current time in
        /// the full date/time pattern, the interval in whole seconds and a blank line. A 300-second
        /// interval gives "Timespan = 300 Seconds".
        /// </summary>
        private List<string> GetHeaderCallback(object callbackData, TimeSpan interval)
        {
            var lines = new List<string>();

            lines.Add( new string( '=', 50 ) );
            lines.Add("Fuel Flow Client");
            lines.Add(parent.VersionMessage());
            lines.Add( string.Format( "{0:F}", DateTime.Now ) );
			lines.Add( string.Format( "Timespan = {0:f0} Seconds", interval.TotalSeconds ) );
			lines.Add( "" );
            return lines;
        }
        private List<string> GetFooterCallback(object callbackData, TimeSpan interval)
        {
            var lines = new List<string>();

            // The footer is a single 50-character dash rule.
            lines.Add( new string( '-', 50 ) );
            return lines;
        }

        private void ServThreadFunc()
		{
			// Blocks in the server manager's run loop. Passing this Core as callbackData is how it
			// reaches the connection handlers as their state argument.
			serverManager.Run( this );
		}
        private void FuelFlowThreadFunc()
        {
            deviceManager.Run( this );
        }
	}
}
