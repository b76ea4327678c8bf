/*
 * Windows service wrapper around one Core. It starts Core when the service starts and when the
 * system resumes from suspend, using the startupDelay and resumeDelay fields. It stops Core on
 * service stop, system shutdown and suspend. The installer class passes the same name and
 * description to the base installer, so installation and the running service agree.
 */
using System.ComponentModel;
using System.ServiceProcess;
using MiriTor.Service;

namespace DynoClientECU
{
	#region Derive the DynoService class
	//###########################################################
	public class EcuClientService : DynoService
	{
		/// <summary>
		/// Shared with the installer so both register under the same name.
		/// </summary>
		public static readonly string SERVICE_NAME = "DynoClientECU";
		public static readonly string SERVICE_DESRIPTION = "Client interface for ECU";
		//-----------------------------------------------------------
		readonly Core core;
		//#######################################################
		public EcuClientService() : base(SERVICE_NAME,SERVICE_DESRIPTION)
		{
            // The base constructor runs first, so Core can already read Log, Config and the report
            // file name.
            core = new Core(this);
        }
        //-------------------------------------------------------------
        protected override void OnStart(string[] args)
        {
            base.OnStart(args);
            // A startupDelay of 0 starts Core on this thread, and any other value starts it later
            // from a timer.
            core.Start(startupDelay);
        }
		//-------------------------------------------------------------
		protected override void OnStop()
		{
			// Core is stopped before the base OnStop, while OnShutdown below calls the base first.
			core.Stop();
			base.OnStop();
		}
        protected override void OnShutdown()
        {
            base.OnShutdown();
            core.Stop();
        }
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            if (base.OnPowerEvent(powerStatus))
            {
                switch (powerStatus)
                {
                    case PowerBroadcastStatus.ResumeSuspend:
                        // The log is reopened after resume, and any failure to reopen is ignored
                        // so Core still restarts.
                        try { Log.Open(); } catch { };
                        // If Core is still running when the timer fires, DelayedStart skips
                        // starting it again.
                        core.Start(resumeDelay);
                        break;
                    case PowerBroadcastStatus.Suspend:
                        core.Stop();
                        break;
                }
            }
            // Returns true whatever the base call returned; when the base returns false, the
            // status is simply not acted on.
            return true;
        }
    }
	#endregion

	#region Installer
	//###########################################################
	// Provide the ProjectInstaller class which allows 
	// the service to be installed by the Installutil.exe tool
	[RunInstaller(true)]
	[DesignerCategory("Code")]
	public class EcuClientService_Installer : DynoService.Installer
	{
        /// <summary>
        /// Uses the same name and description as the service itself.
        /// </summary>
        public EcuClientService_Installer() : base(EcuClientService.SERVICE_NAME, EcuClientService.SERVICE_DESRIPTION)
		{ }
	}
	#endregion
}
