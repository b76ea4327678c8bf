/*
 * Base class for a Windows service that can also be driven from its own command line. DoMain
 * passes the first argument to ProcessArgs, which handles help, install, remove, start, end and
 * debug and sets the process exit code. No argument, or one it does not recognise, hands the
 * instance to ServiceBase.Run instead. The lifecycle overrides only write to the DDLogger created
 * in the constructor, leaving real work to derived classes. Debug calls OnStart and then maps
 * console keys to the pause, resume, hibernate and wakeup handlers, while install and remove go
 * through a TransactedInstaller built around the nested Installer class.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Collections;
using System.Reflection;
using System.Diagnostics;
using System.ServiceProcess;
using MiriTor.Utilities;

namespace MiriTor.Service
{
    /// <summary>
    /// DesignerCategory("Code") makes Visual Studio open the class in the code editor instead of
    /// the component designer.
    /// </summary>
    [DesignerCategory("Code")]
    public abstract class DDService : ServiceBase
    {
        public const string applicationCopyright = "Copyright(C) MiriTor 2008-2013";
        private const string eventLogName = "Application";
        /// <summary>
        /// Seconds passed to the start and stop helpers when those commands come from the command
        /// line.
        /// </summary>
        private const double defaultTimeout = 30.0;

        /// <summary>
        /// DoMain copies these into Environment.ExitCode: SUCCESS is 0 and the rest follow as 1 to
        /// 4 in declaration order.
        /// </summary>
        public enum EXITCODE : int
        {
            SUCCESS = 0,
            FAILURE,
            SERVICE_ALREADY_INSTALLED,
            SERVICE_NOT_INSTALLED,
            INVALID_NO_OF_ARGS
        };

        DDLogger log;
        private readonly string svcDescription;

        /// <summary>
        /// Paths and file names that derived classes must supply; of these, only LogFileName is
        /// read in this class.
        /// </summary>
        public abstract string DataPath { get; }
        public abstract string ServiceDataPath { get; }
        public abstract string LogPath { get; }
        public abstract string LogFileName { get; }
        public abstract string ReportFileName { get; }
        public abstract string ConfigFileName { get; }

        public DDLogger Log { get { return(log); } }
        public string ServiceDescription { get { return (svcDescription); } }

        /// <summary>
        /// Overridable so a derived service can install with its own Installer; DoUninstall uses
        /// the first overload and DoInstall the second.
        /// </summary>
        protected virtual Installer GetInstaller() { return (new Installer(ServiceName, ServiceDescription)); }
        protected virtual Installer GetInstaller(ServiceStartMode startMode) { return (new Installer(ServiceName, ServiceDescription, startMode)); }

        protected DDService(string name, string description)
            : base()
        {
            this.ServiceName = name;
            this.svcDescription = description;
            // Entries written through the service's EventLog, including the command errors below,
            // go to the Application log.
            EventLog.Log = eventLogName;
            // These flags make the service control manager deliver shutdown and power events and
            // refuse pause and continue; OnPause and OnContinue can still be reached from the
            // debug console.
            CanShutdown = true;
            CanHandlePowerEvent = true;
            CanPauseAndContinue = false;

            // LogFileName is abstract, so the derived override runs here before the derived
            // constructor body does, and it must not depend on fields that body sets. The log is
            // opened later, in OnStart.
            this.log = new DDLogger(this.LogFileName);
        }

        protected override void OnStart(string[] args)
        {
            // Overrides that log should call this base method first, since the log is opened only
            // here.
            log.Open();
            log.LogStatus("*** Service started ***");
        }

        protected override void OnStop()
        {
            log.LogStatus("*** Service stopped ***");
        }

        protected override void OnPause()
        {
            log.LogInfo("*** Service paused ***");
        }

        protected override void OnContinue()
        {
            log.LogInfo("*** Service continued ***");
        }

        /// <summary>
        /// Nothing here calls this except the debug console's H key. It routes into OnPowerEvent
        /// with Suspend so power handling can be exercised without a real suspend; OnWakeup does
        /// the same with ResumeSuspend.
        /// </summary>
        protected void OnHibernate()
        {
            log.LogInfo("*** Service Hibernating ***");
            OnPowerEvent(PowerBroadcastStatus.Suspend);
        }

        protected void OnWakeup()
        {
            log.LogInfo("*** Service Waking Up ***");
            OnPowerEvent(PowerBroadcastStatus.ResumeSuspend);
        }

        protected void OnDebug()
        {
            log.LogInfo("*** Service in Debug ***");
        }

        /// <summary>
        /// Returning true tells the service control manager the power event is accepted.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            log.LogInfo("*** Service Power Event : " + powerStatus.ToString() + " ***");
            return (true);
        }

        protected override void OnCustomCommand(int command)
        {
            log.LogInfo("*** Service Custom Command : " + command.ToString() + " ***");
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            log.LogInfo("*** Service Session Change : " + changeDescription.ToString() + " ***");
        }

        protected override void OnShutdown()
        {
            log.LogInfo("*** Service shutdown ***");
        }

        public string VersionMessage()
        {
            return ServiceDescription + ", version " + MiriTor.Utilities.ExeVersion.Get().ToString() + " - " + DDService.applicationCopyright + "\n";
        }

        protected virtual string HelpMessge()
        {
            return "Usage: " + ServiceName + " [option]\n"
                    + "  h | help | ?  => Displays this help.\n"
                    + "  i | install   => Installs " + ServiceName + " as a service.\n"
                    + "  r | remove    => Removes " + ServiceName + " service.\n"
                    + "  s | start     => Starts " + ServiceName + " service.\n"
                    + "  e | end       => Ends " + ServiceName + " service.\n";
        }

        private void ShowHelp()
        {
            string msg = "\n" + VersionMessage() + "\n" + HelpMessge() + "\n";
            Console.WriteLine(msg);
        }

        /// <summary>
        /// Returns true when the argument was handled and exitCode should be used; false makes
        /// DoMain run the service instead and discard exitCode.
        /// </summary>
        protected virtual bool ProcessArgs(string[] args, out EXITCODE exitCode)
        {
            if (args.Length == 0)
            {
                exitCode = EXITCODE.INVALID_NO_OF_ARGS;
                return (false);
            }

            // Only the first argument picks the command, compared in lower case, so 'Install' and
            // 'INSTALL' match too.
            string arg = args[0].ToLower();
            if (((arg == "help") || (arg == "h") || (arg == "?")))
            {
                ShowHelp();
                exitCode = EXITCODE.SUCCESS;
                return (true);
            }
            // The forced spellings take exactly the same path as the plain ones.
            if ((arg == "r") || (arg == "remove") || (arg == "fr") || (arg == "forceremove"))
            {
                exitCode = DoUninstall(DDService.defaultTimeout);
                return (true);
            }
            if ((arg == "i") || (arg == "install") || (arg == "fi") || (arg == "forceinstall"))
            {
                // Stays Manual unless a second argument picks a, m or d. For example, 'install a'
                // registers an Automatic service, and any other second argument keeps Manual.
                ServiceStartMode startMode = ServiceStartMode.Manual;
                if (args.Length > 1)
                {
                    switch(args[1].ToLower().Trim())
                    {
                        case "a": startMode = ServiceStartMode.Automatic; break;
                        case "m": startMode = ServiceStartMode.Manual; break;
                        case "d": startMode = ServiceStartMode.Disabled; break;
                        default: break; // use default
                    }
                }
                exitCode = DoInstall(startMode);
                return (true);
            }
            if ((arg == "start") || (arg == "s"))
            {
                exitCode = DoStart(DDService.defaultTimeout);
                return (true);
            }
            if ((arg == "end") || (arg == "stop") || (arg == "e"))
            {
                exitCode = DoStop(DDService.defaultTimeout);
                return (true);
            }
            if (arg == "debug")
            {
                // DebugRun blocks until Q is pressed, so the service logic runs in this console
                // rather than under the service control manager.
                DebugRun(args);
                exitCode = EXITCODE.SUCCESS;
                return (true);
            }
            exitCode = EXITCODE.FAILURE;
            return (false);
        }

        public void DoMain(string[] args)
        {
            EXITCODE exitCode;
            // ProcessArgs is called only with at least one argument, so an empty command line
            // always reaches ServiceBase.Run.
            if (((args.Length > 0)) && ProcessArgs(args, out exitCode))
            {
                System.Environment.ExitCode = (int)exitCode;
            }
            else
            {
                System.ServiceProcess.ServiceBase.Run(this);
            }
        }

        // Handle user input in a console when running in debug mode
        protected void DebugRun(string[] args)
        {
            bool moreInput = true;
            // The full argument list, including the word debug itself, is passed to OnStart.
            OnStart(args); // Start things up
            while (moreInput)
            {
                WriteToConsole(ConsoleColor.Yellow, "Enter either [Q]uit, [P]ause, [R]esume [H]ibernate, [W]akeup, [D]ebug : ");
                // Get the next key
                moreInput = HandleConsoleInput(Console.ReadKey());
            }
            // When the loop ends, both the stop and shutdown handlers run, in that order.
            OnStop();
            OnShutdown();
        }

        /// <summary>
        /// Choose from available options to interact with a service
        /// </summary>
        /// <param name="cki">The key pressed.</param>
        /// <returns>True if and only if more input is still needed.</returns>
        private bool HandleConsoleInput(ConsoleKeyInfo cki)
        {
            bool moreInput = true;
            // Shift is accepted so both upper and lower case letters work; any Ctrl or Alt
            // combination is rejected.
            if ((cki.Modifiers == 0) || (cki.Modifiers == ConsoleModifiers.Shift))
            {
                switch (cki.Key)
                {
                    case ConsoleKey.Q:
                        WriteToConsole(ConsoleColor.Red, "<-Quit");
                        moreInput = false; break;

                    case ConsoleKey.P:
                        WriteToConsole(ConsoleColor.Red, "<-Pause");
                        OnPause(); break;

                    case ConsoleKey.R:
                        WriteToConsole(ConsoleColor.Red, "<-Resume");
                        OnContinue(); break;

                    case ConsoleKey.H:
                        WriteToConsole(ConsoleColor.Red, "<-Hibernate");
                        OnHibernate(); break;

                    case ConsoleKey.W:
                        WriteToConsole(ConsoleColor.Red, "<-Wakeup");
                        OnWakeup(); break;

                    case ConsoleKey.D:
                        WriteToConsole(ConsoleColor.Red, "<-Debug");
                        OnDebug(); break;

                    default:
                        WriteToConsole(ConsoleColor.Red, "<-Did not understand that input, try again."); break;
                }
            }
            else
            {
                WriteToConsole(ConsoleColor.Red, "<-Did not understand that input, try again.");
            }
            return (moreInput);
        }

        /// <summary>
        /// Prints a message to the console.
        /// </summary>
        /// <param name="foregroundColor">The color to print the message in.</param>
        /// <param name="format">A String containing zero or more format items.</param>
        /// <param name="formatArguments">An Object array containing zero or more objects to format.</param>
        private static void WriteToConsole(ConsoleColor foregroundColor, string format, params object[] formatArguments)
        {
            // The previous colour is restored after writing so later console output keeps its
            // colour.
            ConsoleColor prevColor = Console.ForegroundColor;
            Console.ForegroundColor = foregroundColor;
            Console.WriteLine(format, formatArguments);
            Console.Out.Flush();
            Console.ForegroundColor = prevColor;
        }

        private EXITCODE DoStart(double secondsToWait)
        {
            ServiceController installedService = null;
            // A missing service is reported to the event log and the console with its own exit
            // code, separate from a failed start.
            if ( ! ServiceUtilities.FindInstalledService(ServiceName, ref installedService))
            {
                string msg = "Service " + ServiceName + " is not installed";
                EventLog.WriteEntry(msg, EventLogEntryType.Error);
                Console.WriteLine(msg);
                return (EXITCODE.SERVICE_NOT_INSTALLED);
            }
            try
            {
                // Exceptions from the start helper end in FAILURE, with their message in the event
                // log and on the console, rather than leaving the method.
                ServiceUtilities.StartServiceCtl(installedService, secondsToWait, EventLog);
            }
            catch (Exception ex)
            {
                string msg = "Service " + ServiceName + " failed to start: " + ex.Message;
                EventLog.WriteEntry(msg, EventLogEntryType.Error);
                Console.WriteLine(msg);
                return (EXITCODE.FAILURE);
            }
            Console.WriteLine("Service " + ServiceName + " started");
            return (EXITCODE.SUCCESS);
        }

        private EXITCODE DoStop(double secondsToWait)
        {
            ServiceController installedService = null;
            if ( ! ServiceUtilities.FindInstalledService(ServiceName, ref installedService))
            {
                string msg = "Service " + ServiceName + " is not installed";
                EventLog.WriteEntry(msg, EventLogEntryType.Error);
                Console.WriteLine(msg);
                return (EXITCODE.SERVICE_NOT_INSTALLED);
            }
            try
            {
                // Same pattern as DoStart: exceptions from the stop helper end in FAILURE.
                ServiceUtilities.StopServiceCtl(installedService, secondsToWait, EventLog);
            }
            catch (Exception ex)
            {
                string msg = "Service " + ServiceName + " failed to stop: " + ex.Message;
                EventLog.WriteEntry(msg, EventLogEntryType.Error);
                Console.WriteLine(msg);
                return (EXITCODE.FAILURE);
            }
            Console.WriteLine("Service " + ServiceName + " stopped");
            return (EXITCODE.SUCCESS);
        }

        /// <summary>
        /// Uninstalls current process as a Windows Service.
        /// </summary>
        /// <remarks>
        /// This code is loosely derived from http://support.microsoft.com/kb/314851.
        /// </remarks>
        private EXITCODE DoUninstall(double secondsToWait)
        {
            // All uninstall steps sit in one try, so a failure while finding, stopping or removing
            // the service ends in FAILURE with its message logged.
            System.Configuration.Install.TransactedInstaller ti = new System.Configuration.Install.TransactedInstaller();
            try
            {
                ServiceController installedService = null;
                if ( ! ServiceUtilities.FindInstalledService(ServiceName, ref installedService))
                {
                    string msg1 = "Service " + ServiceName + " is not installed";
                    EventLog.WriteEntry(msg1);
                    Console.WriteLine(msg1);
                    return (EXITCODE.SERVICE_NOT_INSTALLED);
                }
                // The installed service is stopped before its registration is removed, with a wait
                // of 60 and no event log for the helper to write to.
                ServiceUtilities.StopServiceCtl(installedService, 60, null);

                ti.Installers.Add(this.GetInstaller());

                // The assemblypath parameter points the installer at the running executable;
                // Install.log is the installer's log file name.
                string targetDir = Assembly.GetEntryAssembly().Location;
                string[] cmdline = { "/assemblypath=" + targetDir };
                ti.Context = new InstallContext("Install.log", cmdline);
                ti.Uninstall(null);
                Console.WriteLine("Service " + ServiceName + " uninstalled");
                return (EXITCODE.SUCCESS);
            }
            catch (Exception ex)
            {
                string msg2 = "Service " + ServiceName + " Uninstall threw Exception : " + ex.Message;
                EventLog.WriteEntry(msg2, EventLogEntryType.Error);
                Console.WriteLine(msg2);
                return (EXITCODE.FAILURE);
            }
        }

        /// <summary>
        /// Installs current process as a Windows Service with the given start mode.
        /// </summary>
        /// <remarks>
        /// This code is loosely derived from: http://msdn.microsoft.com/en-us/library/7esat97a(VS.80).aspx.
        /// </remarks>
        private EXITCODE DoInstall(ServiceStartMode startMode)
        {
            try
            {
                ServiceController installedService = null;
                // The lookup has its own try, so a failure there is reported as a Find error and
                // nothing is installed.
                if (ServiceUtilities.FindInstalledService(ServiceName, ref installedService))
                {
                    String msg1 = "Service : " + ServiceName + " is already installed";
                    EventLog.WriteEntry(msg1);
                    Console.WriteLine(msg1);
                    return (EXITCODE.SERVICE_ALREADY_INSTALLED);
                }
            }
            catch (Exception ex)
            {
                String msg2 = "Service " + ServiceName + " Find threw Exception : " + ex.Message;
                EventLog.WriteEntry(msg2, EventLogEntryType.Error);
                Console.WriteLine(msg2);
                return (EXITCODE.FAILURE);
            }

            // TransactedInstaller records state in savedState during Install and rolls the
            // installation back if any installer in it fails.
            Hashtable savedState = new Hashtable();
            System.Configuration.Install.TransactedInstaller ti = new System.Configuration.Install.TransactedInstaller();
            try
            {
                // The start mode chosen in ProcessArgs reaches the ServiceInstaller through
                // GetInstaller(startMode).
                ti.Installers.Add(this.GetInstaller(startMode));
                String targetDir = Assembly.GetEntryAssembly().Location;
                string[] cmdline = { "/assemblypath=" + targetDir };
                ti.Context = new InstallContext("Install.log", cmdline);
                ti.Install(savedState);
                Console.WriteLine("Service " + ServiceName + " Installed");
                return (EXITCODE.SUCCESS);
            }
            catch (Exception ex)
            {
                String msg = "Service " + ServiceName + " Install threw Exception : " + ex.Message;
                EventLog.WriteEntry(msg, EventLogEntryType.Error);
                Console.WriteLine(msg);
                return (EXITCODE.FAILURE);
            }
        }

        /// <summary>
        /// Adds nothing to the framework ServiceProcessInstaller; no account is set here.
        /// </summary>
        public class ServiceProcessInstaller : System.ServiceProcess.ServiceProcessInstaller
        {
            public ServiceProcessInstaller()
                : base()
            {
            }
        }

        public class ServiceInstaller : System.ServiceProcess.ServiceInstaller
        {
            public ServiceInstaller(string name, string description)
                : base()
            {
                this.ServiceName = name;
                // The display name is the service name, and the description is the text the system
                // shows for the service.
                this.DisplayName = name;
                this.Description = description;
            }
        }

        /// <summary>
        /// Bundles the process installer and the service installer, so one object can be added to a
        /// TransactedInstaller.
        /// </summary>
        public class Installer : System.Configuration.Install.Installer
        {
            protected ServiceInstaller serviceInstaller;
            protected ServiceProcessInstaller serviceProcessInstaller;
            protected readonly string name;

            public Installer(string name, string description, ServiceStartMode startMode)
                : base()
            {
                this.name = name;
                serviceInstaller = new ServiceInstaller(name, description);
                serviceInstaller.StartType = startMode;
                serviceProcessInstaller = new ServiceProcessInstaller();

                Installers.Add(serviceProcessInstaller);
                Installers.Add(serviceInstaller);
                // This context names the assembly that contains DDService, while DoInstall and
                // DoUninstall set the TransactedInstaller's context from the entry assembly.
                String targetDir = Assembly.GetExecutingAssembly().Location;
                string[] cmdline = { "/assemblypath=" + targetDir };
                Context = new System.Configuration.Install.InstallContext("Install.log", cmdline);
            }

            /// <summary>
            /// Defaults to Manual start, the same default ProcessArgs uses.
            /// </summary>
            public Installer(string name, string description)
                : this(name, description, ServiceStartMode.Manual)
            {
            }
        }
    }
}
