/*
 * Holds one static object reference shared across the whole program.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Windows.Forms;

namespace Snapshot
{
	[StandardModule]
	internal sealed class SnapGlobals
	{
		/// <summary>
		/// Null until some caller assigns it.
		/// </summary>
		public static object WordApp;
	}
}
