/*
 * Starts the configurator either as a Windows Forms GUI or as a command-line batch runner, and
 * reports the outcome through the process exit code. Main first takes a named mutex so that a
 * second copy stops at once. DoMain then checks dependencies, creates the directories and
 * configuration, and builds the logger and serial manager that both modes share. With no arguments
 * the two forms open; otherwise ProcessInputParameters checks the argument count, and
 * IsAcceptableCommand maps the command word onto a clsBatchProcessing call that writes the exit
 * code by reference.
 */
using System;
using System.Windows.Forms;
using System.ServiceProcess;
using System.IO;
using System.Diagnostics;
using System.Threading;
using DynoConfigurator;

namespace DynoConfigurator
{
    static class Program
    {
        //** Set up Mutex to prevent multiple instances of the program
        private static Mutex singleton = new Mutex(true, "DynoConfigurator");

        /// <summary>
        /// Used in both GUI and batch mode, so a setup failure before any argument is read still
        /// raises a dialog.
        /// </summary>
        private static void ShowFatalError(string message)
        {
            MessageBox.Show("Fatal error : " + message + "\r\nThis program will now close.", Application.ProductName,
                MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        [STAThread]
        static void Main(string[] args)
        {
            // ensure only one instance of the program is running
            if (!singleton.WaitOne(TimeSpan.Zero, true))
            {
                // Reached when another process holds the named mutex: the field initializer asked
                // for initial ownership, so in the first process WaitOne with a zero timeout
                // succeeds at once, while in a second process it returns false without blocking.
                ShowFatalError("The application is already running.");
                // Returns without setting Environment.ExitCode, so the process exits with its
                // default of 0.
                return;
            }

            try
            {
                DoMain(args); // do the real work here
            }
            catch (Exception e)
            {
                // Sets exit code 7 for anything thrown by setup, the GUI message loop or batch
                // processing that was not caught lower down.
                Environment.ExitCode = (int)eExitCodes.EXIT_GENERAL_FAILURE;
                ShowFatalError(e.Message);
            }
        }

        private static void DoMain(string[] args)
        {
            frmDyno frmConsole = null;
            clsConfiguration objConfig = new clsConfiguration();
            string strErrorMsg = "";
            // The three steps run in order and stop at the first failure through the short-circuit
            // ||, so strErrorMsg holds only that step's message; directory creation runs before
            // CreateConfig(false) and before the logger below is given the log directory.
            if (!objConfig.CheckDependencies(ref strErrorMsg) || !clsConfiguration.CreateDirectories(ref strErrorMsg) ||
                !clsConfiguration.CreateConfig(false, ref strErrorMsg))
            {
                Environment.ExitCode = (int)eExitCodes.EXIT_GENERAL_FAILURE;
                ShowFatalError(strErrorMsg);
                return;
            }

            // Built only after setup succeeds, and the same logger and serial manager instances
            // are handed to whichever mode runs.
            clsLogger objDynoLogger = new clsLogger(clsConfiguration.GetLogDirectory());

            clsWinSerialManager objSerialManager = new clsWinSerialManager(ref objDynoLogger);

            // No arguments selects GUI mode; any argument at all, even a mistyped first word,
            // takes the batch path, where the result becomes the exit code instead of being shown
            // in a window.
            if (args.Length == 0)
            {
                // Both settings are applied before any form is created, as WinForms requires for
                // SetCompatibleTextRenderingDefault.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // frmDyno is shown as a separate non-modal window first; Application.Run then
                // blocks on frmMain, which is handed the console form, until frmMain closes.
                frmConsole = new frmDyno();
                frmConsole.Show();
                frmConsole.Focus();
                Application.Run(new frmMain(objSerialManager, objConfig, objDynoLogger, frmConsole));
                frmConsole = null;
            }
            else
            {
                int iExitCode = 0;
                // Process Args in batch mode
                iExitCode = ProcessInputParameters(objSerialManager, objConfig, objDynoLogger, args);
                Environment.ExitCode = iExitCode;
            }
        }

        /// <summary>
        /// Checks the argument layout and returns an eExitCodes value as an int. For example,
        /// 'Batch' alone lowercases to 'batch' and returns 1, five arguments return 3, and 'batch
        /// testport COM3' has length 3, so its code comes from PerformBatchTestPort.
        /// </summary>
        private static int ProcessInputParameters(clsWinSerialManager manager, clsConfiguration config, clsLogger logger, string[] args)
        {
            eExitCodes eExitCode;

            //Correct argument must be passed
            if (args[0].ToLower() != "batch")
            {
                Console.WriteLine("First Argument must be 'batch'");
                eExitCode = eExitCodes.EXIT_COMMAND_SYNTAX;
                return (int)eExitCode;
            }
            if (args.Length == 1)
            {
                Console.WriteLine("Batch Processing requires an appropriate command");
                eExitCode = eExitCodes.EXIT_COMMAND_SYNTAX;
                return (int)eExitCode;
            }

            if (args.Length == 2 || args.Length == 3)
            {
                // Only the command word is lowercased; the third argument (a file, port or
                // version) is passed on with its original case.
                args[1] = args[1].ToLower();
                // If the chosen handler never assigns eExitCode, this value of 7 is what gets
                // returned.
                eExitCode = eExitCodes.EXIT_GENERAL_FAILURE;
                if (IsAcceptableCommand(manager, config, logger, args, ref eExitCode))
                {
                    return (int)eExitCode;
                }
                else
                {
                    // Any false return from IsAcceptableCommand is reported as 2.
                    eExitCode = eExitCodes.EXIT_UNKNOWNBATCHCOMMAND;
                    return (int)eExitCode;
                }
            }
            else
            {
                eExitCode = eExitCodes.EXIT_TOO_MANY_ARGS;
            }
            return (int)eExitCode;
        }

        /// <summary>
        /// Returns true when the command word matches a command for its argument count, leaving the
        /// outcome in eExitCode. A known word with the wrong count, such as 'putzip' without a
        /// file, falls through and returns false.
        /// </summary>
        private static bool IsAcceptableCommand(clsWinSerialManager manager, clsConfiguration config, clsLogger logger, string[] strCommand, ref eExitCodes eExitCode)
        {
            clsBatchProcessing batchProcessing = new clsBatchProcessing(manager, config, logger);
            try
            {
                // Length minus one counts the arguments after 'batch': one means a bare command,
                // two means a command with one parameter.
                if (strCommand.Length - 1 == 1)
                {
                    switch (strCommand[1])
                    {
                        case "getconfig":
                            batchProcessing.PerformBatchGetConfig(ref eExitCode);
                            return true;
                        case "getfullbackup":
                            batchProcessing.PerformBatchGetFullBackup(ref eExitCode);
                            return true;
                        case "getlogfiles":
                            batchProcessing.PerformBatchGetLogs(ref eExitCode);
                            return true;
                        case "testcomms":
                            batchProcessing.PerformBatchTestComms(ref eExitCode);
                            return true;
                        case "putfirmzip":
                            string zipfilepath = "";
                            bool foundFile = false;
                            // Fills zipfilepath by reference; only its file-name part is passed on
                            // below.
                            foundFile = batchProcessing.GetLatestAndSetUpFirmwareFile(ref zipfilepath);
                            if (!foundFile)
                            {
                                // Returns true with 301 so the caller keeps this specific code
                                // instead of replacing it with the unknown-command code.
                                eExitCode = eExitCodes.EXIT_FIRMFILE_DOESNOT_EXIST;
                                return true;
                            }
                            else
                            {
                                string zipfilename = Path.GetFileName(zipfilepath);
                                batchProcessing.PerformBatchFirmPutZip(zipfilename, ref eExitCode);
                                return true;
                            }
                        default:
                            break;
                    }
                }

                else if (strCommand.Length - 1 == 2)
                {
                    switch (strCommand[1])
                    {
                        case "putzip":
                            batchProcessing.PerformBatchPutZip(strCommand[2], ref eExitCode);
                            return true;
                        case "setcomport":
                            batchProcessing.SetComPortName(strCommand[2]);
                            // Success is set here because SetComPortName takes no exit-code
                            // argument.
                            eExitCode = eExitCodes.EXIT_SUCCESS;
                            return true;
                        case "testdynoversion":
                            batchProcessing.PerformBatchTestDynoVersionNo(strCommand[2], ref eExitCode);
                            return true;
                        case "testftversion":
                            batchProcessing.PerformBatchTestFtVersionNo(strCommand[2], ref eExitCode);
                            return true;
                        case "testport":
                            batchProcessing.PerformBatchTestPort(strCommand[2], ref eExitCode);
                            return true;
                        default:
                            break;
                    }
                }
            }
            catch (Exception exMessage)
            {
                string msg = exMessage.Message;
                // Catches failures thrown by any handler or by GetLatestAndSetUpFirmwareFile.
                eExitCode = eExitCodes.EXIT_GENERAL_FAILURE;
                return false;
            }
            return false;
        }
    }
}
