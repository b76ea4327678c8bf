/*
 * Defines four dialogs built on FrmMessageBase. Every button closes its dialog after its own
 * handler runs, and each dialog leaves its result in public fields that the caller reads after it
 * closes. Closing from the title bar runs no handler, so the fields keep their defaults (false,
 * NONE or MODE_NONE_SELECTED), which reads the same as Cancel.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DynoConfigurator
{
    /// <summary>
    /// Picks a file matching a pattern in a folder: bProceed, the folder (GetTransferDirectory) and
    /// strFileName tell the choice.
    /// </summary>
    public class FrmFileBrowser : FrmMessageBase
    {
        /// <summary>
        /// Stays false unless OK is pressed with a file selected.
        /// </summary>
        public bool bProceed = false;
        public string strFileName = "";
        private readonly TextBox txtDirectory;
        private readonly ListBox lstFiles;
        private readonly string pattern;

        public FrmFileBrowser(string pattern, bool newestFirst) : base("Select File")
        {
            this.pattern = pattern;
            ClientSize = new Size(460, 300);
            lblMessage.Text = "Files " + pattern;
            lblMessage.Size = new Size(436, 20);
            // The folder starts as the firmware transfer directory; the user can type another one.
            txtDirectory = new TextBox { Name = "txtDirectory", Location = new Point(12, 36), Width = 436, Text = clsConfiguration.GetFirmwareTransferDirectory() };
            // Every text change relists, so a half-typed path just shows an empty list.
            txtDirectory.TextChanged += (s, e) => ListFiles(newestFirst);
            lstFiles = new ListBox { Name = "lstFiles", Location = new Point(12, 64), Size = new Size(436, 180) };
            Controls.Add(txtDirectory);
            Controls.Add(lstFiles);
            AddButton("btnCancel", "Cancel", (s, e) => bProceed = false);
            AcceptButton = AddButton("btnOK", "OK", (s, e) =>
            {
                // With nothing selected the name is empty, bProceed stays false and the dialog
                // still closes.
                strFileName = lstFiles.SelectedItem as string ?? "";
                bProceed = strFileName.Length > 0;
            });
            ListFiles(newestFirst);
        }

        private void ListFiles(bool newestFirst)
        {
            lstFiles.Items.Clear();
            // A folder that does not exist leaves the list empty.
            if (!Directory.Exists(txtDirectory.Text))
                return;
            FileInfo[] files = new DirectoryInfo(txtDirectory.Text).GetFiles(pattern);
            // With newestFirst, b is compared with a, so the latest LastWriteTime comes first;
            // otherwise files are in ascending order by name.
            Array.Sort(files, (a, b) => newestFirst ? b.LastWriteTime.CompareTo(a.LastWriteTime) : a.Name.CompareTo(b.Name));
            foreach (FileInfo f in files)
                lstFiles.Items.Add(f.Name);
            // The first file is preselected so OK works at once.
            if (lstFiles.Items.Count > 0)
                lstFiles.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns whatever text the box holds, whether or not that folder exists.
        /// </summary>
        public string GetTransferDirectory()
        {
            return txtDirectory.Text;
        }
    }

    /// <summary>
    /// The controller and this computer hold different calibrations: the user tells why
    /// (eSyncSelect) or cancels (bProceed false).
    /// </summary>
    public class FrmCustSyncQuestions : FrmMessageBase
    {
        public bool bProceed = false;
        public eSyncCheckBox eSyncSelect = eSyncCheckBox.NONE;
        private readonly RadioButton rdoInterfaceBox;
        private readonly RadioButton rdoLapToLap;
        private readonly RadioButton rdoIgnore;

        public FrmCustSyncQuestions() : base("Calibration Synchronisation")
        {
            ClientSize = new Size(460, 220);
            lblMessage.Text = "The dyno's calibration does not match this computer's. What has changed?";
            lblMessage.Size = new Size(436, 40);
            // The interface-box choice starts checked, and the three buttons share one container,
            // so exactly one is checked at any time.
            rdoInterfaceBox = new RadioButton { Name = "rdoInterfaceBox", Text = "The interface box was replaced: use this computer's files", Location = new Point(12, 56), Width = 436, Checked = true };
            rdoLapToLap = new RadioButton { Name = "rdoLapToLap", Text = "This computer is new: use the dyno's files", Location = new Point(12, 82), Width = 436 };
            rdoIgnore = new RadioButton { Name = "rdoIgnore", Text = "Ignore and change to service mode", Location = new Point(12, 108), Width = 436 };
            Controls.AddRange(new Control[] { rdoInterfaceBox, rdoLapToLap, rdoIgnore });
            AddButton("btnCancel", "Cancel", (s, e) => bProceed = false);
            AcceptButton = AddButton("btnOK", "OK", (s, e) =>
            {
                bProceed = true;
                // The chained conditional maps the checked button to its value, falling through to
                // CHK_IGNORE_AND_CHANGEMODE.
                eSyncSelect = rdoInterfaceBox.Checked ? eSyncCheckBox.CHK_INTERFACEBOX
                    : rdoLapToLap.Checked ? eSyncCheckBox.CHK_LAPTOLAP : eSyncCheckBox.CHK_IGNORE_AND_CHANGEMODE;
            });
        }
    }

    /// <summary>
    /// Chooses the user mode (eUserMode); Cancel leaves MODE_NONE_SELECTED.
    /// </summary>
    public class FrmLogin : FrmMessageBase
    {
        public bool bFinalScreenDisplay = false;
        public eMode eUserMode = eMode.MODE_NONE_SELECTED;
        private readonly ComboBox cmbMode;

        public FrmLogin() : base("User Mode")
        {
            lblMessage.Text = "Select the user mode";
            lblMessage.Size = new Size(436, 20);
            cmbMode = new ComboBox { Name = "cmbMode", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(12, 40), Width = 200 };
            cmbMode.Items.AddRange(new object[] { eMode.MODE_CUSTOMER, eMode.MODE_SERVICE, eMode.MODE_SUPER });
            // The first mode is preselected, so OK always yields a real mode.
            cmbMode.SelectedIndex = 0;
            Controls.Add(cmbMode);
            AddButton("btnCancel", "Cancel", (s, e) => eUserMode = eMode.MODE_NONE_SELECTED);
            // The items are boxed eMode values, so SelectedItem casts straight back.
            AcceptButton = AddButton("btnOK", "OK", (s, e) => eUserMode = (eMode)cmbMode.SelectedItem);
        }
    }

    /// <summary>
    /// Shows the serial port the dyno is configured on before the program connects; Connect
    /// goes on (bProceedMain), Exit ends the program.
    /// </summary>
    public class FrmPortConfig : FrmMessageBase
    {
        public bool bProceedMain = false;

        public FrmPortConfig(ref frmMain main, ref clsWinSerialManager manager, ref clsLogger logger, bool restartService) : base("Dyno Port")
        {
            sSerialConfig config = new sSerialConfig();
            // A lambda cannot capture a ref parameter, so the logger is copied into a local that
            // the Connect handler can use.
            clsLogger log = logger;
            // When no port is configured, Connect is disabled below and only Exit is left.
            bool found = new clsPortConfiguration(clsConfiguration.GetDynoSerialConfigPathName()).GetPortConfiguration(ref config);
            lblMessage.Text = found
                ? string.Format("Dyno serial port: {0} at {1} baud", config.strPortName, config.nSerialBaudRate)
                : "No dyno serial port is configured in " + clsConfiguration.GetDynoSerialConfigPathName();
            if (restartService)
                lblMessage.Text += "\r\nThe DynoClientSerial service is restarted when this program closes.";
            AddButton("btnExit", "Exit", (s, e) => bProceedMain = false);
            Button btnConnect = AddButton("btnConnect", "Connect", (s, e) =>
            {
                bProceedMain = true;
                string msg = "Port confirmed: " + config.strPortName;
                // LogToFile takes its argument by ref, so the text has to be in a variable.
                log.LogToFile(ref msg);
            });
            btnConnect.Enabled = found;
            AcceptButton = btnConnect;
        }
    }
}
