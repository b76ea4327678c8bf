/*
 * Displays a small fixed splash window with one centred label that starts with a waiting message;
 * SetMessage replaces its text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DynoConfigurator
{
    /// <summary>
    /// Splash window shown while the program starts and closes; SetMessage changes its text.
    /// </summary>
    public class frmDyno : Form
    {
        private readonly Label lblMessage;

        public frmDyno()
        {
            Text = "Dyno Configurator";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 90);
            lblMessage = new Label { Name = "lblMessage", Text = "Starting. Please Wait", Font = new Font("Arial", 12F), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
            Controls.Add(lblMessage);
        }

        /// <summary>
        /// It sets the label directly, so like any WinForms control call it must run on the thread
        /// that created the form.
        /// </summary>
        public void SetMessage(string message)
        {
            lblMessage.Text = message;
        }
    }
}
