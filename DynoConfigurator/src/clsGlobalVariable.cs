/*
 * Holds process-wide flags, a terminate request and a log-dump switch, plus sLogType, which
 * bundles a timestamp, category and message for one log entry.
 */
using System;

using System.Windows.Forms;

namespace DynoConfigurator
{
	internal static class clsGlobalVariable
	{
		static bool bTerminateProgram;
		public static bool TerminateProgram{ get{ return bTerminateProgram; } set{ bTerminateProgram = value; } }
		public static bool bLogDump;
	}

	public struct sLogType
	{
		public DateTime dtTimeStamp;
		public eLogType eCategory;
		public string strMsg;

		public sLogType(DateTime dt,eLogType eCat, string strData ) 
		{
			dtTimeStamp = dt;
			eCategory= eCat;
			strMsg = strData;
		}
	}
}
