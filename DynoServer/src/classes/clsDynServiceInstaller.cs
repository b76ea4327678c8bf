/*
 * Runs the base service installation and catches any exception it throws, so it does not
 * propagate.
 */
using System.ServiceProcess;

namespace DynoServer.classes
{
	class clsDynServiceInstaller:ServiceInstaller
	{
		public override void Install(System.Collections.IDictionary stateSaver)
		{
			try
			{
				base.Install(stateSaver);
			}
			catch (System.Exception Ex)
			{
				string Msg = Ex.Message;
			}
		}
	}
}
