/*
 * Command-line entry point: takes a directory as the first argument, prints help for none, ? or
 * help, checks that the directory exists, then runs Converter.ConvertFiles and prints the message
 * of any exception it throws.
 */
using System;

namespace RunFileConverter
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[]args)
        {
            if (args.Length == 0 || args[0] == "?" || args[0] == "help")
            {
                Console.WriteLine("RunFileConverter : converts any 2WD runs in the supplied directory to 4wd");
                PrintUsage();
                return;
            }

            // Any arguments after the first are ignored.
            string dir = args[0];

            if (string.IsNullOrEmpty(dir))
            {
                Console.WriteLine("Error: No directory supplied");
                PrintUsage();
                return;
            }
            
            if (!System.IO.Directory.Exists(dir))
            {
                Console.WriteLine(string.Format("Error: directory '{0}' not found", dir));
                PrintUsage();
                return;
            }

            try
            {
                var c = new Converter();
                c.ConvertFiles(dir);
            }
            catch (Exception ex)
            {
                // An exception reaching here stops conversion of any files not yet processed in
                // the directory.
                Console.WriteLine(string.Format("Error: {0}",ex.Message));
            }
        }


        // Print usage
        static void PrintUsage()
        {
            Console.WriteLine("\nUsage : RunFileConverter directory");
        }
    }
}
