using System.Security.Principal;

namespace MiriTor.Utilities
{
	/// <summary>
	/// Rights of the user running the program.
	/// </summary>
	public static class Security
	{
		public static bool IsAdministrator
		{
			get
			{
				return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
			}
		}
	}
}
