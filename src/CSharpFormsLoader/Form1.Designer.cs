namespace CSharpFormsLoader
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            CloseSerialPort();
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.mainMS = new System.Windows.Forms.MenuStrip();
            this.openFileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openBinFileMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.DownloadManagerTmr = new System.Windows.Forms.Timer(this.components);
            this.btnStartDownload = new System.Windows.Forms.Button();
            this.progressBarFlashing = new System.Windows.Forms.ProgressBar();
            this.portRefreshTmr = new System.Windows.Forms.Timer(this.components);
            this.portList = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.lblNumResendRequests = new System.Windows.Forms.Label();
            this.lblNumChkSumErrors = new System.Windows.Forms.Label();
            this.lblNumFlashFails = new System.Windows.Forms.Label();
            this.lblNumMissedPkts = new System.Windows.Forms.Label();
            this.mainMS.SuspendLayout();
            this.SuspendLayout();
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // mainMS
            // 
            this.mainMS.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openFileToolStripMenuItem});
            this.mainMS.Location = new System.Drawing.Point(0, 0);
            this.mainMS.Name = "mainMS";
            this.mainMS.Size = new System.Drawing.Size(844, 24);
            this.mainMS.TabIndex = 0;
            this.mainMS.Text = "mainMS";
            // 
            // openFileToolStripMenuItem
            // 
            this.openFileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openBinFileMenuItem,
            this.exitMenuItem});
            this.openFileToolStripMenuItem.Name = "openFileToolStripMenuItem";
            this.openFileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.openFileToolStripMenuItem.Text = "File";
            // 
            // openBinFileMenuItem
            // 
            this.openBinFileMenuItem.Name = "openBinFileMenuItem";
            this.openBinFileMenuItem.Size = new System.Drawing.Size(146, 22);
            this.openBinFileMenuItem.Text = "Open BIN FIle";
            this.openBinFileMenuItem.Click += new System.EventHandler(this.openBinFileMenuItem_Click);
            // 
            // exitMenuItem
            // 
            this.exitMenuItem.Name = "exitMenuItem";
            this.exitMenuItem.Size = new System.Drawing.Size(146, 22);
            this.exitMenuItem.Text = "Exit";
            this.exitMenuItem.Click += new System.EventHandler(this.exitMenuItem_Click);
            // 
            // DownloadManagerTmr
            // 
            this.DownloadManagerTmr.Enabled = true;
            this.DownloadManagerTmr.Tick += new System.EventHandler(this.DownloadManagerTmr_Tick);
            // 
            // btnStartDownload
            // 
            this.btnStartDownload.Location = new System.Drawing.Point(329, 207);
            this.btnStartDownload.Name = "btnStartDownload";
            this.btnStartDownload.Size = new System.Drawing.Size(164, 36);
            this.btnStartDownload.TabIndex = 1;
            this.btnStartDownload.Text = "Start Download";
            this.btnStartDownload.UseVisualStyleBackColor = true;
            this.btnStartDownload.Click += new System.EventHandler(this.btnStartDownload_Click);
            // 
            // progressBarFlashing
            // 
            this.progressBarFlashing.Cursor = System.Windows.Forms.Cursors.Default;
            this.progressBarFlashing.Location = new System.Drawing.Point(189, 386);
            this.progressBarFlashing.Name = "progressBarFlashing";
            this.progressBarFlashing.Size = new System.Drawing.Size(433, 23);
            this.progressBarFlashing.TabIndex = 2;
            this.progressBarFlashing.Visible = false;
            // 
            // portRefreshTmr
            // 
            this.portRefreshTmr.Enabled = true;
            this.portRefreshTmr.Interval = 1000;
            this.portRefreshTmr.Tick += new System.EventHandler(this.portRefreshTmr_Tick);
            // 
            // portList
            // 
            this.portList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.portList.FormattingEnabled = true;
            this.portList.Location = new System.Drawing.Point(352, 160);
            this.portList.Name = "portList";
            this.portList.Size = new System.Drawing.Size(121, 21);
            this.portList.TabIndex = 0;
            this.portList.SelectedIndexChanged += new System.EventHandler(this.portList_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(349, 135);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(56, 13);
            this.label1.TabIndex = 3;
            this.label1.Text = "COM Port:";
            // 
            // lblNumResendRequests
            // 
            this.lblNumResendRequests.AutoSize = true;
            this.lblNumResendRequests.Location = new System.Drawing.Point(189, 266);
            this.lblNumResendRequests.Name = "lblNumResendRequests";
            this.lblNumResendRequests.Size = new System.Drawing.Size(146, 13);
            this.lblNumResendRequests.TabIndex = 4;
            this.lblNumResendRequests.Text = "Number of resend requests: 0";
            this.lblNumResendRequests.Visible = false;
            // 
            // lblNumChkSumErrors
            // 
            this.lblNumChkSumErrors.AutoSize = true;
            this.lblNumChkSumErrors.Location = new System.Drawing.Point(189, 292);
            this.lblNumChkSumErrors.Name = "lblNumChkSumErrors";
            this.lblNumChkSumErrors.Size = new System.Drawing.Size(149, 13);
            this.lblNumChkSumErrors.TabIndex = 5;
            this.lblNumChkSumErrors.Text = "Number of checksum errors: 0";
            this.lblNumChkSumErrors.Visible = false;
            // 
            // lblNumFlashFails
            // 
            this.lblNumFlashFails.AutoSize = true;
            this.lblNumFlashFails.Location = new System.Drawing.Point(189, 320);
            this.lblNumFlashFails.Name = "lblNumFlashFails";
            this.lblNumFlashFails.Size = new System.Drawing.Size(114, 13);
            this.lblNumFlashFails.TabIndex = 6;
            this.lblNumFlashFails.Text = "Number of flash fails: 0";
            this.lblNumFlashFails.Visible = false;
            // 
            // lblNumMissedPkts
            // 
            this.lblNumMissedPkts.AutoSize = true;
            this.lblNumMissedPkts.Location = new System.Drawing.Point(189, 350);
            this.lblNumMissedPkts.Name = "lblNumMissedPkts";
            this.lblNumMissedPkts.Size = new System.Drawing.Size(144, 13);
            this.lblNumMissedPkts.TabIndex = 7;
            this.lblNumMissedPkts.Text = "Number of missed packets: 0";
            this.lblNumMissedPkts.Visible = false;
            // 
            // Form1
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(844, 527);
            this.Controls.Add(this.lblNumMissedPkts);
            this.Controls.Add(this.lblNumFlashFails);
            this.Controls.Add(this.lblNumChkSumErrors);
            this.Controls.Add(this.lblNumResendRequests);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.portList);
            this.Controls.Add(this.progressBarFlashing);
            this.Controls.Add(this.btnStartDownload);
            this.Controls.Add(this.mainMS);
            this.MainMenuStrip = this.mainMS;
            this.Name = "Form1";
            this.Text = "BRIVEVEL Bootloader Version 0.6";
            this.mainMS.ResumeLayout(false);
            this.mainMS.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.MenuStrip mainMS;
        private System.Windows.Forms.ToolStripMenuItem openFileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem openBinFileMenuItem;
        private System.Windows.Forms.Timer DownloadManagerTmr;
        private System.Windows.Forms.Button btnStartDownload;
        private System.Windows.Forms.ToolStripMenuItem exitMenuItem;
        private System.Windows.Forms.ProgressBar progressBarFlashing;
        private System.Windows.Forms.Timer portRefreshTmr;
        private System.Windows.Forms.ComboBox portList;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label lblNumResendRequests;
        private System.Windows.Forms.Label lblNumChkSumErrors;
        private System.Windows.Forms.Label lblNumFlashFails;
        private System.Windows.Forms.Label lblNumMissedPkts;
    }
}
