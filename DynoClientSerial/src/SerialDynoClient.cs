using System.ComponentModel;
using System.ServiceProcess;

using MiriTor.Connection;
using MiriTor.Service;


namespace DynoClientSerial
{
    public class SerialDynoClient: DynoService
    {
        public  static readonly string  SERVICE_NAME= "DynoClientSerial";
        public  static readonly string  SERVICE_DESRIPTION= "Client interface for serial Dyno";

        readonly Core core;


        public SerialDynoClient(): base(SERVICE_NAME, SERVICE_DESRIPTION)
        {
            core= new Core(this);
        }


        protected override void OnStart(string[] args)
        {
            base.OnStart(args);

            core.Start(startupDelay);
        }

        protected override void OnStop()
        {
            core.Stop();
            base.OnStop();
        }

#if !__MonoCS__
        protected override void OnShutdown()
        {
            base.OnShutdown();

            core.Stop();
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            if (base.OnPowerEvent(powerStatus))
            {
                switch  (powerStatus)
                {
                    case PowerBroadcastStatus.Suspend:
                        core.Stop();
                        break;

                    case PowerBroadcastStatus.ResumeSuspend:
                        Log.Open();          // Service has been stopped so re-open log to allow the DelayedStart to log
                        core.Start(resumeDelay);
                        break;
                }
            }
            return true;
        }
#endif
    }


    [DesignerCategory("Code")]
    [RunInstaller(true)]
    public class DynoClientSerialService_Installer : DynoService.Installer
    {
        public DynoClientSerialService_Installer(): base(SerialDynoClient.SERVICE_NAME, SerialDynoClient.SERVICE_DESRIPTION)
        {
        }
    }
}
