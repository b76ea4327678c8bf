/*
 * Gives the message dialogs a shared layout: a fixed, centred dialog with a message label above a
 * strip of buttons. Subclasses add buttons through AddButton with handlers that set their public
 * result fields. Because AddButton attaches the caller's handler before Close, a result is always
 * set before the dialog closes. The error dialogs fill the label in Shown, so fields assigned
 * after construction but before showing are displayed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DynoConfigurator
{
    /// <summary>
    /// Base of the plain message dialogs: a message and buttons. Each button closes the dialog.
    /// </summary>
    public class FrmMessageBase : Form
    {
        protected readonly Label lblMessage;
        protected readonly FlowLayoutPanel buttons;

        public FrmMessageBase(string title)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(460, 160);
            lblMessage = new Label { Name = "lblMessage", Font = new Font("Arial", 11F), Location = new Point(12, 12), Size = new Size(436, 100) };
            // The strip lays buttons out right to left, so the first one added sits at the far
            // right; in FrmQuestion, Cancel ends up to the right of Proceed.
            buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft };
            Controls.Add(lblMessage);
            Controls.Add(buttons);
        }

        protected Button AddButton(string name, string text, EventHandler onClick)
        {
            Button button = new Button { Name = name, Text = text, Width = 100 };
            // Subscription order matters: the caller's handler runs first, then the dialog closes.
            button.Click += onClick;
            button.Click += (s, e) => Close();
            buttons.Controls.Add(button);
            return button;
        }
    }

    /// <summary>
    /// Shows strErrorMsg until OK.
    /// </summary>
    public class FrmErrorMsg : FrmMessageBase
    {
        public string strErrorMsg = "";

        public FrmErrorMsg() : this("Error")
        {
        }

        protected FrmErrorMsg(string title) : base(title)
        {
            // An empty handler: OK only closes the dialog.
            AcceptButton = AddButton("btnOK", "OK", (s, e) => { });
            // The text is read when the dialog is shown, so callers set strErrorMsg after
            // constructing and before showing it.
            Shown += (s, e) => lblMessage.Text = strErrorMsg;
        }
    }

    /// <summary>
    /// Shows that the program must be restarted.
    /// </summary>
    public class FrmReboot : FrmErrorMsg
    {
        /// <summary>
        /// Reuses FrmErrorMsg's OK button and Shown text through its protected title constructor;
        /// the caller still sets strErrorMsg.
        /// </summary>
        public FrmReboot() : base("Restart Required")
        {
        }
    }

    /// <summary>
    /// A communications error and the command that met it; Abort or Retry sets eDiagRet.
    /// </summary>
    public class FrmCommsErrorMsg : FrmMessageBase
    {
        public string strErrorMsg = "";
        public string strCommandMsg = "";
        /// <summary>
        /// Stays PROGRAM_NONE if the dialog is closed without a button.
        /// </summary>
        public eCommErrorDiag eDiagRet = eCommErrorDiag.PROGRAM_NONE;

        public FrmCommsErrorMsg() : base("Communication Error")
        {
            AddButton("btnAbort", "Abort", (s, e) => eDiagRet = eCommErrorDiag.PROGRAM_ABORT);
            AcceptButton = AddButton("btnRetry", "Retry", (s, e) => eDiagRet = eCommErrorDiag.PROGRAM_RETRY);
            // A blank line separates the error from the command.
            Shown += (s, e) => lblMessage.Text = strErrorMsg + "\r\n\r\n" + strCommandMsg;
        }
    }

    /// <summary>
    /// A yes/no question: Proceed sets bProceed.
    /// </summary>
    public class FrmQuestion : FrmMessageBase
    {
        public bool bProceed = false;

        public FrmQuestion(string title, string question) : base(title)
        {
            lblMessage.Text = question;
            AddButton("btnCancel", "Cancel", (s, e) => bProceed = false);
            AcceptButton = AddButton("btnProceed", "Proceed", (s, e) => bProceed = true);
        }
    }

    public class FrmFirmwareUpgradePermission : FrmQuestion
    {
        public FrmFirmwareUpgradePermission()
            : base("Firmware Upgrade", "The controller's Ft Host version is older than this program supports. Upgrade the firmware now?")
        {
        }
    }

    public class FrmCalibrationOverrideWarning : FrmQuestion
    {
        public FrmCalibrationOverrideWarning()
            : base("Calibration Override", "The local calibration files will replace the files on the controller. Proceed?")
        {
        }
    }
}
