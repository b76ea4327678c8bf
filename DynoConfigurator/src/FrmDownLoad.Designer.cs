namespace DynoConfigurator
{
    partial class FrmDownLoad
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.btnAbort = new System.Windows.Forms.Button();
            this.lblTitleFileSize = new System.Windows.Forms.Label();
            this.lblTitleCommand = new System.Windows.Forms.Label();
            this.lblTitleFileName = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.lblCommand = new System.Windows.Forms.Label();
            this.lblFileName = new System.Windows.Forms.Label();
            this.lblFileSize = new System.Windows.Forms.Label();
            this.btnStart = new System.Windows.Forms.Button();
            this.lblProgress = new System.Windows.Forms.Label();
            this.btnClose = new System.Windows.Forms.Button();
            this.lblErrorMsg = new System.Windows.Forms.Label();
            this.tmrDownLoad = new System.Windows.Forms.Timer(this.components);
            this.lblDirectortTitle = new System.Windows.Forms.Label();
            this.lblDirectory = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // btnAbort
            // 
            this.btnAbort.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnAbort.Location = new System.Drawing.Point(198, 231);
            this.btnAbort.Name = "btnAbort";
            this.btnAbort.Size = new System.Drawing.Size(272, 30);
            this.btnAbort.TabIndex = 69;
            this.btnAbort.Text = "Abort ";
            this.btnAbort.UseVisualStyleBackColor = true;
            this.btnAbort.Click += new System.EventHandler(this.btnAbort_Click);
            // 
            // lblTitleFileSize
            // 
            this.lblTitleFileSize.AutoSize = true;
            this.lblTitleFileSize.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblTitleFileSize.Location = new System.Drawing.Point(435, 142);
            this.lblTitleFileSize.Name = "lblTitleFileSize";
            this.lblTitleFileSize.Size = new System.Drawing.Size(77, 18);
            this.lblTitleFileSize.TabIndex = 87;
            this.lblTitleFileSize.Text = "File Size :";
            // 
            // lblTitleCommand
            // 
            this.lblTitleCommand.AutoSize = true;
            this.lblTitleCommand.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblTitleCommand.Location = new System.Drawing.Point(45, 85);
            this.lblTitleCommand.Name = "lblTitleCommand";
            this.lblTitleCommand.Size = new System.Drawing.Size(138, 18);
            this.lblTitleCommand.TabIndex = 88;
            this.lblTitleCommand.Text = "Command Issued :";
            // 
            // lblTitleFileName
            // 
            this.lblTitleFileName.AutoSize = true;
            this.lblTitleFileName.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblTitleFileName.Location = new System.Drawing.Point(95, 141);
            this.lblTitleFileName.Name = "lblTitleFileName";
            this.lblTitleFileName.Size = new System.Drawing.Size(88, 18);
            this.lblTitleFileName.TabIndex = 89;
            this.lblTitleFileName.Text = "File Name :";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Arial", 18F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic))), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(216, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(243, 28);
            this.label1.TabIndex = 90;
            this.label1.Text = "Transfer In Progress";
            // 
            // lblCommand
            // 
            this.lblCommand.AutoSize = true;
            this.lblCommand.Font = new System.Drawing.Font("Arial", 12F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic))), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblCommand.Location = new System.Drawing.Point(199, 85);
            this.lblCommand.Name = "lblCommand";
            this.lblCommand.Size = new System.Drawing.Size(182, 18);
            this.lblCommand.TabIndex = 91;
            this.lblCommand.Text = "< get FILENAME.xxxx>";
            // 
            // lblFileName
            // 
            this.lblFileName.AutoSize = true;
            this.lblFileName.Font = new System.Drawing.Font("Arial", 12F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic))), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblFileName.Location = new System.Drawing.Point(199, 141);
            this.lblFileName.Name = "lblFileName";
            this.lblFileName.Size = new System.Drawing.Size(133, 18);
            this.lblFileName.TabIndex = 92;
            this.lblFileName.Text = "FILENAME.xxxx";
            // 
            // lblFileSize
            // 
            this.lblFileSize.AutoSize = true;
            this.lblFileSize.Font = new System.Drawing.Font("Arial", 12F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic))), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblFileSize.Location = new System.Drawing.Point(518, 142);
            this.lblFileSize.Name = "lblFileSize";
            this.lblFileSize.Size = new System.Drawing.Size(113, 18);
            this.lblFileSize.TabIndex = 93;
            this.lblFileSize.Text = "1000002kbyte";
            // 
            // btnStart
            // 
            this.btnStart.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnStart.Location = new System.Drawing.Point(9, 231);
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new System.Drawing.Size(183, 30);
            this.btnStart.TabIndex = 94;
            this.btnStart.Text = "Start";
            this.btnStart.UseVisualStyleBackColor = true;
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // lblProgress
            // 
            this.lblProgress.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblProgress.Location = new System.Drawing.Point(44, 198);
            this.lblProgress.Name = "lblProgress";
            this.lblProgress.Size = new System.Drawing.Size(615, 30);
            this.lblProgress.TabIndex = 95;
            this.lblProgress.Text = "label2";
            this.lblProgress.Click += new System.EventHandler(this.lblProgress_Click);
            // 
            // btnClose
            // 
            this.btnClose.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnClose.Location = new System.Drawing.Point(476, 231);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(183, 30);
            this.btnClose.TabIndex = 96;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // lblErrorMsg
            // 
            this.lblErrorMsg.AutoSize = true;
            this.lblErrorMsg.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblErrorMsg.ForeColor = System.Drawing.Color.Red;
            this.lblErrorMsg.Location = new System.Drawing.Point(20, 54);
            this.lblErrorMsg.Name = "lblErrorMsg";
            this.lblErrorMsg.Size = new System.Drawing.Size(113, 19);
            this.lblErrorMsg.TabIndex = 97;
            this.lblErrorMsg.Text = "Test Message";
            // 
            // tmrDownLoad
            // 
            this.tmrDownLoad.Interval = 500;
            this.tmrDownLoad.Tick += new System.EventHandler(this.tmrDownLoad_Tick);
            // 
            // lblDirectortTitle
            // 
            this.lblDirectortTitle.AutoSize = true;
            this.lblDirectortTitle.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblDirectortTitle.Location = new System.Drawing.Point(27, 114);
            this.lblDirectortTitle.Name = "lblDirectortTitle";
            this.lblDirectortTitle.Size = new System.Drawing.Size(156, 18);
            this.lblDirectortTitle.TabIndex = 98;
            this.lblDirectortTitle.Text = "Directory of Transfer :";
            // 
            // lblDirectory
            // 
            this.lblDirectory.AutoSize = true;
            this.lblDirectory.Font = new System.Drawing.Font("Arial", 12F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic))), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblDirectory.Location = new System.Drawing.Point(199, 114);
            this.lblDirectory.Name = "lblDirectory";
            this.lblDirectory.Size = new System.Drawing.Size(161, 18);
            this.lblDirectory.TabIndex = 99;
            this.lblDirectory.Text = "c:\\DYNOTRANSFER";
            // 
            // FrmDownLoad
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(671, 269);
            this.Controls.Add(this.lblDirectory);
            this.Controls.Add(this.lblDirectortTitle);
            this.Controls.Add(this.lblErrorMsg);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.lblProgress);
            this.Controls.Add(this.btnStart);
            this.Controls.Add(this.lblFileSize);
            this.Controls.Add(this.lblFileName);
            this.Controls.Add(this.lblCommand);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lblTitleFileName);
            this.Controls.Add(this.lblTitleCommand);
            this.Controls.Add(this.lblTitleFileSize);
            this.Controls.Add(this.btnAbort);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmDownLoad";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "DownLoad Screen";
            this.Deactivate += new System.EventHandler(this.FrmDownLoad_Deactivate);
            this.Load += new System.EventHandler(this.FrmDownLoad_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FrmDownLoad_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button btnAbort;
        private System.Windows.Forms.Label lblTitleFileSize;
        private System.Windows.Forms.Label lblTitleCommand;
        private System.Windows.Forms.Label lblTitleFileName;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label lblCommand;
        private System.Windows.Forms.Label lblFileName;
        private System.Windows.Forms.Label lblFileSize;
        private System.Windows.Forms.Button btnStart;
        private System.Windows.Forms.Label lblProgress;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.Label lblErrorMsg;
        private System.Windows.Forms.Timer tmrDownLoad;
        private System.Windows.Forms.Label lblDirectortTitle;
        private System.Windows.Forms.Label lblDirectory;
    }
}
