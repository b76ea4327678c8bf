using System.ServiceProcess;
using MiriTor;
using MiriTor.Connection;
using MiriTor.IO;
using MiriTor.Serial;
using MiriTor.DynoServer;
using MiriTor.FuelFlow;
using MiriTor.Utilities;
using MiriTor.Service;

namespace DynoClientFUEL
{
	/// <summary>
	/// Windows service host that owns one Core and maps service start, stop, shutdown and power
	/// events onto it.
	/// </summary>
	public class FuelClientService : DynoService
	{
		// This name will be used by Windows to identify the service
		public static readonly string SERVICE_NAME = "DynoClientFUEL";
		public static readonly string SERVICE_DESRIPTION = "Client interface for Fuel Flow Meter";

		private readonly Core core;

		public FuelClientService()
            : base( SERVICE_NAME, SERVICE_DESRIPTION )
		{
			core = new Core(this);
		}
		protected override void OnStart(string[] args)
		{
			base.OnStart( args );
			// startupDelay comes from the base class; a nonzero value defers Core.Start onto a
			// timer so OnStart returns at once.
			core.Start( startupDelay );
		}
		protected override void OnStop()
		{
			// Core is stopped before the base class stops so the worker threads end while the base
			// services are still up.
			core.Stop();
			base.OnStop();
		}
		protected override void OnShutdown()
		{
			base.OnShutdown();
			core.Stop();
		}
        /// <summary>
        /// Called when the power status of the system changes. Used to manage program operation during suspend etc
        /// </summary>
        /// <param name="powerStatus">
        /// The power status to which the system is transitioning
        /// </param>
        /// <returns>
        /// true to grant the request to suspend operation; false to deny the 
        /// request, although we treat all the same.
        /// </returns>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            // When the base class declines the event, it is granted without touching Core.
            if (!base.OnPowerEvent(powerStatus))
                return true;
            switch (powerStatus)
            {
                case PowerBroadcastStatus.Suspend:
                    // Threads and connections are torn down before suspend so they restart cleanly
                    // on resume.
                    core.Stop();
                    break;
                case PowerBroadcastStatus.ResumeSuspend:
                    try
                    {
                        // The log is reopened after resume; any failure is swallowed so Core still
                        // restarts.
                        Log.Open();
                    }
                    catch
                    {
                    }
                    core.Start(resumeDelay);
                    break;
            }
            return true;
        }
	}
}
