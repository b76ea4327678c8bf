/*
 * Lets installer tools register the service, passing its name and description to the shared
 * DynoService installer base.
 */
using System.ComponentModel;
using System.ServiceProcess;
using MiriTor.Service;

namespace DynoClientFUEL
{
	[DesignerCategory( "Code" )]
	[RunInstaller( true )]
	public class FuelClientService_Installer : DynoService.Installer
	{
		public FuelClientService_Installer()
			: base( FuelClientService.SERVICE_NAME, FuelClientService.SERVICE_DESRIPTION )
		{
		}
	}
}
