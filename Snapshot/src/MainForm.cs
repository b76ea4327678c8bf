using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Snapshot
{
	/// <summary>
	/// Status window: a status and a detail line and a Cancel button. Once shown it runs
	/// MainModule.SnapshotMain on a worker thread; Cancel aborts that thread. The worker calls the
	/// public methods, which pass the work to the form's own thread.
	/// </summary>
	public class MainForm : Form
	{
		private readonly Label lblStatus;
		private readonly Label lblDetail;
		private readonly Button btnCancel;
		private Thread worker;

		public MainForm()
		{
			Text = "Snapshot";
			ClientSize = new Size(420, 110);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			lblStatus = new Label { Name = "lblStatus", Location = new Point(12, 12), Size = new Size(396, 20) };
			lblDetail = new Label { Name = "lblDetail", Location = new Point(12, 36), Size = new Size(396, 20) };
			btnCancel = new Button { Name = "btnCancel", Text = "Cancel", Location = new Point(333, 72) };
			btnCancel.Click += (s, e) => worker.Abort();
			Controls.AddRange(new Control[] { lblStatus, lblDetail, btnCancel });
			Shown += (s, e) =>
			{
				worker = new Thread(MainModule.SnapshotMain);
				worker.Start(this);
			};
		}

		public void SetStatus(string message)
		{
			Invoke((MethodInvoker)(() => lblStatus.Text = message));
		}

		public void SetDetail(string message)
		{
			Invoke((MethodInvoker)(() => lblDetail.Text = message));
		}

		public void CloseMain()
		{
			Invoke((MethodInvoker)Close);
		}

		public void MinimiseMain()
		{
			Invoke((MethodInvoker)(() => WindowState = FormWindowState.Minimized));
		}
	}

	internal static class Program
	{
		[STAThread]
		private static void Main()
		{
			Application.EnableVisualStyles();
			Application.Run(new MainForm());
		}
	}
}
