using System.Windows.Forms;
using System.IO.Ports;
using System.ServiceProcess;
using System.Security.Principal;


namespace DynoConfigurator
{
	public partial class frmMain: Form
	{
		/// <summary>
		/// Static, so a single flag is shared by every instance of the form.
		/// </summary>
		public static bool bApplicationTerminate = false;
		/// <summary>
		/// Static, so the count carries over for the life of the process rather than per window.
		/// </summary>
		private static int nLineCounter = 0;

		// Enumeration list to allow the creation of a string array of simple names
		static string[] strOrigTabTags = { "tabGeneral",		// 0
											"tabTransfer",
											"tabBackup",
											"tabRawData",
											"tabCalibration",
											"tabCustCalibration",
											"tabPort" };

		// Set default tab array
		static string[] strTabTags = { "tabGeneral", "tabTransfer", "tabCalibration", "tabPort" };


		//------------------------------------------------------
		// Set login tab information
		//------------------------------------------------------
		//  Insert tabs for Dyno Insight Account login
		static string[] strInsCustomerTabTags = { "tabBackup", "tabRawData", "tabCustCalibration" };

		//  Remove tabs for Normal  Account login
		static string[] strRemoveCustomerTabTags = { "tabGeneral", "tabTransfer", "tabCalibration", "tabPort" };

		//  Insert tabs for Service login
		static string[] strInsServiceTabTags = { "tabGeneral", "tabTransfer", "tabBackup", "tabRawData", "tabCalibration" };

		//  Remove tabs for Service login
		static string[] strRemoveServiceTabTags = { "tabCustCalibration", "tabPort" };

		//  Insert tabs for Super login
		static string[] strInsSuperTabTags = { "tabGeneral", "tabTransfer", "tabBackup", "tabRawData", "tabCalibration" };

		//  Remove tabs for Super login
		static string[] strRemoveSuperTabTags = { "tabCustCalibration", "tabPort" };
		//------------------------------------------------------

		/// <summary>
		/// The order must match the designer column order of dataGridCalAnalog, because column
		/// indexes are cast directly to this enum.
		/// </summary>
		private enum eAnalogGridColumns
		{
			/// <summary>
			/// Members carry no explicit values, so each column index is its position in the list:
			/// channel number is 0 and the checkbox is 9. Reordering or inserting a member shifts
			/// every later index.
			/// </summary>
			COLUMN_CHANNELNO,
			COLUMN_CHANNELNAME,
			COLUMN_VOLTAGE,
			COLUMN_RESULT,
			COLUMN_BTNZEROVOLTAGE,
			COLUMN_ZEROVOLTAGE,
			COLUMN_BTNHIGHVOLTAGE,
			COLUMN_HIGHVOLTAGE,
			COLUMN_HIGHVALUE,
			COLUMN_CHECKBOX
		};

		// Digial
		private enum eDigitalGridColumns
		{
			COLUMN_CHANNELNO,
			COLUMN_CHANNELNAME,
			COLUMN_DEFAULTONSETTING,
			COLUMN_CURRENTSTATUS
		};

		/// <summary>
		/// Bed number is column 0 and the checkbox column is 4, counted by position like the other
		/// grid enums.
		/// </summary>
		private enum eMechanicalGridColumn
		{
			COLUMN_BEDNO,
			COLUMN_BEDNAME,
			COLUMN_ROLLER_DIAMETER,
			COLUMN_NO_RETARDER_TEETH,
			COLUMN_CHECKBOX

		};

		/// <summary>
		/// This grid has no number column, so the channel name is column 0 and the checkbox is
		/// column 2.
		/// </summary>
		private enum eMiscGridColumns
		{
			COLUMN_CHANNELNAME,
			COLUMN_CHANNELVALUE,
			COLUMN_CHECKBOX
		}
	}
}
