/*
 * Hosts Core inside a DynoService and maps service lifecycle and power events onto Core.Start and
 * Core.Stop. An installer registers the service under the same name and description.
 */
using System.ServiceProcess;
using System.ComponentModel;
using MiriTor.Service;

namespace DynoClientUSB
{
    public class USBDynoClientService : DynoService
    {
        public static readonly string SERVICE_NAME = "DynoClientUSB";
        public static readonly string SERVICE_DESRIPTION = "Client interface for USB Dyno";

        readonly Core core;

        public USBDynoClientService()
            : base(SERVICE_NAME, SERVICE_DESRIPTION)
        {
            core = new Core(this);
        }

        protected override void OnStart(string[] args)
        {
            base.OnStart(args);


            // startupDelay comes from the base class, and a nonzero value defers the start through
            // a one-shot timer.
            core.Start(startupDelay);
        }

        protected override void OnStop()
        {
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
            // Acts only when the base handler returns true, though this override returns true in
            // every case.
            if (base.OnPowerEvent(powerStatus))
            {
                switch (powerStatus)
                {
                    case PowerBroadcastStatus.ResumeSuspend:

                        try
                        {
                            // On resume the log is reopened, ignoring any failure, before Core
                            // restarts after resumeDelay.
                            Log.Open();
                        }
                        catch
                        {
                        }

                        core.Start(resumeDelay);
                        break;

                    case PowerBroadcastStatus.Suspend:
                        core.Stop();
                        break;
                }
            }

            return true;
        }

    }


    [DesignerCategory("Code")]
    [System.ComponentModel.RunInstaller(true)]
    public class USBDynoClientService_Installer : DynoService.Installer
    {
        public USBDynoClientService_Installer() :
            base(USBDynoClientService.SERVICE_NAME, USBDynoClientService.SERVICE_DESRIPTION)
        {
        }
    }

}
