/*
 * Runs the weather station client as a Windows service: WeatherClientService owns one Core and
 * starts or stops it as the service starts, stops, shuts down, suspends or resumes. The installer
 * class registers the service under the same name and description.
 */
using System.ComponentModel;
using System.ServiceProcess;
using MiriTor.Service;

namespace DynoClientWSTN
{
    public class WeatherClientService : DynoService
    {
        public static readonly string SERVICE_NAME = "DynoClientWSTN";
        public static readonly string SERVICE_DESRIPTION = "Client interface for Weather Station";

        private readonly Core core;

        public WeatherClientService()
            : base(WeatherClientService.SERVICE_NAME, WeatherClientService.SERVICE_DESRIPTION)
        {
            this.core = new Core(this);
        }

        protected override void OnStart(string[] args)
        {
            base.OnStart(args);
            // Start is given startupDelay, so Core may start later on a timer instead of inline.
            core.Start(startupDelay);
        }

        protected override void OnStop()
        {
            this.core.Stop();
            base.OnStop();
        }

        protected override void OnShutdown()
        {
            base.OnShutdown();
            this.core.Stop();
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            // Suspend and resume are handled only when the base handler returns true; the method
            // itself returns true either way.
            if (base.OnPowerEvent(powerStatus))
            {
                switch (powerStatus)
                {
                    case PowerBroadcastStatus.Suspend:
                        this.core.Stop();
                        break;
                    case PowerBroadcastStatus.ResumeSuspend:
                        try
                        {
                            // The log is reopened after resume, before Core restarts; a failure
                            // here is ignored so the restart still happens.
                            this.Log.Open();
                        }
                        catch { }
                        core.Start(resumeDelay);
                        break;
                }
            }
            return true;
        }
    }

    [RunInstaller(true)]
    [DesignerCategory("Code")]
    public class WeatherClientService_Installer : DynoService.Installer
    {
        public WeatherClientService_Installer() : base(WeatherClientService.SERVICE_NAME, WeatherClientService.SERVICE_DESRIPTION) { }
    }

}
