/*
 * Runs the DynoServer thread as an installable service built on DDService. OnStart lets the base
 * class start up before the server thread is started, and OnStop asks the thread to end before the
 * base class shuts down. The path properties build the data, log, report and config file names
 * from CommandLine paths. The command-line words "torpedo" and "netstat" are checked before any
 * other arguments go to the base parser. The installer registers the service under
 * CommandLine.SERVICENAME with the same description.
 */
using System;
using System.ComponentModel;
using MiriTor.Service;

namespace DynoServer
{
    //================================================================================
    //
    // The DynoServer service: starts and stops the server thread
    //
    //================================================================================
    public class DynoService : DDService
    {
        public static readonly string SERVICE_DESCRIPTION = "Dyno Server";

        public DynoService() : base(CommandLine.SERVICENAME, SERVICE_DESCRIPTION)
        {
        }

        public override string DataPath { get { return CommandLine.GetDataBaseRootPath(); } }
        public override string ServiceDataPath { get { return CommandLine.GetDataProgramPath(); } }
        /// <summary>
        /// Logs live under ServiceDataPath, while the config file lives under DataPath's Common
        /// folder, so the two roots can differ; for example, the log file is ServiceDataPath +
        /// "\Logs\" + SERVICENAME + ".log".
        /// </summary>
        public override string LogPath { get { return ServiceDataPath + "\\Logs"; } }
        public override string LogFileName { get { return LogPath + "\\" + CommandLine.SERVICENAME + ".log"; } }
        public override string ReportFileName { get { return LogPath + "\\ReportLog.txt"; } }
        public override string ConfigFileName { get { return DataPath + "\\Common\\" + CommandLine.SERVICENAME + ".cfg"; } }

        protected override void OnStart(string[] args)
        {
            base.OnStart(args);
            DynoServer.start();
        }

        protected override void OnStop()
        {
            // stop() only sets a termination request, which the server thread sees on its next 500
            // ms pass, so this can return before the server has finished shutting down.
            DynoServer.stop();
            base.OnStop();
        }

        protected override string HelpMessge()
        {
            return base.HelpMessge()
                    + "  torpedo <address> => Makes the enabled server at <address> stand down.\n"
                    + "  netstat       => Lists the network adapters.\n";
        }

        /// <summary>
        /// The server's own words, then those of DDService.
        /// </summary>
        protected override bool ProcessArgs(string[] args, out EXITCODE exitCode)
        {
            // The word is matched without regard to case, and it needs an address after it;
            // "torpedo" on its own falls through to the base parser.
            if (args.Length > 1 && args[0].ToLower() == "torpedo")
            {
                CommandLine.Torpedo(args[1]);
                exitCode = EXITCODE.SUCCESS;
                return (true);
            }
            if (args.Length > 0 && args[0].ToLower() == "netstat")
            {
                CommandLine.NetStat();
                exitCode = EXITCODE.SUCCESS;
                return (true);
            }
            return base.ProcessArgs(args, out exitCode);
        }

        /// <summary>
        /// Overload for callers that only need to know whether the arguments were handled; the exit
        /// code is dropped.
        /// </summary>
        public bool ProcessArgs(string[] args)
        {
            EXITCODE exitCode;
            return ProcessArgs(args, out exitCode);
        }
    }

    [RunInstaller(true)]
    [DesignerCategory("Code")]
    public class DynoService_Installer : System.Configuration.Install.Installer
    {
        public DynoService_Installer()
        {
            Installers.Add(new System.ServiceProcess.ServiceProcessInstaller());
            classes.clsDynServiceInstaller serviceInstaller = new classes.clsDynServiceInstaller();
            serviceInstaller.ServiceName = CommandLine.SERVICENAME;
            serviceInstaller.Description = DynoService.SERVICE_DESCRIPTION;
            Installers.Add(serviceInstaller);
        }
    }
}
