using System.ServiceProcess;
using MiriTor.Service;
using MiriTor.OBD2;

namespace DynoClientOBDII
{
   /// <summary>
   /// Windows service for OBDII data acquisition
   /// </summary>
   public class Obd2ClientService : DynoService
   {
      /// <summary>
      /// Used by both the service and its installer, so the name and description registered at
      /// install match those at run time.
      /// </summary>
      public static readonly string SERVICE_NAME = "DynoClientOBDII";
      public static readonly string SERVICE_DESRIPTION = "Client interface for OBDII";

      private readonly Core core;

      /// <summary>
      /// Constructor
      /// </summary>
      public Obd2ClientService()
            : base(SERVICE_NAME, SERVICE_DESRIPTION)
      {
         core = new Core(this);
      }

      /// <summary>
      /// Start the application as a service
      /// </summary>
      /// <param name="args">Command-line parameters to the application.</param>
      protected override void OnStart(string[] args)
      {
         base.OnStart(args);

         // Start may be deferred by a timer, so OnStart returns before the managers are running.
         core.Start(startupDelay);
      }

      /// <summary>
      /// Response to request to stop the service.
      /// </summary>
      protected override void OnStop()
      {
         core.Stop();

         base.OnStop();
      }

      /// <summary>
      /// Called when the System is shutting down
      ///</summary>
      protected override void OnShutdown()
      {
         // Here the base handler runs before core.Stop, the reverse of OnStop.
         base.OnShutdown();

         core.Stop();
      }

      /// <summary>
      /// Called upon notification of a power event
      ///</summary>
      protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
      {
         if (base.OnPowerEvent(powerStatus))
         {
            switch (powerStatus)
            {
               case PowerBroadcastStatus.Suspend:
                  {
                     // Core.Stop also ends the threads, so resuming can call Start again without
                     // tripping the already-running check.
                     core.Stop();
                  }
                  break;
               case PowerBroadcastStatus.ResumeSuspend:
                  {
                     // The log is reopened before starting so messages written during the restart
                     // are recorded.
                     Log.Open();

                     core.Start(resumeDelay);
                  }
                  break;
            }
         }

         // Returns true whether or not the base handler accepted the event.
         return true;
      }
   }

   /// <summary>
   /// Installer for OBDII Service
   /// </summary>
   [System.ComponentModel.DesignerCategory("Code")]
   [System.ComponentModel.RunInstaller(true)]
   public class Obd2ClientService_Installer : DynoService.Installer
   {
      public Obd2ClientService_Installer()
            : base(Obd2ClientService.SERVICE_NAME, Obd2ClientService.SERVICE_DESRIPTION)
      {
      }
   }
}
