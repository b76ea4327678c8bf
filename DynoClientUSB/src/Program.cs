/*
 * Creates the service object and passes the command-line arguments to DoMain.
 */
using System.ServiceProcess;

namespace DynoClientUSB
{
    class Program
    {       
        static void Main(string[] args)
        {
            USBDynoClientService client = new USBDynoClientService();

            client.DoMain(args);
        }
    }
}
