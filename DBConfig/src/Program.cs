/*
 * Starts the configuration tool: it loads registry settings, opens the log, opens the database,
 * then picks a form or the upgrade step from the command line. Registry errors appear only in a
 * message box, because the log is opened from those settings afterward. Later errors are both
 * logged and shown, and the log is closed in a finally block.
 */
using System;
using System.Windows.Forms;

using MiriTor.Utilities;

namespace DBConfig
{
    static class Program
    {
        static void ShowError(string message)
        {
            MessageBox.Show(message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }


        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Core core = new Core();
            try
            {
                // A false result means a required setting is missing; exceptions from the read,
                // such as a bed value that cannot be read, are shown the same way.
                if (!core.ReadRegistry())
                {
                    ShowError("Error reading registry settings");
                    return;
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                ShowError(msg);
                return;
            }

            core.OpenLog();
            core.LogStatus("Starting up");

            try
            {
                DoMain(core, args);
            }
            catch (Exception ex)
            {
                core.LogError(ex.Message);
                string msg = string.Format("DbConfig Error : {0}", ex.Message);
                ShowError(msg);
                return;
            }
            finally
            {
                // Also runs on the error return above, so shutdown is logged after a failure too.
                core.LogStatus("Shutting down");
                core.CloseLog();
            }
        }

        static void DoMain(Core core, string[] args)
        {
            try
            {
                // The failure is wrapped with context; Main then logs it and shows its message.
                core.OpenDatabase();
            }
            catch (Exception ex)
            {
                string errmsg = string.Format("Error opening database : {0}", ex.Message);
                throw new ApplicationException(errmsg, ex);
            }

            // No argument opens the ordinary edit form; an unrecognized first argument reaches the
            // same form at the end.
            if (args.Length == 0)
            {
                Application.Run(new DynoEditForm(core));
                return;
            }
            if (args[0] == "upgrade")
            {
                if (!Security.IsAdministrator)
                {
                    throw new ApplicationException("Upgrade must be run as administrator");
                }

                // "/s" must be exactly the second argument; silent mode suppresses the upgrade's
                // message boxes and ends the program afterward.
                bool bSilent = (args.Length > 1) && (args[1] == "/s");

                Upgrader upgrade = new Upgrader(core);
                upgrade.DoUpgrade(bSilent);

                // A non-silent upgrade does not return: since args[0] is "upgrade", the install
                // and edit checks fail and the edit form opens at the end.
                if (bSilent)
                {
                    return;
                }
            }
            if (args[0] == "install")
            {
                if (!Security.IsAdministrator)
                {
                    throw new ApplicationException("Install must be run as administrator");
                }

                Application.Run(new DynoCreateForm(core));
                return;
            }
            if (args[0] == "edit")
            {
                if (!Security.IsAdministrator)
                {
                    throw new ApplicationException("Edit must be run as administrator");
                }

                bool editBeds = false;
                if (args.Length > 1)
                {
                    DateTime parameterTime = DateTime.Now;
                    if (DateTime.TryParse(args[1], out parameterTime))
                    {
                        // Bed editing is enabled only when the second argument is a time within 30
                        // seconds of now, on either side; a value of 10:00:20 checked at 10:00:05
                        // differs by 15 seconds and enables it, while 10:01:00 differs by 55 and
                        // does not.
                        editBeds = (Math.Abs((DateTime.Now - parameterTime).TotalSeconds) < 30);
                    }
                }

                Application.Run(new DynoEditForm(core, editBeds));
                return;
            }

            Application.Run(new DynoEditForm(core));
        }
    }
}
