/*
 * Entry point: builds the service and passes the command-line arguments to DoMain.
 */
using System.ServiceProcess;

namespace DynoClientWSTN
{
    class Program
    {
        static void Main(string[] args)
        {
            WeatherClientService service = new WeatherClientService();
            service.DoMain(args);
        }
    }
}
