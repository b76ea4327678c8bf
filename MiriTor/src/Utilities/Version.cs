using System;

namespace MiriTor.Utilities
{
	/// <summary>
	/// Retrieves the version info of the executing assembly
	/// </summary>
	public class ExeVersion
	{
		/// <summary>
		/// Returns the version of the assembly that contains this class, not of the program using
		/// it.
		/// </summary>
		public static Version Get()
		{
			return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
		}

	}

	/// <summary>
	/// Retrieves the version info of the entry assembly
	/// If the entry assembly is null then the calling assembly is used.
	/// </summary>
	public class ParentVersion
	{
		/// <summary>
		/// Prefers the entry assembly. That is null when called from unmanaged code, so the caller
		/// of this method is used instead.
		/// </summary>
		public static Version Get()
		{
            System.Reflection.Assembly userAssm = System.Reflection.Assembly.GetEntryAssembly();
            if (userAssm == null)
                userAssm = System.Reflection.Assembly.GetCallingAssembly();

			// Callers must handle a null result.
			if (userAssm != null)
				return userAssm.GetName().Version;
			return null;
		}

	}
}
