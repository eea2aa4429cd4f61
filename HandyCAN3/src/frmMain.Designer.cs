namespace HandyCAN3
{
    partial class frmMain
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

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.FlashARM = new System.Windows.Forms.Button();
            this.PortComboBox = new System.Windows.Forms.ComboBox();
            this.DownloadLogFile = new System.Windows.Forms.Button();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.label1 = new System.Windows.Forms.Label();
            this.FlashCANTrak = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.txtStatus = new System.Windows.Forms.ToolStripStatusLabel();
            this.progressBar1 = new System.Windows.Forms.ToolStripProgressBar();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.ActivateHandyCAN = new System.Windows.Forms.Button();
            this.infoOuterPanel = new System.Windows.Forms.Panel();
            this.infoInnerPanel = new System.Windows.Forms.Panel();
            this.infoText = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.panel1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.infoOuterPanel.SuspendLayout();
            this.infoInnerPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // FlashARM
            // 
            this.FlashARM.Location = new System.Drawing.Point(129, 31);
            this.FlashARM.Name = "FlashARM";
            this.FlashARM.Size = new System.Drawing.Size(98, 23);
            this.FlashARM.TabIndex = 0;
            this.FlashARM.Text = "Update";
            this.FlashARM.UseVisualStyleBackColor = true;
            this.FlashARM.Click += new System.EventHandler(this.FlashARM_Click);
            // 
            // PortComboBox
            // 
            this.PortComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.PortComboBox.FormattingEnabled = true;
            this.PortComboBox.Location = new System.Drawing.Point(131, 162);
            this.PortComboBox.Name = "PortComboBox";
            this.PortComboBox.Size = new System.Drawing.Size(114, 21);
            this.PortComboBox.TabIndex = 2;
            // 
            // DownloadLogFile
            // 
            this.DownloadLogFile.Location = new System.Drawing.Point(23, 31);
            this.DownloadLogFile.Name = "DownloadLogFile";
            this.DownloadLogFile.Size = new System.Drawing.Size(75, 23);
            this.DownloadLogFile.TabIndex = 3;
            this.DownloadLogFile.Text = "Download";
            this.DownloadLogFile.UseVisualStyleBackColor = true;
            this.DownloadLogFile.Click += new System.EventHandler(this.DownloadLogFile_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.Color.White;
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.InitialImage = ((System.Drawing.Image)(resources.GetObject("pictureBox1.InitialImage")));
            this.pictureBox1.Location = new System.Drawing.Point(94, 10);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(261, 112);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 4;
            this.pictureBox1.TabStop = false;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.DownloadLogFile);
            this.groupBox1.Location = new System.Drawing.Point(308, 197);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(122, 114);
            this.groupBox1.TabIndex = 5;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Test Results Log";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(18, 165);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(107, 13);
            this.label1.TabIndex = 6;
            this.label1.Text = "Communication Port :";
            // 
            // FlashCANTrak
            // 
            this.FlashCANTrak.Location = new System.Drawing.Point(129, 60);
            this.FlashCANTrak.Name = "FlashCANTrak";
            this.FlashCANTrak.Size = new System.Drawing.Size(98, 23);
            this.FlashCANTrak.TabIndex = 8;
            this.FlashCANTrak.Text = "Update";
            this.FlashCANTrak.UseVisualStyleBackColor = true;
            this.FlashCANTrak.Click += new System.EventHandler(this.FlashCANTrak_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.label3);
            this.groupBox2.Controls.Add(this.label2);
            this.groupBox2.Controls.Add(this.FlashARM);
            this.groupBox2.Controls.Add(this.FlashCANTrak);
            this.groupBox2.Location = new System.Drawing.Point(18, 197);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(284, 114);
            this.groupBox2.TabIndex = 9;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Firmware Update";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(29, 65);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(94, 13);
            this.label3.TabIndex = 10;
            this.label3.Text = "CANTrak Display :";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(32, 36);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(91, 13);
            this.label2.TabIndex = 9;
            this.label2.Text = "Main Application :";
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.White;
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panel1.Controls.Add(this.pictureBox1);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(451, 144);
            this.panel1.TabIndex = 10;
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.txtStatus,
            this.progressBar1});
            this.statusStrip1.Location = new System.Drawing.Point(0, 488);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(451, 22);
            this.statusStrip1.TabIndex = 11;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // txtStatus
            // 
            this.txtStatus.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.txtStatus.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.txtStatus.Name = "txtStatus";
            this.txtStatus.Size = new System.Drawing.Size(284, 17);
            this.txtStatus.Spring = true;
            this.txtStatus.Text = "Ready";
            this.txtStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // progressBar1
            // 
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(150, 16);
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.ActivateHandyCAN);
            this.groupBox3.Location = new System.Drawing.Point(18, 317);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(284, 81);
            this.groupBox3.TabIndex = 11;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Licensing";
            // 
            // ActivateHandyCAN
            // 
            this.ActivateHandyCAN.Location = new System.Drawing.Point(56, 31);
            this.ActivateHandyCAN.Name = "ActivateHandyCAN";
            this.ActivateHandyCAN.Size = new System.Drawing.Size(171, 23);
            this.ActivateHandyCAN.TabIndex = 0;
            this.ActivateHandyCAN.Text = "Activate HandyCAN";
            this.ActivateHandyCAN.UseVisualStyleBackColor = true;
            this.ActivateHandyCAN.Click += new System.EventHandler(this.ActivateHandyCAN_Click);
            // 
            // infoOuterPanel
            // 
            this.infoOuterPanel.BackColor = System.Drawing.Color.Red;
            this.infoOuterPanel.Controls.Add(this.infoInnerPanel);
            this.infoOuterPanel.Location = new System.Drawing.Point(12, 412);
            this.infoOuterPanel.Name = "infoOuterPanel";
            this.infoOuterPanel.Padding = new System.Windows.Forms.Padding(2);
            this.infoOuterPanel.Size = new System.Drawing.Size(427, 63);
            this.infoOuterPanel.TabIndex = 12;
            // 
            // infoInnerPanel
            // 
            this.infoInnerPanel.BackColor = System.Drawing.Color.Yellow;
            this.infoInnerPanel.Controls.Add(this.infoText);
            this.infoInnerPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.infoInnerPanel.Location = new System.Drawing.Point(2, 2);
            this.infoInnerPanel.Name = "infoInnerPanel";
            this.infoInnerPanel.Size = new System.Drawing.Size(423, 59);
            this.infoInnerPanel.TabIndex = 13;
            // 
            // infoText
            // 
            this.infoText.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.infoText.Location = new System.Drawing.Point(3, 8);
            this.infoText.Name = "infoText";
            this.infoText.Size = new System.Drawing.Size(413, 36);
            this.infoText.TabIndex = 0;
            this.infoText.Text = "ERROR !!";
            this.infoText.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(451, 510);
            this.Controls.Add(this.infoOuterPanel);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.PortComboBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmMain";
            this.Text = "HandyCAN3 Flash Utility";
            this.Load += new System.EventHandler(this.Form1_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.infoOuterPanel.ResumeLayout(false);
            this.infoInnerPanel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button FlashARM;
        private System.Windows.Forms.ComboBox PortComboBox;
        private System.Windows.Forms.Button DownloadLogFile;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button FlashCANTrak;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel txtStatus;
        private System.Windows.Forms.ToolStripProgressBar progressBar1;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Button ActivateHandyCAN;
        private System.Windows.Forms.Panel infoOuterPanel;
        private System.Windows.Forms.Panel infoInnerPanel;
        private System.Windows.Forms.Label infoText;
    }
}
