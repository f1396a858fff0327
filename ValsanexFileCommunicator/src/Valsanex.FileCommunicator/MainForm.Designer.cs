namespace Valsanex.FileCommunicator
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if( disposing && components != null )
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.panel1 = new System.Windows.Forms.Panel();
            this.comboBoxMode = new System.Windows.Forms.ComboBox();
            this.radioButtonClient = new System.Windows.Forms.RadioButton();
            this.radioButtonServer = new System.Windows.Forms.RadioButton();
            this.labelHost = new System.Windows.Forms.Label();
            this.textBoxHost = new System.Windows.Forms.TextBox();
            this.labelPort = new System.Windows.Forms.Label();
            this.textBoxPort = new System.Windows.Forms.TextBox();
            this.buttonStart = new System.Windows.Forms.Button();
            this.labelRootDir = new System.Windows.Forms.Label();
            this.textBoxRootDir = new System.Windows.Forms.TextBox();
            this.buttonDownload = new System.Windows.Forms.Button();
            this.progressBarFile = new System.Windows.Forms.ProgressBar();
            this.progressBarBlock = new System.Windows.Forms.ProgressBar();
            this.labelBps = new System.Windows.Forms.Label();
            this.labelCurrentDir = new System.Windows.Forms.Label();
            this.textBoxCurrentDir = new System.Windows.Forms.TextBox();
            this.listViewFiles = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.buttonUpload = new System.Windows.Forms.Button();
            this.buttonDelete = new System.Windows.Forms.Button();
            this.buttonNewDir = new System.Windows.Forms.Button();
            this.comboBoxShare = new System.Windows.Forms.ComboBox();
            this.labelUserInfo = new System.Windows.Forms.Label();
            this.textBoxUserInfo = new System.Windows.Forms.TextBox();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.comboBoxMode);
            this.panel1.Controls.Add(this.radioButtonClient);
            this.panel1.Controls.Add(this.radioButtonServer);
            this.panel1.Location = new System.Drawing.Point(3, 1);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(205, 52);
            this.panel1.TabIndex = 0;
            // 
            // comboBoxMode
            // 
            this.comboBoxMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxMode.FormattingEnabled = true;
            this.comboBoxMode.Items.AddRange(new object[] {
            "圧縮なし",
            "LZ4",
            "GZIP"});
            this.comboBoxMode.Location = new System.Drawing.Point(133, 12);
            this.comboBoxMode.Name = "comboBoxMode";
            this.comboBoxMode.Size = new System.Drawing.Size(69, 20);
            this.comboBoxMode.TabIndex = 2;
            // 
            // radioButtonClient
            // 
            this.radioButtonClient.AutoSize = true;
            this.radioButtonClient.Location = new System.Drawing.Point(73, 14);
            this.radioButtonClient.Name = "radioButtonClient";
            this.radioButtonClient.Size = new System.Drawing.Size(53, 16);
            this.radioButtonClient.TabIndex = 1;
            this.radioButtonClient.Text = "Client";
            this.radioButtonClient.UseVisualStyleBackColor = true;
            this.radioButtonClient.CheckedChanged += new System.EventHandler(this.radioButtonClient_CheckedChanged);
            // 
            // radioButtonServer
            // 
            this.radioButtonServer.AutoSize = true;
            this.radioButtonServer.Location = new System.Drawing.Point(11, 14);
            this.radioButtonServer.Name = "radioButtonServer";
            this.radioButtonServer.Size = new System.Drawing.Size(56, 16);
            this.radioButtonServer.TabIndex = 0;
            this.radioButtonServer.Text = "Server";
            this.radioButtonServer.UseVisualStyleBackColor = true;
            // 
            // labelHost
            // 
            this.labelHost.AutoSize = true;
            this.labelHost.Location = new System.Drawing.Point(12, 56);
            this.labelHost.Name = "labelHost";
            this.labelHost.Size = new System.Drawing.Size(138, 12);
            this.labelHost.TabIndex = 1;
            this.labelHost.Text = "サーバ (ホスト名/IPアドレス)";
            // 
            // textBoxHost
            // 
            this.textBoxHost.Location = new System.Drawing.Point(14, 71);
            this.textBoxHost.Name = "textBoxHost";
            this.textBoxHost.Size = new System.Drawing.Size(194, 19);
            this.textBoxHost.TabIndex = 1;
            // 
            // labelPort
            // 
            this.labelPort.AutoSize = true;
            this.labelPort.Location = new System.Drawing.Point(12, 93);
            this.labelPort.Name = "labelPort";
            this.labelPort.Size = new System.Drawing.Size(75, 12);
            this.labelPort.TabIndex = 1;
            this.labelPort.Text = "サーバ (ポート)";
            // 
            // textBoxPort
            // 
            this.textBoxPort.Location = new System.Drawing.Point(14, 108);
            this.textBoxPort.Name = "textBoxPort";
            this.textBoxPort.Size = new System.Drawing.Size(194, 19);
            this.textBoxPort.TabIndex = 2;
            // 
            // buttonStart
            // 
            this.buttonStart.Location = new System.Drawing.Point(133, 182);
            this.buttonStart.Name = "buttonStart";
            this.buttonStart.Size = new System.Drawing.Size(75, 23);
            this.buttonStart.TabIndex = 4;
            this.buttonStart.Text = "開始";
            this.buttonStart.UseVisualStyleBackColor = true;
            this.buttonStart.Click += new System.EventHandler(this.buttonStart_Click);
            // 
            // labelRootDir
            // 
            this.labelRootDir.AutoSize = true;
            this.labelRootDir.Location = new System.Drawing.Point(12, 130);
            this.labelRootDir.Name = "labelRootDir";
            this.labelRootDir.Size = new System.Drawing.Size(64, 12);
            this.labelRootDir.TabIndex = 5;
            this.labelRootDir.Text = "公開フォルダ";
            // 
            // textBoxRootDir
            // 
            this.textBoxRootDir.Location = new System.Drawing.Point(14, 145);
            this.textBoxRootDir.Multiline = true;
            this.textBoxRootDir.Name = "textBoxRootDir";
            this.textBoxRootDir.Size = new System.Drawing.Size(194, 60);
            this.textBoxRootDir.TabIndex = 3;
            // 
            // buttonDownload
            // 
            this.buttonDownload.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonDownload.Location = new System.Drawing.Point(697, 407);
            this.buttonDownload.Name = "buttonDownload";
            this.buttonDownload.Size = new System.Drawing.Size(75, 23);
            this.buttonDownload.TabIndex = 14;
            this.buttonDownload.Text = "ダウンロード";
            this.buttonDownload.UseVisualStyleBackColor = true;
            this.buttonDownload.Visible = false;
            this.buttonDownload.Click += new System.EventHandler(this.buttonDownload_Click);
            // 
            // progressBarFile
            // 
            this.progressBarFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.progressBarFile.Location = new System.Drawing.Point(14, 323);
            this.progressBarFile.Name = "progressBarFile";
            this.progressBarFile.Size = new System.Drawing.Size(194, 20);
            this.progressBarFile.TabIndex = 8;
            this.progressBarFile.Visible = false;
            // 
            // progressBarBlock
            // 
            this.progressBarBlock.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.progressBarBlock.Location = new System.Drawing.Point(14, 349);
            this.progressBarBlock.Name = "progressBarBlock";
            this.progressBarBlock.Size = new System.Drawing.Size(194, 20);
            this.progressBarBlock.TabIndex = 8;
            this.progressBarBlock.Visible = false;
            // 
            // labelBps
            // 
            this.labelBps.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.labelBps.Location = new System.Drawing.Point(12, 376);
            this.labelBps.Name = "labelBps";
            this.labelBps.Size = new System.Drawing.Size(198, 23);
            this.labelBps.TabIndex = 9;
            this.labelBps.Visible = false;
            // 
            // labelCurrentDir
            // 
            this.labelCurrentDir.AutoSize = true;
            this.labelCurrentDir.Location = new System.Drawing.Point(296, 14);
            this.labelCurrentDir.Name = "labelCurrentDir";
            this.labelCurrentDir.Size = new System.Drawing.Size(11, 12);
            this.labelCurrentDir.TabIndex = 3;
            this.labelCurrentDir.Text = "/";
            this.labelCurrentDir.Visible = false;
            this.labelCurrentDir.Click += new System.EventHandler(this.labelCurrentDir_Click);
            // 
            // textBoxCurrentDir
            // 
            this.textBoxCurrentDir.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxCurrentDir.Location = new System.Drawing.Point(296, 12);
            this.textBoxCurrentDir.Name = "textBoxCurrentDir";
            this.textBoxCurrentDir.Size = new System.Drawing.Size(476, 19);
            this.textBoxCurrentDir.TabIndex = 5;
            this.textBoxCurrentDir.Text = "/";
            this.textBoxCurrentDir.Visible = false;
            this.textBoxCurrentDir.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textBoxCurrentDir_KeyPress);
            this.textBoxCurrentDir.Leave += new System.EventHandler(this.textBoxCurrentDir_Leave);
            // 
            // listViewFiles
            // 
            this.listViewFiles.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listViewFiles.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3});
            this.listViewFiles.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.listViewFiles.LabelEdit = true;
            this.listViewFiles.Location = new System.Drawing.Point(216, 37);
            this.listViewFiles.Name = "listViewFiles";
            this.listViewFiles.Size = new System.Drawing.Size(556, 363);
            this.listViewFiles.TabIndex = 10;
            this.listViewFiles.UseCompatibleStateImageBehavior = false;
            this.listViewFiles.View = System.Windows.Forms.View.Details;
            this.listViewFiles.Visible = false;
            this.listViewFiles.AfterLabelEdit += new System.Windows.Forms.LabelEditEventHandler(this.listViewFiles_AfterLabelEdit);
            this.listViewFiles.BeforeLabelEdit += new System.Windows.Forms.LabelEditEventHandler(this.listViewFiles_BeforeLabelEdit);
            this.listViewFiles.DoubleClick += new System.EventHandler(this.listViewFiles_DoubleClick);
            this.listViewFiles.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.listViewFiles_KeyPress);
            this.listViewFiles.KeyUp += new System.Windows.Forms.KeyEventHandler(this.listViewFiles_KeyUp);
            this.listViewFiles.Resize += new System.EventHandler(this.listViewFiles_Resize);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "ファイル名";
            this.columnHeader1.Width = 340;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Width = 110;
            // 
            // columnHeader3
            // 
            this.columnHeader3.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.columnHeader3.Width = 80;
            // 
            // buttonUpload
            // 
            this.buttonUpload.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonUpload.Location = new System.Drawing.Point(616, 407);
            this.buttonUpload.Name = "buttonUpload";
            this.buttonUpload.Size = new System.Drawing.Size(75, 23);
            this.buttonUpload.TabIndex = 13;
            this.buttonUpload.Text = "アップロード";
            this.buttonUpload.UseVisualStyleBackColor = true;
            this.buttonUpload.Visible = false;
            this.buttonUpload.Click += new System.EventHandler(this.buttonUpload_Click);
            // 
            // buttonDelete
            // 
            this.buttonDelete.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonDelete.Location = new System.Drawing.Point(322, 406);
            this.buttonDelete.Name = "buttonDelete";
            this.buttonDelete.Size = new System.Drawing.Size(75, 23);
            this.buttonDelete.TabIndex = 12;
            this.buttonDelete.Text = "削除";
            this.buttonDelete.UseVisualStyleBackColor = true;
            this.buttonDelete.Visible = false;
            this.buttonDelete.Click += new System.EventHandler(this.buttonDelete_Click);
            // 
            // buttonNewDir
            // 
            this.buttonNewDir.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonNewDir.Location = new System.Drawing.Point(216, 406);
            this.buttonNewDir.Name = "buttonNewDir";
            this.buttonNewDir.Size = new System.Drawing.Size(100, 23);
            this.buttonNewDir.TabIndex = 11;
            this.buttonNewDir.Text = "新しいフォルダ";
            this.buttonNewDir.UseVisualStyleBackColor = true;
            this.buttonNewDir.Visible = false;
            this.buttonNewDir.Click += new System.EventHandler(this.buttonNewDir_Click);
            // 
            // comboBoxShare
            // 
            this.comboBoxShare.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxShare.FormattingEnabled = true;
            this.comboBoxShare.Location = new System.Drawing.Point(216, 12);
            this.comboBoxShare.Name = "comboBoxShare";
            this.comboBoxShare.Size = new System.Drawing.Size(74, 20);
            this.comboBoxShare.TabIndex = 15;
            this.comboBoxShare.Visible = false;
            this.comboBoxShare.SelectedIndexChanged += new System.EventHandler(this.comboBoxShare_SelectedIndexChanged);
            // 
            // labelUserInfo
            // 
            this.labelUserInfo.AutoSize = true;
            this.labelUserInfo.Location = new System.Drawing.Point(12, 208);
            this.labelUserInfo.Name = "labelUserInfo";
            this.labelUserInfo.Size = new System.Drawing.Size(65, 12);
            this.labelUserInfo.TabIndex = 5;
            this.labelUserInfo.Text = "ログイン情報";
            // 
            // textBoxUserInfo
            // 
            this.textBoxUserInfo.Location = new System.Drawing.Point(14, 223);
            this.textBoxUserInfo.Multiline = true;
            this.textBoxUserInfo.Name = "textBoxUserInfo";
            this.textBoxUserInfo.Size = new System.Drawing.Size(194, 60);
            this.textBoxUserInfo.TabIndex = 3;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(784, 442);
            this.Controls.Add(this.comboBoxShare);
            this.Controls.Add(this.buttonNewDir);
            this.Controls.Add(this.buttonDelete);
            this.Controls.Add(this.buttonUpload);
            this.Controls.Add(this.listViewFiles);
            this.Controls.Add(this.textBoxCurrentDir);
            this.Controls.Add(this.labelBps);
            this.Controls.Add(this.progressBarBlock);
            this.Controls.Add(this.progressBarFile);
            this.Controls.Add(this.buttonDownload);
            this.Controls.Add(this.labelUserInfo);
            this.Controls.Add(this.labelRootDir);
            this.Controls.Add(this.buttonStart);
            this.Controls.Add(this.labelCurrentDir);
            this.Controls.Add(this.textBoxUserInfo);
            this.Controls.Add(this.textBoxRootDir);
            this.Controls.Add(this.textBoxPort);
            this.Controls.Add(this.textBoxHost);
            this.Controls.Add(this.labelPort);
            this.Controls.Add(this.labelHost);
            this.Controls.Add(this.panel1);
            this.MinimumSize = new System.Drawing.Size(800, 480);
            this.Name = "MainForm";
            this.Text = "VALSANEX File Communicator";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.RadioButton radioButtonClient;
        private System.Windows.Forms.RadioButton radioButtonServer;
        private System.Windows.Forms.Label labelHost;
        private System.Windows.Forms.TextBox textBoxHost;
        private System.Windows.Forms.Label labelPort;
        private System.Windows.Forms.TextBox textBoxPort;
        private System.Windows.Forms.Button buttonStart;
        private System.Windows.Forms.Label labelRootDir;
        private System.Windows.Forms.TextBox textBoxRootDir;
        private System.Windows.Forms.Button buttonDownload;
        private System.Windows.Forms.ProgressBar progressBarFile;
        private System.Windows.Forms.ProgressBar progressBarBlock;
        private System.Windows.Forms.Label labelBps;
        private System.Windows.Forms.ComboBox comboBoxMode;
        private System.Windows.Forms.Label labelCurrentDir;
        private System.Windows.Forms.TextBox textBoxCurrentDir;
        private System.Windows.Forms.ListView listViewFiles;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.Button buttonUpload;
        private System.Windows.Forms.Button buttonDelete;
        private System.Windows.Forms.Button buttonNewDir;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.ComboBox comboBoxShare;
        private System.Windows.Forms.Label labelUserInfo;
        private System.Windows.Forms.TextBox textBoxUserInfo;
    }
}
