namespace Fennovo.Agent
{
    partial class Form1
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this._btnConnection = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this._btnClearLog = new System.Windows.Forms.Button();
            this._trayIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this._lvLog = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.label1 = new System.Windows.Forms.Label();
            this._btnSaveLog = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // _btnConnection
            // 
            this._btnConnection.Location = new System.Drawing.Point(12, 12);
            this._btnConnection.Name = "_btnConnection";
            this._btnConnection.Size = new System.Drawing.Size(82, 23);
            this._btnConnection.TabIndex = 0;
            this._btnConnection.Text = "Старт";
            this._btnConnection.UseVisualStyleBackColor = true;
            this._btnConnection.Click += new System.EventHandler(this._btnConnection_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(14, 167);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(26, 13);
            this.label3.TabIndex = 8;
            this.label3.Text = "Лог";
            // 
            // _btnClearLog
            // 
            this._btnClearLog.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._btnClearLog.Location = new System.Drawing.Point(589, 369);
            this._btnClearLog.Name = "_btnClearLog";
            this._btnClearLog.Size = new System.Drawing.Size(94, 23);
            this._btnClearLog.TabIndex = 24;
            this._btnClearLog.Text = "Очистить лог";
            this._btnClearLog.UseVisualStyleBackColor = true;
            this._btnClearLog.Click += new System.EventHandler(this._btnClearLog_Click);
            // 
            // _trayIcon
            // 
            this._trayIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("_trayIcon.Icon")));
            this._trayIcon.Text = "Fennovo Agent";
            this._trayIcon.Visible = true;
            this._trayIcon.BalloonTipClicked += new System.EventHandler(this._trayIcon_BalloonTipClicked);
            this._trayIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(this._trayIcon_MouseClick);
            // 
            // _lvLog
            // 
            this._lvLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._lvLog.BackColor = System.Drawing.Color.OldLace;
            this._lvLog.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3});
            this._lvLog.FullRowSelect = true;
            this._lvLog.Location = new System.Drawing.Point(14, 58);
            this._lvLog.Name = "_lvLog";
            this._lvLog.Size = new System.Drawing.Size(668, 289);
            this._lvLog.TabIndex = 28;
            this._lvLog.UseCompatibleStateImageBehavior = false;
            this._lvLog.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Время";
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Поток";
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(14, 42);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(26, 13);
            this.label1.TabIndex = 29;
            this.label1.Text = "Лог";
            // 
            // _btnSaveLog
            // 
            this._btnSaveLog.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._btnSaveLog.Location = new System.Drawing.Point(461, 369);
            this._btnSaveLog.Name = "_btnSaveLog";
            this._btnSaveLog.Size = new System.Drawing.Size(99, 23);
            this._btnSaveLog.TabIndex = 30;
            this._btnSaveLog.Text = "Сохранить лог";
            this._btnSaveLog.UseVisualStyleBackColor = true;
            this._btnSaveLog.Click += new System.EventHandler(this._btnSaveLog_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(696, 404);
            this.Controls.Add(this._btnSaveLog);
            this.Controls.Add(this.label1);
            this.Controls.Add(this._lvLog);
            this.Controls.Add(this._btnClearLog);
            this.Controls.Add(this.label3);
            this.Controls.Add(this._btnConnection);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Form1";
            this.Text = "Fennovo Agent";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form1_FormClosed);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.Resize += new System.EventHandler(this.Form1_Resize);
            this.ResumeLayout(false);
            this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Button _btnConnection;
		private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button _btnClearLog;
        private System.Windows.Forms.NotifyIcon _trayIcon;
		private System.Windows.Forms.ListView _lvLog;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button _btnSaveLog;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader columnHeader3;
    }
}
