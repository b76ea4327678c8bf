/*
 * Entry point: creates the fuel client service and passes the command-line arguments to its
 * DoMain.
 */
using System.ServiceProcess;
using MiriTor.IO;
using MiriTor.Utilities;
using MiriTor.Service;

namespace DynoClientFUEL
{
	class Program
	{
		static void Main( string[] args )
		{
            var service = new FuelClientService();
            service.DoMain( args );
		}
	}
}
