using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace DynoConfigurator
{
    public partial class frmMain : Form
    {
        #region State shared by the frmMain pieces
        private clsWinSerialManager objManager;
        private clsConfiguration objConfig;
        private clsLogger objLogger;
        private clsCalibration objCali;
        private Cursor CurValue;
        private frmDyno frmDynoLogo;
        private frmDyno frmDynoLogoClose;
        private sSerialConfig objPSerial = new sSerialConfig();
        private DateTime dtClearMessageMarker = DateTime.Now;

        private DelegateMethod FrmMainMessageHandler;
        private EventMethod FrmMainRawEventHandler;
        private EventMethod FrmMainCaliEventHandler;
        private EventMethod FrmMainCustCaliEventHandler;

        private string strCurrentTabValue = "";
        private string strlblFtVersionNo = "";
        private string tagRawSelected = "";
        private int nDigitalLines;
        private int nAnalogLines;
        private int nTotalGridWidth;
        private int nTabOrigRawIndex;
        private bool[] bDigitalCard = new bool[2];
        private bool[] bAnalogCard = new bool[2];
        private const int MAX_DIGITAL_DISPLAY_LIMIT = 15;

        private bool bFrmClosing;
        private bool bFirmwareUpgrade;
        private bool bUpgradePerformed;
        private bool bFullSupport;
        private bool bShowall;
        private bool bClearStatusTxt;
        private bool bSetMessageClear;
        private bool bRefreshDigitalGrid;
        private bool bUpdateGridValue;
        private bool bLastSaveBtn;
        private bool bRawStarted;
        private bool bCalibrationStarted;
        private bool bCustVoltageLevelsStarted;
        private bool bStopRawMode;
        private bool bStopCaliMode;
        private bool bStopCustCaliMode;

        /// <summary>
        /// Every page of tabMain by its tag, so SetupMainPermissionWindow can put back what a user
        /// mode removed.
        /// </summary>
        private readonly Dictionary<string, TabPage> allMainTabs = new Dictionary<string, TabPage>();
        #endregion

        public frmMain(clsWinSerialManager manager, clsConfiguration config, clsLogger logger, frmDyno logo)
        {
            InitializeComponent();
            objManager = manager;
            objConfig = config;
            objLogger = logger;
            frmDynoLogo = logo;
            frmDynoLogoClose = new frmDyno();
            CurValue = Cursor;
            FrmMainMessageHandler = new DelegateMethod(MessageHandler);
            FrmMainRawEventHandler = new EventMethod(btnRawStartStop_Click);
            FrmMainCaliEventHandler = new EventMethod(btnCaliStartStop_Click);
            FrmMainCustCaliEventHandler = new EventMethod(btnCustCaliStartStop_Click);
            foreach (TabPage page in tabMain.TabPages)
                allMainTabs[page.Tag.ToString()] = page;
        }

        /// <summary>
        /// Shows what the start sequence learned about the dyno.
        /// </summary>
        private void PopulateDynoData()
        {
            if (strlblFtVersionNo != "")
                lblFtVersionNo.Text = strlblFtVersionNo;
            if (objManager.strPC104SerialNumber != "")
                lblDynoSerialNo.Text = objManager.strPC104SerialNumber;
        }

        /// <summary>
        /// Shows the tabs the current user mode inserts, in their original order, and none of the
        /// tabs it removes.
        /// </summary>
        private void SetupMainPermissionWindow()
        {
            string[] insert;
            switch (clsGlobalDefinitions.eCurrentUserMode)
            {
                case eMode.MODE_CUSTOMER: insert = strInsCustomerTabTags; break;
                case eMode.MODE_SERVICE: insert = strInsServiceTabTags; break;
                case eMode.MODE_SUPER: insert = strInsSuperTabTags; break;
                default: insert = strTabTags; break;
            }
            tabMain.TabPages.Clear();
            foreach (string tag in strOrigTabTags)
            {
                if (Array.IndexOf(insert, tag) >= 0 && allMainTabs.ContainsKey(tag))
                    tabMain.TabPages.Add(allMainTabs[tag]);
            }
        }

        /// <summary>
        /// True when the current user mode is at least the mode UserPerm requires for the function;
        /// a function UserPerm does not name is open to all.
        /// </summary>
        private bool PermissionCheck(WinConsoleFunctions function)
        {
            foreach (sUserPermission permission in clsGlobalDefinitions.UserPerm)
            {
                if (permission.eFunctType == function)
                    return clsGlobalDefinitions.eCurrentUserMode >= permission.eMinMode;
            }
            return true;
        }
    }

    /// <summary>
    /// A calibration grid: while bSelectionDisabled no cell can be selected, so loading values
    /// leaves no highlight; nMaxSelectionVal is the most cells a selection may hold otherwise.
    /// </summary>
    public class CalDataGridView : DataGridView
    {
        public bool bSelectionDisabled;
        public int nMaxSelectionVal;

        protected override void SetSelectedCellCore(int columnIndex, int rowIndex, bool selected)
        {
            if (selected && (bSelectionDisabled || (nMaxSelectionVal > 0 && SelectedCells.Count >= nMaxSelectionVal)))
                return;
            base.SetSelectedCellCore(columnIndex, rowIndex, selected);
        }

        /// <summary>
        /// The grids make whole rows read-only and then single cells writable. .NET then makes the
        /// row writable and its other cells read-only; Mono keeps the row read-only and refuses
        /// the edit, so the row is changed the .NET way here first.
        /// </summary>
        public override bool BeginEdit(bool selectAll)
        {
            DataGridViewCell cell = CurrentCell;
            if (cell != null && cell.OwningRow.ReadOnly && !cell.ReadOnly)
            {
                bool[] readOnly = cell.OwningRow.Cells.Cast<DataGridViewCell>().Select(c => c.ReadOnly).ToArray();
                cell.OwningRow.ReadOnly = false;
                foreach (DataGridViewCell other in cell.OwningRow.Cells)
                    other.ReadOnly = readOnly[other.ColumnIndex];
            }
            return base.BeginEdit(selectAll);
        }
    }

    public static class DataGridViewExtensions
    {
        /// <summary>
        /// The grid's own vertical scroll bar.
        /// </summary>
        public static ScrollBar GetVerticalScroll(this DataGridView grid)
        {
            return (ScrollBar)typeof(DataGridView).GetProperty("VerticalScrollBar", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(grid, null);
        }
    }
}
