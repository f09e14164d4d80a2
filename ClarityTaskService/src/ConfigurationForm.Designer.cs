namespace ClarityTaskService
{
    partial class ConfigurationForm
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigurationForm));
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabConfig = new System.Windows.Forms.TabPage();
            this.btnTestConn = new System.Windows.Forms.Button();
            this.label8 = new System.Windows.Forms.Label();
            this.tbReleaseInterval = new System.Windows.Forms.TextBox();
            this.label9 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.tbPollingInterval = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.btnHostDelete = new System.Windows.Forms.Button();
            this.btnEdit = new System.Windows.Forms.Button();
            this.btnAdd = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.lvHosts = new System.Windows.Forms.ListView();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.cbRevit2026Prod = new System.Windows.Forms.ComboBox();
            this.label13 = new System.Windows.Forms.Label();
            this.cbRevit2023Prod = new System.Windows.Forms.ComboBox();
            this.label14 = new System.Windows.Forms.Label();
            this.cbRevit2022Prod = new System.Windows.Forms.ComboBox();
            this.label23 = new System.Windows.Forms.Label();
            this.cbRevit2024Prod = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.cbUseViewer = new System.Windows.Forms.CheckBox();
            this.taskConfigurationBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.cbRevit2025Prod = new System.Windows.Forms.ComboBox();
            this.label10 = new System.Windows.Forms.Label();
            this.cbRunHidden = new System.Windows.Forms.CheckBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.timePick2 = new System.Windows.Forms.DateTimePicker();
            this.timePick1 = new System.Windows.Forms.DateTimePicker();
            this.lblTimeStop = new System.Windows.Forms.Label();
            this.lblTimeStart = new System.Windows.Forms.Label();
            this.rbSelectedTime = new System.Windows.Forms.RadioButton();
            this.rb24hr = new System.Windows.Forms.RadioButton();
            this.tabOptions = new System.Windows.Forms.TabPage();
            this.gbMisc = new System.Windows.Forms.GroupBox();
            this.cbAdjustDesktopConnectorProjects = new System.Windows.Forms.CheckBox();
            this.cbUseIMSLogin = new System.Windows.Forms.CheckBox();
            this.cbPreventDisplaySleep = new System.Windows.Forms.CheckBox();
            this.cbUpdateAsService = new System.Windows.Forms.CheckBox();
            this.cbSuppressRevitDlgs = new System.Windows.Forms.CheckBox();
            this.cbPreempt = new System.Windows.Forms.CheckBox();
            this.cbUserAddin = new System.Windows.Forms.CheckBox();
            this.cbSendOpenTimes = new System.Windows.Forms.CheckBox();
            this.gbCleanup = new System.Windows.Forms.GroupBox();
            this.cbPeriodicCleanupBIM360 = new System.Windows.Forms.CheckBox();
            this.cbPeriodicCleanup = new System.Windows.Forms.CheckBox();
            this.cbPeriodicCleanArtifacts = new System.Windows.Forms.CheckBox();
            this.cbPeriodicTempCleanup = new System.Windows.Forms.CheckBox();
            this.cbFinishDeadTasks = new System.Windows.Forms.CheckBox();
            this.gbTask = new System.Windows.Forms.GroupBox();
            this.label18 = new System.Windows.Forms.Label();
            this.cbValidatePaths = new System.Windows.Forms.CheckBox();
            this.cbValidateBIM360Login = new System.Windows.Forms.CheckBox();
            this.tbMaxPing = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.cbEnableUpgrades = new System.Windows.Forms.CheckBox();
            this.cbPingTest = new System.Windows.Forms.CheckBox();
            this.cbOffice = new System.Windows.Forms.ComboBox();
            this.label17 = new System.Windows.Forms.Label();
            this.btnBrowseScript = new System.Windows.Forms.Button();
            this.tbScriptFolder = new System.Windows.Forms.TextBox();
            this.label16 = new System.Windows.Forms.Label();
            this.cbOverrideUNC = new System.Windows.Forms.CheckBox();
            this.comboBoxPDFDriverType = new System.Windows.Forms.ComboBox();
            this.label15 = new System.Windows.Forms.Label();
            this.btnBrowseArtifacts = new System.Windows.Forms.Button();
            this.btnBrowseTemp = new System.Windows.Forms.Button();
            this.label12 = new System.Windows.Forms.Label();
            this.tbAutoShutdown = new System.Windows.Forms.TextBox();
            this.label11 = new System.Windows.Forms.Label();
            this.tbArtifactFolder = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.tbRevitFiles = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.taskServerInstances = new System.Windows.Forms.TabPage();
            this.multipleRevitInstances = new System.Windows.Forms.GroupBox();
            this.cbUseOtherPDFDrivers = new System.Windows.Forms.CheckBox();
            this.tbMaximumInstanceNumber = new System.Windows.Forms.TextBox();
            this.lbMaxRevits = new System.Windows.Forms.Label();
            this.tbMaxMemoryConsumption = new System.Windows.Forms.TextBox();
            this.lbMaxMemory = new System.Windows.Forms.Label();
            this.cbAllowMultiple = new System.Windows.Forms.CheckBox();
            this.cbAllowMultipleRevitInstances = new System.Windows.Forms.CheckBox();
            this.tabRevit = new System.Windows.Forms.TabPage();
            this.cbResetFailedTasks = new System.Windows.Forms.CheckBox();
            this.btnRemoveDialog = new System.Windows.Forms.Button();
            this.btnAddDialog = new System.Windows.Forms.Button();
            this.dgvDialogs = new System.Windows.Forms.DataGridView();
            this.colDialogId = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colAnswer = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.label34 = new System.Windows.Forms.Label();
            this.label35 = new System.Windows.Forms.Label();
            this.clbRevitErrors = new System.Windows.Forms.CheckedListBox();
            this.cbRevitErrorHandling = new System.Windows.Forms.ComboBox();
            this.label33 = new System.Windows.Forms.Label();
            this.label32 = new System.Windows.Forms.Label();
            this.label31 = new System.Windows.Forms.Label();
            this.label30 = new System.Windows.Forms.Label();
            this.tpWinService = new System.Windows.Forms.TabPage();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.label29 = new System.Windows.Forms.Label();
            this.label28 = new System.Windows.Forms.Label();
            this.label27 = new System.Windows.Forms.Label();
            this.label26 = new System.Windows.Forms.Label();
            this.label25 = new System.Windows.Forms.Label();
            this.label24 = new System.Windows.Forms.Label();
            this.btnStopStartService = new System.Windows.Forms.Button();
            this.lbServerStatus = new System.Windows.Forms.Label();
            this.lbServe = new System.Windows.Forms.Label();
            this.tabLog = new System.Windows.Forms.TabPage();
            this.btnSendDiagnostics = new System.Windows.Forms.Button();
            this.rtbLog = new System.Windows.Forms.RichTextBox();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabel2 = new System.Windows.Forms.ToolStripStatusLabel();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.openToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabConfig.SuspendLayout();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.taskConfigurationBindingSource)).BeginInit();
            this.groupBox3.SuspendLayout();
            this.tabOptions.SuspendLayout();
            this.gbMisc.SuspendLayout();
            this.gbCleanup.SuspendLayout();
            this.gbTask.SuspendLayout();
            this.taskServerInstances.SuspendLayout();
            this.multipleRevitInstances.SuspendLayout();
            this.tabRevit.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvDialogs)).BeginInit();
            this.tpWinService.SuspendLayout();
            this.tabLog.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // taskConfigurationBindingSource
            // 
            this.taskConfigurationBindingSource.DataSource = typeof(Clarity.DistributedTasks.TaskConfiguration);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.tabControl1);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.AutoScroll = true;
            this.splitContainer1.Panel2.Controls.Add(this.statusStrip1);
            this.splitContainer1.Panel2.Controls.Add(this.btnCancel);
            this.splitContainer1.Panel2.Controls.Add(this.btnOK);
            this.splitContainer1.Size = new System.Drawing.Size(555, 653);
            this.splitContainer1.SplitterDistance = 570;
            this.splitContainer1.TabIndex = 1;
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabConfig);
            this.tabControl1.Controls.Add(this.tabOptions);
            this.tabControl1.Controls.Add(this.taskServerInstances);
            this.tabControl1.Controls.Add(this.tabRevit);
            this.tabControl1.Controls.Add(this.tpWinService);
            this.tabControl1.Controls.Add(this.tabLog);
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Location = new System.Drawing.Point(0, 0);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(555, 570);
            this.tabControl1.TabIndex = 0;
            this.tabControl1.SelectedIndexChanged += new System.EventHandler(this.onTabChange);
            this.tabControl1.TabIndexChanged += new System.EventHandler(this.onTabIndexChanged);
            // 
            // tabConfig
            // 
            this.tabConfig.AutoScroll = true;
            this.tabConfig.Controls.Add(this.btnTestConn);
            this.tabConfig.Controls.Add(this.label8);
            this.tabConfig.Controls.Add(this.tbReleaseInterval);
            this.tabConfig.Controls.Add(this.label9);
            this.tabConfig.Controls.Add(this.label7);
            this.tabConfig.Controls.Add(this.tbPollingInterval);
            this.tabConfig.Controls.Add(this.label6);
            this.tabConfig.Controls.Add(this.btnHostDelete);
            this.tabConfig.Controls.Add(this.btnEdit);
            this.tabConfig.Controls.Add(this.btnAdd);
            this.tabConfig.Controls.Add(this.label1);
            this.tabConfig.Controls.Add(this.lvHosts);
            this.tabConfig.Controls.Add(this.groupBox1);
            this.tabConfig.Controls.Add(this.groupBox3);
            this.tabConfig.Location = new System.Drawing.Point(4, 22);
            this.tabConfig.Margin = new System.Windows.Forms.Padding(2);
            this.tabConfig.Name = "tabConfig";
            this.tabConfig.Padding = new System.Windows.Forms.Padding(2);
            this.tabConfig.Size = new System.Drawing.Size(547, 544);
            this.tabConfig.TabIndex = 1;
            this.tabConfig.Text = "Configuration";
            this.tabConfig.UseVisualStyleBackColor = true;
            // 
            // btnTestConn
            // 
            this.btnTestConn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnTestConn.Location = new System.Drawing.Point(401, 142);
            this.btnTestConn.Name = "btnTestConn";
            this.btnTestConn.Size = new System.Drawing.Size(75, 31);
            this.btnTestConn.TabIndex = 4;
            this.btnTestConn.Text = "&Test";
            this.toolTip1.SetToolTip(this.btnTestConn, "Test Connections to Servers");
            this.btnTestConn.UseVisualStyleBackColor = true;
            this.btnTestConn.Click += new System.EventHandler(this.btnTestConn_Click);
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(400, 188);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(43, 13);
            this.label8.TabIndex = 21;
            this.label8.Text = "minutes";
            // 
            // tbReleaseInterval
            // 
            this.tbReleaseInterval.Location = new System.Drawing.Point(352, 186);
            this.tbReleaseInterval.Name = "tbReleaseInterval";
            this.tbReleaseInterval.Size = new System.Drawing.Size(46, 20);
            this.tbReleaseInterval.TabIndex = 6;
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(258, 188);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(87, 13);
            this.label9.TabIndex = 19;
            this.label9.Text = "Release Interval:";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(173, 188);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(43, 13);
            this.label7.TabIndex = 18;
            this.label7.Text = "minutes";
            // 
            // tbPollingInterval
            // 
            this.tbPollingInterval.Location = new System.Drawing.Point(122, 186);
            this.tbPollingInterval.Name = "tbPollingInterval";
            this.tbPollingInterval.Size = new System.Drawing.Size(45, 20);
            this.tbPollingInterval.TabIndex = 5;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(28, 188);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(79, 13);
            this.label6.TabIndex = 16;
            this.label6.Text = "Polling Interval:";
            // 
            // btnHostDelete
            // 
            this.btnHostDelete.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnHostDelete.Location = new System.Drawing.Point(401, 105);
            this.btnHostDelete.Name = "btnHostDelete";
            this.btnHostDelete.Size = new System.Drawing.Size(75, 31);
            this.btnHostDelete.TabIndex = 3;
            this.btnHostDelete.Text = "&Delete";
            this.btnHostDelete.UseVisualStyleBackColor = true;
            this.btnHostDelete.Click += new System.EventHandler(this.btnHostDelete_Click);
            // 
            // btnEdit
            // 
            this.btnEdit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnEdit.Location = new System.Drawing.Point(401, 68);
            this.btnEdit.Name = "btnEdit";
            this.btnEdit.Size = new System.Drawing.Size(75, 31);
            this.btnEdit.TabIndex = 2;
            this.btnEdit.Text = "&Edit";
            this.btnEdit.UseVisualStyleBackColor = true;
            this.btnEdit.Click += new System.EventHandler(this.btnEdit_Click);
            // 
            // btnAdd
            // 
            this.btnAdd.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnAdd.Location = new System.Drawing.Point(401, 31);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new System.Drawing.Size(75, 31);
            this.btnAdd.TabIndex = 1;
            this.btnAdd.Text = "&Add";
            this.btnAdd.UseVisualStyleBackColor = true;
            this.btnAdd.Click += new System.EventHandler(this.button1_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(28, 13);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(71, 13);
            this.label1.TabIndex = 12;
            this.label1.Text = "Host Servers:";
            // 
            // lvHosts
            // 
            this.lvHosts.HideSelection = false;
            this.lvHosts.LargeImageList = this.imageList1;
            this.lvHosts.Location = new System.Drawing.Point(31, 31);
            this.lvHosts.Margin = new System.Windows.Forms.Padding(5);
            this.lvHosts.Name = "lvHosts";
            this.lvHosts.ShowItemToolTips = true;
            this.lvHosts.Size = new System.Drawing.Size(342, 142);
            this.lvHosts.SmallImageList = this.imageList1;
            this.lvHosts.TabIndex = 0;
            this.lvHosts.UseCompatibleStateImageBehavior = false;
            this.lvHosts.View = System.Windows.Forms.View.SmallIcon;
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "Likely_unavail.png");
            this.imageList1.Images.SetKeyName(1, "GreenFlag.png");
            this.imageList1.Images.SetKeyName(2, "Warning.png");
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.cbRevit2026Prod);
            this.groupBox1.Controls.Add(this.label13);
            this.groupBox1.Controls.Add(this.cbRevit2023Prod);
            this.groupBox1.Controls.Add(this.label14);
            this.groupBox1.Controls.Add(this.cbRevit2022Prod);
            this.groupBox1.Controls.Add(this.label23);
            this.groupBox1.Controls.Add(this.cbRevit2024Prod);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.cbUseViewer);
            this.groupBox1.Controls.Add(this.cbRevit2025Prod);
            this.groupBox1.Controls.Add(this.label10);
            this.groupBox1.Controls.Add(this.cbRunHidden);
            this.groupBox1.Location = new System.Drawing.Point(28, 218);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(688, 190);
            this.groupBox1.TabIndex = 10;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Revit Configuration";
            // 
            // cbRevit2026Prod
            // 
            this.cbRevit2026Prod.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbRevit2026Prod.FormattingEnabled = true;
            this.cbRevit2026Prod.Location = new System.Drawing.Point(148, 26);
            this.cbRevit2026Prod.Name = "cbRevit2026Prod";
            this.cbRevit2026Prod.Size = new System.Drawing.Size(255, 21);
            this.cbRevit2026Prod.TabIndex = 21;
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(19, 32);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(102, 13);
            this.label13.TabIndex = 22;
            this.label13.Text = "Revit 2026 Product:";
            // 
            // cbRevit2023Prod
            // 
            this.cbRevit2023Prod.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbRevit2023Prod.FormattingEnabled = true;
            this.cbRevit2023Prod.Location = new System.Drawing.Point(147, 106);
            this.cbRevit2023Prod.Name = "cbRevit2023Prod";
            this.cbRevit2023Prod.Size = new System.Drawing.Size(255, 21);
            this.cbRevit2023Prod.TabIndex = 19;
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(19, 114);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(102, 13);
            this.label14.TabIndex = 20;
            this.label14.Text = "Revit 2023 Product:";
            // 
            // cbRevit2022Prod
            // 
            this.cbRevit2022Prod.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbRevit2022Prod.FormattingEnabled = true;
            this.cbRevit2022Prod.Location = new System.Drawing.Point(147, 133);
            this.cbRevit2022Prod.Name = "cbRevit2022Prod";
            this.cbRevit2022Prod.Size = new System.Drawing.Size(255, 21);
            this.cbRevit2022Prod.TabIndex = 17;
            // 
            // label23
            // 
            this.label23.AutoSize = true;
            this.label23.Location = new System.Drawing.Point(20, 143);
            this.label23.Name = "label23";
            this.label23.Size = new System.Drawing.Size(102, 13);
            this.label23.TabIndex = 18;
            this.label23.Text = "Revit 2022 Product:";
            // 
            // cbRevit2024Prod
            // 
            this.cbRevit2024Prod.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbRevit2024Prod.FormattingEnabled = true;
            this.cbRevit2024Prod.Location = new System.Drawing.Point(147, 81);
            this.cbRevit2024Prod.Name = "cbRevit2024Prod";
            this.cbRevit2024Prod.Size = new System.Drawing.Size(255, 21);
            this.cbRevit2024Prod.TabIndex = 2;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(18, 87);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(102, 13);
            this.label3.TabIndex = 14;
            this.label3.Text = "Revit 2024 Product:";
            // 
            // cbUseViewer
            // 
            this.cbUseViewer.AutoSize = true;
            this.cbUseViewer.DataBindings.Add(new System.Windows.Forms.Binding("Checked", this.taskConfigurationBindingSource, "UseViewer", true));
            this.cbUseViewer.Location = new System.Drawing.Point(295, 164);
            this.cbUseViewer.Name = "cbUseViewer";
            this.cbUseViewer.Size = new System.Drawing.Size(80, 17);
            this.cbUseViewer.TabIndex = 4;
            this.cbUseViewer.Text = "Use Viewer";
            this.cbUseViewer.UseVisualStyleBackColor = true;
            // 
            // cbRevit2025Prod
            // 
            this.cbRevit2025Prod.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbRevit2025Prod.FormattingEnabled = true;
            this.cbRevit2025Prod.Location = new System.Drawing.Point(147, 53);
            this.cbRevit2025Prod.Name = "cbRevit2025Prod";
            this.cbRevit2025Prod.Size = new System.Drawing.Size(255, 21);
            this.cbRevit2025Prod.TabIndex = 3;
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(18, 59);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(102, 13);
            this.label10.TabIndex = 3;
            this.label10.Text = "Revit 2025 Product:";
            // 
            // cbRunHidden
            // 
            this.cbRunHidden.AutoSize = true;
            this.cbRunHidden.DataBindings.Add(new System.Windows.Forms.Binding("Checked", this.taskConfigurationBindingSource, "RunHidden", true));
            this.cbRunHidden.Location = new System.Drawing.Point(160, 164);
            this.cbRunHidden.Name = "cbRunHidden";
            this.cbRunHidden.Size = new System.Drawing.Size(83, 17);
            this.cbRunHidden.TabIndex = 2;
            this.cbRunHidden.Text = "Run Hidden";
            this.cbRunHidden.UseVisualStyleBackColor = true;
            // 
            // groupBox3
            // 
            this.groupBox3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox3.Controls.Add(this.timePick2);
            this.groupBox3.Controls.Add(this.timePick1);
            this.groupBox3.Controls.Add(this.lblTimeStop);
            this.groupBox3.Controls.Add(this.lblTimeStart);
            this.groupBox3.Controls.Add(this.rbSelectedTime);
            this.groupBox3.Controls.Add(this.rb24hr);
            this.groupBox3.Location = new System.Drawing.Point(29, 422);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(687, 108);
            this.groupBox3.TabIndex = 9;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Schedule: When Tasks Can Be Run On This Machine";
            // 
            // timePick2
            // 
            this.timePick2.DataBindings.Add(new System.Windows.Forms.Binding("Value", this.taskConfigurationBindingSource, "EndTime", true));
            this.timePick2.Format = System.Windows.Forms.DateTimePickerFormat.Time;
            this.timePick2.Location = new System.Drawing.Point(248, 75);
            this.timePick2.Name = "timePick2";
            this.timePick2.ShowUpDown = true;
            this.timePick2.Size = new System.Drawing.Size(117, 20);
            this.timePick2.TabIndex = 2;
            // 
            // timePick1
            // 
            this.timePick1.DataBindings.Add(new System.Windows.Forms.Binding("Value", this.taskConfigurationBindingSource, "StartingTime", true));
            this.timePick1.Format = System.Windows.Forms.DateTimePickerFormat.Time;
            this.timePick1.Location = new System.Drawing.Point(247, 47);
            this.timePick1.Name = "timePick1";
            this.timePick1.ShowUpDown = true;
            this.timePick1.Size = new System.Drawing.Size(117, 20);
            this.timePick1.TabIndex = 1;
            // 
            // lblTimeStop
            // 
            this.lblTimeStop.AutoSize = true;
            this.lblTimeStop.Location = new System.Drawing.Point(185, 78);
            this.lblTimeStop.Name = "lblTimeStop";
            this.lblTimeStop.Size = new System.Drawing.Size(43, 13);
            this.lblTimeStop.TabIndex = 3;
            this.lblTimeStop.Text = "Ending:";
            // 
            // lblTimeStart
            // 
            this.lblTimeStart.AutoSize = true;
            this.lblTimeStart.Location = new System.Drawing.Point(181, 50);
            this.lblTimeStart.Name = "lblTimeStart";
            this.lblTimeStart.Size = new System.Drawing.Size(46, 13);
            this.lblTimeStart.TabIndex = 2;
            this.lblTimeStart.Text = "Starting:";
            // 
            // rbSelectedTime
            // 
            this.rbSelectedTime.AutoSize = true;
            this.rbSelectedTime.Location = new System.Drawing.Point(165, 23);
            this.rbSelectedTime.Name = "rbSelectedTime";
            this.rbSelectedTime.Size = new System.Drawing.Size(96, 17);
            this.rbSelectedTime.TabIndex = 1;
            this.rbSelectedTime.TabStop = true;
            this.rbSelectedTime.Text = "Selected Time:";
            this.rbSelectedTime.UseVisualStyleBackColor = true;
            this.rbSelectedTime.CheckedChanged += new System.EventHandler(this.onScheduleCheckChanged);
            // 
            // rb24hr
            // 
            this.rb24hr.AutoSize = true;
            this.rb24hr.Checked = true;
            this.rb24hr.Location = new System.Drawing.Point(25, 23);
            this.rb24hr.Name = "rb24hr";
            this.rb24hr.Size = new System.Drawing.Size(92, 17);
            this.rb24hr.TabIndex = 0;
            this.rb24hr.TabStop = true;
            this.rb24hr.Text = "24 Hours/Day";
            this.rb24hr.UseVisualStyleBackColor = true;
            this.rb24hr.CheckedChanged += new System.EventHandler(this.onScheduleCheckChanged);
            // 
            // tabOptions
            // 
            this.tabOptions.AutoScroll = true;
            this.tabOptions.Controls.Add(this.gbMisc);
            this.tabOptions.Controls.Add(this.gbCleanup);
            this.tabOptions.Controls.Add(this.gbTask);
            this.tabOptions.Controls.Add(this.cbOffice);
            this.tabOptions.Controls.Add(this.label17);
            this.tabOptions.Controls.Add(this.btnBrowseScript);
            this.tabOptions.Controls.Add(this.tbScriptFolder);
            this.tabOptions.Controls.Add(this.label16);
            this.tabOptions.Controls.Add(this.cbOverrideUNC);
            this.tabOptions.Controls.Add(this.comboBoxPDFDriverType);
            this.tabOptions.Controls.Add(this.label15);
            this.tabOptions.Controls.Add(this.btnBrowseArtifacts);
            this.tabOptions.Controls.Add(this.btnBrowseTemp);
            this.tabOptions.Controls.Add(this.label12);
            this.tabOptions.Controls.Add(this.tbAutoShutdown);
            this.tabOptions.Controls.Add(this.label11);
            this.tabOptions.Controls.Add(this.tbArtifactFolder);
            this.tabOptions.Controls.Add(this.label5);
            this.tabOptions.Controls.Add(this.tbRevitFiles);
            this.tabOptions.Controls.Add(this.label4);
            this.tabOptions.Location = new System.Drawing.Point(4, 22);
            this.tabOptions.Margin = new System.Windows.Forms.Padding(2);
            this.tabOptions.Name = "tabOptions";
            this.tabOptions.Padding = new System.Windows.Forms.Padding(2);
            this.tabOptions.Size = new System.Drawing.Size(547, 544);
            this.tabOptions.TabIndex = 3;
            this.tabOptions.Text = "Options";
            this.tabOptions.UseVisualStyleBackColor = true;
            // 
            // gbMisc
            // 
            this.gbMisc.Controls.Add(this.cbAdjustDesktopConnectorProjects);
            this.gbMisc.Controls.Add(this.cbUseIMSLogin);
            this.gbMisc.Controls.Add(this.cbPreventDisplaySleep);
            this.gbMisc.Controls.Add(this.cbUpdateAsService);
            this.gbMisc.Controls.Add(this.cbSuppressRevitDlgs);
            this.gbMisc.Controls.Add(this.cbPreempt);
            this.gbMisc.Controls.Add(this.cbUserAddin);
            this.gbMisc.Controls.Add(this.cbSendOpenTimes);
            this.gbMisc.Location = new System.Drawing.Point(13, 412);
            this.gbMisc.Name = "gbMisc";
            this.gbMisc.Size = new System.Drawing.Size(509, 119);
            this.gbMisc.TabIndex = 34;
            this.gbMisc.TabStop = false;
            this.gbMisc.Text = "Misc";
            // 
            // cbAdjustDesktopConnectorProjects
            // 
            this.cbAdjustDesktopConnectorProjects.AutoSize = true;
            this.cbAdjustDesktopConnectorProjects.Location = new System.Drawing.Point(280, 66);
            this.cbAdjustDesktopConnectorProjects.Name = "cbAdjustDesktopConnectorProjects";
            this.cbAdjustDesktopConnectorProjects.Size = new System.Drawing.Size(217, 17);
            this.cbAdjustDesktopConnectorProjects.TabIndex = 7;
            this.cbAdjustDesktopConnectorProjects.Text = "Auto-Select Desktop Connector Projects";
            this.cbAdjustDesktopConnectorProjects.UseVisualStyleBackColor = true;
            // 
            // cbUseIMSLogin
            // 
            this.cbUseIMSLogin.AutoSize = true;
            this.cbUseIMSLogin.Location = new System.Drawing.Point(280, 88);
            this.cbUseIMSLogin.Name = "cbUseIMSLogin";
            this.cbUseIMSLogin.Size = new System.Drawing.Size(156, 17);
            this.cbUseIMSLogin.TabIndex = 6;
            this.cbUseIMSLogin.Text = "Use ProjectWise IMS Login";
            this.cbUseIMSLogin.UseVisualStyleBackColor = true;
            this.cbUseIMSLogin.Visible = false;
            // 
            // cbPreventDisplaySleep
            // 
            this.cbPreventDisplaySleep.AutoSize = true;
            this.cbPreventDisplaySleep.Location = new System.Drawing.Point(280, 43);
            this.cbPreventDisplaySleep.Name = "cbPreventDisplaySleep";
            this.cbPreventDisplaySleep.Size = new System.Drawing.Size(142, 17);
            this.cbPreventDisplaySleep.TabIndex = 5;
            this.cbPreventDisplaySleep.Text = "Prevent Display to Sleep";
            this.cbPreventDisplaySleep.UseVisualStyleBackColor = true;
            // 
            // cbUpdateAsService
            // 
            this.cbUpdateAsService.AutoSize = true;
            this.cbUpdateAsService.Location = new System.Drawing.Point(280, 19);
            this.cbUpdateAsService.Name = "cbUpdateAsService";
            this.cbUpdateAsService.Size = new System.Drawing.Size(126, 17);
            this.cbUpdateAsService.TabIndex = 4;
            this.cbUpdateAsService.Text = "Updater as a Service";
            this.cbUpdateAsService.UseVisualStyleBackColor = true;
            // 
            // cbSuppressRevitDlgs
            // 
            this.cbSuppressRevitDlgs.AutoSize = true;
            this.cbSuppressRevitDlgs.Location = new System.Drawing.Point(13, 21);
            this.cbSuppressRevitDlgs.Name = "cbSuppressRevitDlgs";
            this.cbSuppressRevitDlgs.Size = new System.Drawing.Size(204, 17);
            this.cbSuppressRevitDlgs.TabIndex = 0;
            this.cbSuppressRevitDlgs.Text = "Suppress Revit and AutoCAD Dialogs";
            this.cbSuppressRevitDlgs.UseVisualStyleBackColor = true;
            // 
            // cbPreempt
            // 
            this.cbPreempt.AutoSize = true;
            this.cbPreempt.Location = new System.Drawing.Point(13, 87);
            this.cbPreempt.Name = "cbPreempt";
            this.cbPreempt.Size = new System.Drawing.Size(263, 17);
            this.cbPreempt.TabIndex = 3;
            this.cbPreempt.Text = "Perform Task Post Actions Locally (when possible)";
            this.toolTip1.SetToolTip(this.cbPreempt, "Task Post Actions are generally performed on the host server. When possible, perform the actions HERE.");
            this.cbPreempt.UseVisualStyleBackColor = true;
            // 
            // cbUserAddin
            // 
            this.cbUserAddin.AutoSize = true;
            this.cbUserAddin.Location = new System.Drawing.Point(13, 43);
            this.cbUserAddin.Name = "cbUserAddin";
            this.cbUserAddin.Size = new System.Drawing.Size(156, 17);
            this.cbUserAddin.TabIndex = 1;
            this.cbUserAddin.Text = "Put Addin file in User Folder";
            this.cbUserAddin.UseVisualStyleBackColor = true;
            // 
            // cbSendOpenTimes
            // 
            this.cbSendOpenTimes.AutoSize = true;
            this.cbSendOpenTimes.Location = new System.Drawing.Point(13, 65);
            this.cbSendOpenTimes.Name = "cbSendOpenTimes";
            this.cbSendOpenTimes.Size = new System.Drawing.Size(167, 17);
            this.cbSendOpenTimes.TabIndex = 2;
            this.cbSendOpenTimes.Text = "Send File Open Times to Host";
            this.cbSendOpenTimes.UseVisualStyleBackColor = true;
            // 
            // gbCleanup
            // 
            this.gbCleanup.Controls.Add(this.cbPeriodicCleanupBIM360);
            this.gbCleanup.Controls.Add(this.cbPeriodicCleanup);
            this.gbCleanup.Controls.Add(this.cbPeriodicCleanArtifacts);
            this.gbCleanup.Controls.Add(this.cbPeriodicTempCleanup);
            this.gbCleanup.Controls.Add(this.cbFinishDeadTasks);
            this.gbCleanup.Location = new System.Drawing.Point(272, 255);
            this.gbCleanup.Name = "gbCleanup";
            this.gbCleanup.Size = new System.Drawing.Size(250, 151);
            this.gbCleanup.TabIndex = 33;
            this.gbCleanup.TabStop = false;
            this.gbCleanup.Text = "Cleanup";
            // 
            // cbPeriodicCleanupBIM360
            // 
            this.cbPeriodicCleanupBIM360.AutoSize = true;
            this.cbPeriodicCleanupBIM360.Location = new System.Drawing.Point(18, 97);
            this.cbPeriodicCleanupBIM360.Name = "cbPeriodicCleanupBIM360";
            this.cbPeriodicCleanupBIM360.Size = new System.Drawing.Size(192, 17);
            this.cbPeriodicCleanupBIM360.TabIndex = 4;
            this.cbPeriodicCleanupBIM360.Text = "Periodic Cleanup of BIM360 Cache";
            this.toolTip1.SetToolTip(this.cbPeriodicCleanupBIM360, "Cleanup the user\'s BIM360 Collaboration Cache");
            this.cbPeriodicCleanupBIM360.UseVisualStyleBackColor = true;
            // 
            // cbPeriodicCleanup
            // 
            this.cbPeriodicCleanup.AutoSize = true;
            this.cbPeriodicCleanup.Location = new System.Drawing.Point(18, 28);
            this.cbPeriodicCleanup.Name = "cbPeriodicCleanup";
            this.cbPeriodicCleanup.Size = new System.Drawing.Size(208, 17);
            this.cbPeriodicCleanup.TabIndex = 0;
            this.cbPeriodicCleanup.Text = "Periodic Cleanup of Temp Revit Folder";
            this.cbPeriodicCleanup.UseVisualStyleBackColor = true;
            // 
            // cbPeriodicCleanArtifacts
            // 
            this.cbPeriodicCleanArtifacts.AutoSize = true;
            this.cbPeriodicCleanArtifacts.Location = new System.Drawing.Point(18, 51);
            this.cbPeriodicCleanArtifacts.Name = "cbPeriodicCleanArtifacts";
            this.cbPeriodicCleanArtifacts.Size = new System.Drawing.Size(186, 17);
            this.cbPeriodicCleanArtifacts.TabIndex = 1;
            this.cbPeriodicCleanArtifacts.Text = "Periodic Cleanup of Artifact Folder";
            this.cbPeriodicCleanArtifacts.UseVisualStyleBackColor = true;
            // 
            // cbPeriodicTempCleanup
            // 
            this.cbPeriodicTempCleanup.AutoSize = true;
            this.cbPeriodicTempCleanup.Location = new System.Drawing.Point(18, 75);
            this.cbPeriodicTempCleanup.Name = "cbPeriodicTempCleanup";
            this.cbPeriodicTempCleanup.Size = new System.Drawing.Size(199, 17);
            this.cbPeriodicTempCleanup.TabIndex = 2;
            this.cbPeriodicTempCleanup.Text = "Periodic Cleanup of %TEMP% Folder";
            this.toolTip1.SetToolTip(this.cbPeriodicTempCleanup, "Cleanup the user\'s Temp Folder");
            this.cbPeriodicTempCleanup.UseVisualStyleBackColor = true;
            // 
            // cbFinishDeadTasks
            // 
            this.cbFinishDeadTasks.AutoSize = true;
            this.cbFinishDeadTasks.Location = new System.Drawing.Point(18, 120);
            this.cbFinishDeadTasks.Name = "cbFinishDeadTasks";
            this.cbFinishDeadTasks.Size = new System.Drawing.Size(167, 17);
            this.cbFinishDeadTasks.TabIndex = 3;
            this.cbFinishDeadTasks.Text = "Finish Apparently Dead Tasks";
            this.cbFinishDeadTasks.UseVisualStyleBackColor = true;
            // 
            // gbTask
            // 
            this.gbTask.Controls.Add(this.label18);
            this.gbTask.Controls.Add(this.cbValidatePaths);
            this.gbTask.Controls.Add(this.cbValidateBIM360Login);
            this.gbTask.Controls.Add(this.tbMaxPing);
            this.gbTask.Controls.Add(this.label2);
            this.gbTask.Controls.Add(this.cbEnableUpgrades);
            this.gbTask.Controls.Add(this.cbPingTest);
            this.gbTask.Location = new System.Drawing.Point(13, 254);
            this.gbTask.Name = "gbTask";
            this.gbTask.Size = new System.Drawing.Size(250, 152);
            this.gbTask.TabIndex = 32;
            this.gbTask.TabStop = false;
            this.gbTask.Text = "Tasks";
            // 
            // label18
            // 
            this.label18.AutoSize = true;
            this.label18.Location = new System.Drawing.Point(30, 119);
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size(54, 13);
            this.label18.TabIndex = 4;
            this.label18.Text = "Maximum:";
            // 
            // cbValidatePaths
            // 
            this.cbValidatePaths.AutoSize = true;
            this.cbValidatePaths.Location = new System.Drawing.Point(13, 28);
            this.cbValidatePaths.Name = "cbValidatePaths";
            this.cbValidatePaths.Size = new System.Drawing.Size(187, 17);
            this.cbValidatePaths.TabIndex = 0;
            this.cbValidatePaths.Text = "Validate File Paths Are Reachable";
            this.cbValidatePaths.UseVisualStyleBackColor = true;
            // 
            // cbValidateBIM360Login
            // 
            this.cbValidateBIM360Login.AutoSize = true;
            this.cbValidateBIM360Login.Location = new System.Drawing.Point(13, 74);
            this.cbValidateBIM360Login.Name = "cbValidateBIM360Login";
            this.cbValidateBIM360Login.Size = new System.Drawing.Size(165, 17);
            this.cbValidateBIM360Login.TabIndex = 2;
            this.cbValidateBIM360Login.Text = "Validate BIM360 is Logged In";
            this.toolTip1.SetToolTip(this.cbValidateBIM360Login, "Validate that Revit is logged into BIM360 before claiming a BIM360 task");
            this.cbValidateBIM360Login.UseVisualStyleBackColor = true;
            // 
            // tbMaxPing
            // 
            this.tbMaxPing.Location = new System.Drawing.Point(90, 116);
            this.tbMaxPing.Name = "tbMaxPing";
            this.tbMaxPing.Size = new System.Drawing.Size(51, 20);
            this.tbMaxPing.TabIndex = 14;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(149, 119);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(20, 13);
            this.label2.TabIndex = 15;
            this.label2.Text = "ms";
            // 
            // cbEnableUpgrades
            // 
            this.cbEnableUpgrades.AutoSize = true;
            this.cbEnableUpgrades.Location = new System.Drawing.Point(13, 51);
            this.cbEnableUpgrades.Name = "cbEnableUpgrades";
            this.cbEnableUpgrades.Size = new System.Drawing.Size(197, 17);
            this.cbEnableUpgrades.TabIndex = 1;
            this.cbEnableUpgrades.Text = "Claim Tasks That Require Upgrades";
            this.cbEnableUpgrades.UseVisualStyleBackColor = true;
            // 
            // cbPingTest
            // 
            this.cbPingTest.AutoSize = true;
            this.cbPingTest.Location = new System.Drawing.Point(13, 97);
            this.cbPingTest.Name = "cbPingTest";
            this.cbPingTest.Size = new System.Drawing.Size(181, 17);
            this.cbPingTest.TabIndex = 3;
            this.cbPingTest.Text = "Ping Test File/RS-Based Tasks. ";
            this.cbPingTest.UseVisualStyleBackColor = true;
            // 
            // cbOffice
            // 
            this.cbOffice.FormattingEnabled = true;
            this.cbOffice.Location = new System.Drawing.Point(164, 31);
            this.cbOffice.Name = "cbOffice";
            this.cbOffice.Size = new System.Drawing.Size(310, 21);
            this.cbOffice.TabIndex = 1;
            this.toolTip1.SetToolTip(this.cbOffice, "(Optional) Which office is this task server associated with (enables you to choose to run tasks on task servers by office)");
            this.cbOffice.DropDown += new System.EventHandler(this.onDropDown);
            // 
            // label17
            // 
            this.label17.AutoSize = true;
            this.label17.Location = new System.Drawing.Point(15, 34);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(82, 13);
            this.label17.TabIndex = 0;
            this.label17.Text = "Office Location:";
            this.toolTip1.SetToolTip(this.label17, "(Optional) Which office is this task server associated with (enables you to choose to run tasks on task servers by office)");
            // 
            // btnBrowseScript
            // 
            this.btnBrowseScript.Location = new System.Drawing.Point(440, 153);
            this.btnBrowseScript.Name = "btnBrowseScript";
            this.btnBrowseScript.Size = new System.Drawing.Size(34, 23);
            this.btnBrowseScript.TabIndex = 11;
            this.btnBrowseScript.Text = "...";
            this.btnBrowseScript.UseVisualStyleBackColor = true;
            this.btnBrowseScript.Click += new System.EventHandler(this.btnBrowseScript_Click);
            // 
            // tbScriptFolder
            // 
            this.tbScriptFolder.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Suggest;
            this.tbScriptFolder.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.FileSystemDirectories;
            this.tbScriptFolder.Location = new System.Drawing.Point(164, 155);
            this.tbScriptFolder.Name = "tbScriptFolder";
            this.tbScriptFolder.Size = new System.Drawing.Size(270, 20);
            this.tbScriptFolder.TabIndex = 10;
            this.toolTip1.SetToolTip(this.tbScriptFolder, "Location of scripts (i.e. Dynamo)");
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(15, 157);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(105, 13);
            this.label16.TabIndex = 9;
            this.label16.Text = "Script Files Location:";
            // 
            // cbOverrideUNC
            // 
            this.cbOverrideUNC.AutoSize = true;
            this.cbOverrideUNC.Location = new System.Drawing.Point(171, 128);
            this.cbOverrideUNC.Name = "cbOverrideUNC";
            this.cbOverrideUNC.Size = new System.Drawing.Size(195, 17);
            this.cbOverrideUNC.TabIndex = 8;
            this.cbOverrideUNC.Text = "Override with host UNC path setting";
            this.toolTip1.SetToolTip(this.cbOverrideUNC, "IF the host server is configured to use a UNC path for its ProjectArtifacts setting, use that path rather than a local artifact folder.");
            this.cbOverrideUNC.UseVisualStyleBackColor = true;
            this.cbOverrideUNC.CheckedChanged += new System.EventHandler(this.cbOverrideUNC_CheckedChanged);
            // 
            // comboBoxPDFDriverType
            // 
            this.comboBoxPDFDriverType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxPDFDriverType.FormattingEnabled = true;
            this.comboBoxPDFDriverType.Items.AddRange(new object[] {
            "Clarity PDF",
            "Adobe PDF",
            "Bluebeam PDF",
            "eDocPrinter PDF Pro",
            "Newforma PDF",
            "PDF Writer - bioPDF"});
            this.comboBoxPDFDriverType.Location = new System.Drawing.Point(164, 186);
            this.comboBoxPDFDriverType.Name = "comboBoxPDFDriverType";
            this.comboBoxPDFDriverType.Size = new System.Drawing.Size(270, 21);
            this.comboBoxPDFDriverType.TabIndex = 13;
            this.comboBoxPDFDriverType.SelectedIndexChanged += new System.EventHandler(this.comboBoxPDFDriverType_SelectedIndexChanged);
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(15, 188);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(126, 13);
            this.label15.TabIndex = 12;
            this.label15.Text = "Default PDF Driver Type:";
            // 
            // btnBrowseArtifacts
            // 
            this.btnBrowseArtifacts.Location = new System.Drawing.Point(440, 103);
            this.btnBrowseArtifacts.Name = "btnBrowseArtifacts";
            this.btnBrowseArtifacts.Size = new System.Drawing.Size(34, 23);
            this.btnBrowseArtifacts.TabIndex = 7;
            this.btnBrowseArtifacts.Text = "...";
            this.btnBrowseArtifacts.UseVisualStyleBackColor = true;
            this.btnBrowseArtifacts.Click += new System.EventHandler(this.btnBrowseArtifacts_Click);
            // 
            // btnBrowseTemp
            // 
            this.btnBrowseTemp.Location = new System.Drawing.Point(440, 66);
            this.btnBrowseTemp.Name = "btnBrowseTemp";
            this.btnBrowseTemp.Size = new System.Drawing.Size(34, 23);
            this.btnBrowseTemp.TabIndex = 4;
            this.btnBrowseTemp.Text = "...";
            this.btnBrowseTemp.UseVisualStyleBackColor = true;
            this.btnBrowseTemp.Click += new System.EventHandler(this.btnBrowseTemp_Click);
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(234, 226);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(43, 13);
            this.label12.TabIndex = 16;
            this.label12.Text = "minutes";
            // 
            // tbAutoShutdown
            // 
            this.tbAutoShutdown.Location = new System.Drawing.Point(164, 225);
            this.tbAutoShutdown.Name = "tbAutoShutdown";
            this.tbAutoShutdown.Size = new System.Drawing.Size(49, 20);
            this.tbAutoShutdown.TabIndex = 15;
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(15, 227);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(112, 13);
            this.label11.TabIndex = 14;
            this.label11.Text = "Revit Auto-shutdown: ";
            // 
            // tbArtifactFolder
            // 
            this.tbArtifactFolder.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Suggest;
            this.tbArtifactFolder.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.FileSystemDirectories;
            this.tbArtifactFolder.Location = new System.Drawing.Point(164, 105);
            this.tbArtifactFolder.Name = "tbArtifactFolder";
            this.tbArtifactFolder.Size = new System.Drawing.Size(270, 20);
            this.tbArtifactFolder.TabIndex = 6;
            this.toolTip1.SetToolTip(this.tbArtifactFolder, "Location of artifacts (files created by tasks)");
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(15, 107);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(111, 13);
            this.label5.TabIndex = 5;
            this.label5.Text = "Artifact Files Location:";
            // 
            // tbRevitFiles
            // 
            this.tbRevitFiles.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Suggest;
            this.tbRevitFiles.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.FileSystemDirectories;
            this.tbRevitFiles.Location = new System.Drawing.Point(164, 68);
            this.tbRevitFiles.Name = "tbRevitFiles";
            this.tbRevitFiles.Size = new System.Drawing.Size(271, 20);
            this.tbRevitFiles.TabIndex = 3;
            this.toolTip1.SetToolTip(this.tbRevitFiles, "Location to download local copies of Revit models for processing.");
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(15, 70);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(136, 13);
            this.label4.TabIndex = 2;
            this.label4.Text = "Temp. Revit Files Location:";
            this.toolTip1.SetToolTip(this.label4, "Location to download local copies of Revit models for processing.");
            // 
            // taskServerInstances
            // 
            this.taskServerInstances.Controls.Add(this.multipleRevitInstances);
            this.taskServerInstances.Location = new System.Drawing.Point(4, 22);
            this.taskServerInstances.Name = "taskServerInstances";
            this.taskServerInstances.Padding = new System.Windows.Forms.Padding(3);
            this.taskServerInstances.Size = new System.Drawing.Size(547, 544);
            this.taskServerInstances.TabIndex = 4;
            this.taskServerInstances.Text = "Task Server";
            this.taskServerInstances.UseVisualStyleBackColor = true;
            // 
            // multipleRevitInstances
            // 
            this.multipleRevitInstances.Controls.Add(this.cbUseOtherPDFDrivers);
            this.multipleRevitInstances.Controls.Add(this.tbMaximumInstanceNumber);
            this.multipleRevitInstances.Controls.Add(this.lbMaxRevits);
            this.multipleRevitInstances.Controls.Add(this.tbMaxMemoryConsumption);
            this.multipleRevitInstances.Controls.Add(this.lbMaxMemory);
            this.multipleRevitInstances.Controls.Add(this.cbAllowMultiple);
            this.multipleRevitInstances.Controls.Add(this.cbAllowMultipleRevitInstances);
            this.multipleRevitInstances.Location = new System.Drawing.Point(22, 16);
            this.multipleRevitInstances.Name = "multipleRevitInstances";
            this.multipleRevitInstances.Size = new System.Drawing.Size(484, 222);
            this.multipleRevitInstances.TabIndex = 0;
            this.multipleRevitInstances.TabStop = false;
            this.multipleRevitInstances.Text = "Revit Instances";
            // 
            // cbUseOtherPDFDrivers
            // 
            this.cbUseOtherPDFDrivers.AutoSize = true;
            this.cbUseOtherPDFDrivers.Location = new System.Drawing.Point(41, 134);
            this.cbUseOtherPDFDrivers.Name = "cbUseOtherPDFDrivers";
            this.cbUseOtherPDFDrivers.Size = new System.Drawing.Size(160, 17);
            this.cbUseOtherPDFDrivers.TabIndex = 24;
            this.cbUseOtherPDFDrivers.Text = "Vary PDF Drivers if available";
            this.toolTip1.SetToolTip(this.cbUseOtherPDFDrivers, "In order to be able to multi-task PDF generation, you must be able to specify different PDF drivers.");
            this.cbUseOtherPDFDrivers.UseVisualStyleBackColor = true;
            // 
            // tbMaximumInstanceNumber
            // 
            this.tbMaximumInstanceNumber.Location = new System.Drawing.Point(217, 69);
            this.tbMaximumInstanceNumber.Name = "tbMaximumInstanceNumber";
            this.tbMaximumInstanceNumber.Size = new System.Drawing.Size(45, 20);
            this.tbMaximumInstanceNumber.TabIndex = 23;
            // 
            // lbMaxRevits
            // 
            this.lbMaxRevits.AutoSize = true;
            this.lbMaxRevits.Location = new System.Drawing.Point(38, 72);
            this.lbMaxRevits.Name = "lbMaxRevits";
            this.lbMaxRevits.Size = new System.Drawing.Size(139, 13);
            this.lbMaxRevits.TabIndex = 22;
            this.lbMaxRevits.Text = "Maximum Number of Revits:";
            // 
            // tbMaxMemoryConsumption
            // 
            this.tbMaxMemoryConsumption.Location = new System.Drawing.Point(218, 99);
            this.tbMaxMemoryConsumption.Name = "tbMaxMemoryConsumption";
            this.tbMaxMemoryConsumption.Size = new System.Drawing.Size(45, 20);
            this.tbMaxMemoryConsumption.TabIndex = 20;
            // 
            // lbMaxMemory
            // 
            this.lbMaxMemory.AutoSize = true;
            this.lbMaxMemory.Location = new System.Drawing.Point(38, 102);
            this.lbMaxMemory.Name = "lbMaxMemory";
            this.lbMaxMemory.Size = new System.Drawing.Size(175, 13);
            this.lbMaxMemory.TabIndex = 19;
            this.lbMaxMemory.Text = "Maximum Memory Consumption (%):";
            // 
            // cbAllowMultiple
            // 
            this.cbAllowMultiple.AutoSize = true;
            this.cbAllowMultiple.Location = new System.Drawing.Point(22, 173);
            this.cbAllowMultiple.Name = "cbAllowMultiple";
            this.cbAllowMultiple.Size = new System.Drawing.Size(263, 17);
            this.cbAllowMultiple.TabIndex = 8;
            this.cbAllowMultiple.Text = "Allow Task Servers on Multiple Windows Sessions";
            this.cbAllowMultiple.UseVisualStyleBackColor = true;
            // 
            // cbAllowMultipleRevitInstances
            // 
            this.cbAllowMultipleRevitInstances.AutoSize = true;
            this.cbAllowMultipleRevitInstances.Location = new System.Drawing.Point(22, 35);
            this.cbAllowMultipleRevitInstances.Name = "cbAllowMultipleRevitInstances";
            this.cbAllowMultipleRevitInstances.Size = new System.Drawing.Size(300, 17);
            this.cbAllowMultipleRevitInstances.TabIndex = 0;
            this.cbAllowMultipleRevitInstances.Text = "Allow Multiple Task Servers within each Windows Session";
            this.cbAllowMultipleRevitInstances.UseVisualStyleBackColor = true;
            this.cbAllowMultipleRevitInstances.CheckedChanged += new System.EventHandler(this.cbAllowMultipleRevitInstances_CheckedChanged);
            // 
            // tabRevit
            // 
            this.tabRevit.AutoScroll = true;
            this.tabRevit.Controls.Add(this.cbResetFailedTasks);
            this.tabRevit.Controls.Add(this.btnRemoveDialog);
            this.tabRevit.Controls.Add(this.btnAddDialog);
            this.tabRevit.Controls.Add(this.dgvDialogs);
            this.tabRevit.Controls.Add(this.label34);
            this.tabRevit.Controls.Add(this.label35);
            this.tabRevit.Controls.Add(this.clbRevitErrors);
            this.tabRevit.Controls.Add(this.cbRevitErrorHandling);
            this.tabRevit.Controls.Add(this.label33);
            this.tabRevit.Controls.Add(this.label32);
            this.tabRevit.Controls.Add(this.label31);
            this.tabRevit.Controls.Add(this.label30);
            this.tabRevit.Location = new System.Drawing.Point(4, 22);
            this.tabRevit.Margin = new System.Windows.Forms.Padding(1);
            this.tabRevit.Name = "tabRevit";
            this.tabRevit.Padding = new System.Windows.Forms.Padding(1);
            this.tabRevit.Size = new System.Drawing.Size(547, 544);
            this.tabRevit.TabIndex = 6;
            this.tabRevit.Text = "Revit";
            this.tabRevit.UseVisualStyleBackColor = true;
            // 
            // cbResetFailedTasks
            // 
            this.cbResetFailedTasks.AutoSize = true;
            this.cbResetFailedTasks.Location = new System.Drawing.Point(35, 513);
            this.cbResetFailedTasks.Name = "cbResetFailedTasks";
            this.cbResetFailedTasks.Size = new System.Drawing.Size(169, 17);
            this.cbResetFailedTasks.TabIndex = 17;
            this.cbResetFailedTasks.Text = "Retry Task When Open Errors";
            this.toolTip1.SetToolTip(this.cbResetFailedTasks, "Re-queue tasks up to three times if an unexpected failure happens when opening a Revit model");
            this.cbResetFailedTasks.UseVisualStyleBackColor = true;
            // 
            // btnRemoveDialog
            // 
            this.btnRemoveDialog.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRemoveDialog.Location = new System.Drawing.Point(423, 413);
            this.btnRemoveDialog.Margin = new System.Windows.Forms.Padding(1);
            this.btnRemoveDialog.Name = "btnRemoveDialog";
            this.btnRemoveDialog.Size = new System.Drawing.Size(100, 28);
            this.btnRemoveDialog.TabIndex = 10;
            this.btnRemoveDialog.Text = "Remove";
            this.btnRemoveDialog.UseVisualStyleBackColor = true;
            this.btnRemoveDialog.Click += new System.EventHandler(this.btnRemoveDialog_Click);
            // 
            // btnAddDialog
            // 
            this.btnAddDialog.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnAddDialog.Location = new System.Drawing.Point(423, 371);
            this.btnAddDialog.Margin = new System.Windows.Forms.Padding(1);
            this.btnAddDialog.Name = "btnAddDialog";
            this.btnAddDialog.Size = new System.Drawing.Size(100, 26);
            this.btnAddDialog.TabIndex = 9;
            this.btnAddDialog.Text = "Add";
            this.btnAddDialog.UseVisualStyleBackColor = true;
            this.btnAddDialog.Click += new System.EventHandler(this.btnAddDialog_Click);
            // 
            // dgvDialogs
            // 
            this.dgvDialogs.AllowUserToAddRows = false;
            this.dgvDialogs.AllowUserToDeleteRows = false;
            this.dgvDialogs.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.dgvDialogs.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.dgvDialogs.BackgroundColor = System.Drawing.Color.WhiteSmoke;
            this.dgvDialogs.ClipboardCopyMode = System.Windows.Forms.DataGridViewClipboardCopyMode.EnableWithoutHeaderText;
            this.dgvDialogs.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvDialogs.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colDialogId,
            this.colAnswer});
            this.dgvDialogs.Location = new System.Drawing.Point(31, 353);
            this.dgvDialogs.Margin = new System.Windows.Forms.Padding(1);
            this.dgvDialogs.Name = "dgvDialogs";
            this.dgvDialogs.RowHeadersWidth = 102;
            this.dgvDialogs.RowTemplate.Height = 41;
            this.dgvDialogs.Size = new System.Drawing.Size(378, 147);
            this.dgvDialogs.TabIndex = 8;
            // 
            // colDialogId
            // 
            this.colDialogId.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.colDialogId.DataPropertyName = "DialogId";
            this.colDialogId.FillWeight = 152.2843F;
            this.colDialogId.HeaderText = "DialogId";
            this.colDialogId.MinimumWidth = 12;
            this.colDialogId.Name = "colDialogId";
            this.colDialogId.ToolTipText = "This is the DialogId, as shown in the Revit Journal. Example: TaskDialog_Schema_Conflict ";
            this.colDialogId.Width = 71;
            // 
            // colAnswer
            // 
            this.colAnswer.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.colAnswer.DataPropertyName = "Answer";
            this.colAnswer.FillWeight = 47.71573F;
            this.colAnswer.HeaderText = "AnswerCode";
            this.colAnswer.MinimumWidth = 12;
            this.colAnswer.Name = "colAnswer";
            this.colAnswer.ToolTipText = resources.GetString("colAnswer.ToolTipText");
            // 
            // label34
            // 
            this.label34.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.label34.Location = new System.Drawing.Point(28, 303);
            this.label34.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label34.Name = "label34";
            this.label34.Size = new System.Drawing.Size(500, 49);
            this.label34.TabIndex = 7;
            this.label34.Text = resources.GetString("label34.Text");
            // 
            // label35
            // 
            this.label35.AutoSize = true;
            this.label35.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.1F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label35.Location = new System.Drawing.Point(21, 285);
            this.label35.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label35.Name = "label35";
            this.label35.Size = new System.Drawing.Size(115, 13);
            this.label35.TabIndex = 6;
            this.label35.Text = "Revit Dialog Boxes";
            // 
            // clbRevitErrors
            // 
            this.clbRevitErrors.FormattingEnabled = true;
            this.clbRevitErrors.Location = new System.Drawing.Point(27, 170);
            this.clbRevitErrors.Margin = new System.Windows.Forms.Padding(1);
            this.clbRevitErrors.Name = "clbRevitErrors";
            this.clbRevitErrors.Size = new System.Drawing.Size(443, 94);
            this.clbRevitErrors.TabIndex = 5;
            // 
            // cbRevitErrorHandling
            // 
            this.cbRevitErrorHandling.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbRevitErrorHandling.FormattingEnabled = true;
            this.cbRevitErrorHandling.Items.AddRange(new object[] {
            "None",
            "DetachedOnly",
            "Specified",
            "ALL"});
            this.cbRevitErrorHandling.Location = new System.Drawing.Point(222, 140);
            this.cbRevitErrorHandling.Margin = new System.Windows.Forms.Padding(1);
            this.cbRevitErrorHandling.Name = "cbRevitErrorHandling";
            this.cbRevitErrorHandling.Size = new System.Drawing.Size(144, 21);
            this.cbRevitErrorHandling.TabIndex = 4;
            this.cbRevitErrorHandling.SelectedIndexChanged += new System.EventHandler(this.OnRevitErrorHandlingChange);
            // 
            // label33
            // 
            this.label33.AutoSize = true;
            this.label33.Location = new System.Drawing.Point(24, 141);
            this.label33.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label33.Name = "label33";
            this.label33.Size = new System.Drawing.Size(139, 13);
            this.label33.TabIndex = 3;
            this.label33.Text = "Revit Error Handling Option:";
            // 
            // label32
            // 
            this.label32.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.label32.Location = new System.Drawing.Point(23, 85);
            this.label32.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label32.Name = "label32";
            this.label32.Size = new System.Drawing.Size(500, 46);
            this.label32.TabIndex = 2;
            this.label32.Text = resources.GetString("label32.Text");
            // 
            // label31
            // 
            this.label31.AutoSize = true;
            this.label31.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.1F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label31.Location = new System.Drawing.Point(18, 67);
            this.label31.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label31.Name = "label31";
            this.label31.Size = new System.Drawing.Size(147, 13);
            this.label31.TabIndex = 1;
            this.label31.Text = "Revit Errors During Load";
            // 
            // label30
            // 
            this.label30.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.label30.Location = new System.Drawing.Point(24, 17);
            this.label30.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label30.Name = "label30";
            this.label30.Size = new System.Drawing.Size(499, 43);
            this.label30.TabIndex = 0;
            this.label30.Text = resources.GetString("label30.Text");
            // 
            // tpWinService
            // 
            this.tpWinService.Controls.Add(this.groupBox4);
            this.tpWinService.Controls.Add(this.label29);
            this.tpWinService.Controls.Add(this.label28);
            this.tpWinService.Controls.Add(this.label27);
            this.tpWinService.Controls.Add(this.label26);
            this.tpWinService.Controls.Add(this.label25);
            this.tpWinService.Controls.Add(this.label24);
            this.tpWinService.Controls.Add(this.btnStopStartService);
            this.tpWinService.Controls.Add(this.lbServerStatus);
            this.tpWinService.Controls.Add(this.lbServe);
            this.tpWinService.Location = new System.Drawing.Point(4, 22);
            this.tpWinService.Margin = new System.Windows.Forms.Padding(0);
            this.tpWinService.Name = "tpWinService";
            this.tpWinService.Size = new System.Drawing.Size(547, 544);
            this.tpWinService.TabIndex = 5;
            this.tpWinService.Text = "Windows Service";
            this.tpWinService.UseVisualStyleBackColor = true;
            // 
            // groupBox4
            // 
            this.groupBox4.Location = new System.Drawing.Point(39, 195);
            this.groupBox4.Margin = new System.Windows.Forms.Padding(0);
            this.groupBox4.MaximumSize = new System.Drawing.Size(450, 0);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Padding = new System.Windows.Forms.Padding(0);
            this.groupBox4.Size = new System.Drawing.Size(450, 0);
            this.groupBox4.TabIndex = 21;
            this.groupBox4.TabStop = false;
            this.groupBox4.Visible = false;
            // 
            // label29
            // 
            this.label29.AutoSize = true;
            this.label29.Location = new System.Drawing.Point(218, 54);
            this.label29.MaximumSize = new System.Drawing.Size(450, 48);
            this.label29.Name = "label29";
            this.label29.Size = new System.Drawing.Size(119, 13);
            this.label29.TabIndex = 20;
            this.label29.Text = "Glue Download/Upload";
            // 
            // label28
            // 
            this.label28.AutoSize = true;
            this.label28.Location = new System.Drawing.Point(218, 77);
            this.label28.MaximumSize = new System.Drawing.Size(450, 48);
            this.label28.Name = "label28";
            this.label28.Size = new System.Drawing.Size(106, 13);
            this.label28.TabIndex = 19;
            this.label28.Text = "Backup of BIMTrack";
            // 
            // label27
            // 
            this.label27.AutoSize = true;
            this.label27.Location = new System.Drawing.Point(27, 54);
            this.label27.MaximumSize = new System.Drawing.Size(450, 48);
            this.label27.Name = "label27";
            this.label27.Size = new System.Drawing.Size(174, 13);
            this.label27.TabIndex = 18;
            this.label27.Text = "Synchronization/Upload/Download";
            // 
            // label26
            // 
            this.label26.AutoSize = true;
            this.label26.Location = new System.Drawing.Point(356, 54);
            this.label26.MaximumSize = new System.Drawing.Size(450, 48);
            this.label26.Name = "label26";
            this.label26.Size = new System.Drawing.Size(118, 13);
            this.label26.TabIndex = 17;
            this.label26.Text = "Navisworks Conversion";
            // 
            // label25
            // 
            this.label25.AutoSize = true;
            this.label25.Location = new System.Drawing.Point(27, 77);
            this.label25.MaximumSize = new System.Drawing.Size(450, 48);
            this.label25.Name = "label25";
            this.label25.Size = new System.Drawing.Size(140, 13);
            this.label25.TabIndex = 16;
            this.label25.Text = "AutoCAD Tasks And Scripts";
            // 
            // label24
            // 
            this.label24.AutoSize = true;
            this.label24.Location = new System.Drawing.Point(21, 18);
            this.label24.MaximumSize = new System.Drawing.Size(450, 48);
            this.label24.Name = "label24";
            this.label24.Size = new System.Drawing.Size(376, 13);
            this.label24.TabIndex = 14;
            this.label24.Text = "Start the Windows Task Service to run Windows-based Clarity tasks including:";
            // 
            // btnStopStartService
            // 
            this.btnStopStartService.Location = new System.Drawing.Point(276, 145);
            this.btnStopStartService.Name = "btnStopStartService";
            this.btnStopStartService.Size = new System.Drawing.Size(159, 28);
            this.btnStopStartService.TabIndex = 3;
            this.btnStopStartService.Text = "Stop Service";
            this.btnStopStartService.UseVisualStyleBackColor = true;
            this.btnStopStartService.Click += new System.EventHandler(this.btnStopStartService_Click);
            // 
            // lbServerStatus
            // 
            this.lbServerStatus.AutoSize = true;
            this.lbServerStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbServerStatus.Location = new System.Drawing.Point(151, 154);
            this.lbServerStatus.Name = "lbServerStatus";
            this.lbServerStatus.Size = new System.Drawing.Size(47, 13);
            this.lbServerStatus.TabIndex = 2;
            this.lbServerStatus.Text = "Running";
            // 
            // lbServe
            // 
            this.lbServe.AutoSize = true;
            this.lbServe.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbServe.Location = new System.Drawing.Point(68, 154);
            this.lbServe.Name = "lbServe";
            this.lbServe.Size = new System.Drawing.Size(77, 13);
            this.lbServe.TabIndex = 1;
            this.lbServe.Text = "Server Status: ";
            // 
            // tabLog
            // 
            this.tabLog.Controls.Add(this.btnSendDiagnostics);
            this.tabLog.Controls.Add(this.rtbLog);
            this.tabLog.Location = new System.Drawing.Point(4, 22);
            this.tabLog.Name = "tabLog";
            this.tabLog.Size = new System.Drawing.Size(547, 544);
            this.tabLog.TabIndex = 2;
            this.tabLog.Text = "Log";
            this.tabLog.UseVisualStyleBackColor = true;
            // 
            // btnSendDiagnostics
            // 
            this.btnSendDiagnostics.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSendDiagnostics.Location = new System.Drawing.Point(320, 478);
            this.btnSendDiagnostics.Name = "btnSendDiagnostics";
            this.btnSendDiagnostics.Size = new System.Drawing.Size(130, 23);
            this.btnSendDiagnostics.TabIndex = 1;
            this.btnSendDiagnostics.Text = "&Send Diagnostics";
            this.toolTip1.SetToolTip(this.btnSendDiagnostics, "Send Diagnostics Information to VelbeDor");
            this.btnSendDiagnostics.UseVisualStyleBackColor = true;
            this.btnSendDiagnostics.Click += new System.EventHandler(this.btnSendDiagnostics_Click);
            // 
            // rtbLog
            // 
            this.rtbLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.rtbLog.Location = new System.Drawing.Point(3, 0);
            this.rtbLog.Name = "rtbLog";
            this.rtbLog.ReadOnly = true;
            this.rtbLog.Size = new System.Drawing.Size(534, 452);
            this.rtbLog.TabIndex = 0;
            this.rtbLog.Text = "";
            // 
            // statusStrip1
            // 
            this.statusStrip1.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1,
            this.toolStripStatusLabel2});
            this.statusStrip1.Location = new System.Drawing.Point(0, 57);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(555, 22);
            this.statusStrip1.TabIndex = 12;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(39, 17);
            this.toolStripStatusLabel1.Text = "Status";
            // 
            // toolStripStatusLabel2
            // 
            this.toolStripStatusLabel2.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.toolStripStatusLabel2.Name = "toolStripStatusLabel2";
            this.toolStripStatusLabel2.Size = new System.Drawing.Size(501, 17);
            this.toolStripStatusLabel2.Spring = true;
            this.toolStripStatusLabel2.Text = "Revit Status:";
            this.toolStripStatusLabel2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(468, 14);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 32);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOK.Location = new System.Drawing.Point(387, 14);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 32);
            this.btnOK.TabIndex = 0;
            this.btnOK.Text = "&OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "VelbeDor Clarity Task Server: Starting Up...";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.BalloonTipClicked += new System.EventHandler(this.onNotifyClick);
            this.notifyIcon1.DoubleClick += new System.EventHandler(this.onNotifyClick);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openToolStripMenuItem,
            this.aboutToolStripMenuItem,
            this.toolStripSeparator1,
            this.exitToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(108, 76);
            // 
            // openToolStripMenuItem
            // 
            this.openToolStripMenuItem.Name = "openToolStripMenuItem";
            this.openToolStripMenuItem.Size = new System.Drawing.Size(107, 22);
            this.openToolStripMenuItem.Text = "&Open";
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(107, 22);
            this.aboutToolStripMenuItem.Text = "&About";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(104, 6);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(107, 22);
            this.exitToolStripMenuItem.Text = "&Exit";
            // 
            // folderBrowserDialog1
            // 
            this.folderBrowserDialog1.Description = "Select Folder";
            // 
            // ConfigurationForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(555, 653);
            this.ControlBox = false;
            this.Controls.Add(this.splitContainer1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "ConfigurationForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "VelbeDor Clarity Task Automation Service Configuration";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ConfigurationForm_FormClosing);
            this.Load += new System.EventHandler(this.ConfigurationForm_Load);
            this.Shown += new System.EventHandler(this.onFormShown);
            this.VisibleChanged += new System.EventHandler(this.onVisibleChanged);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.tabControl1.ResumeLayout(false);
            this.tabConfig.ResumeLayout(false);
            this.tabConfig.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.taskConfigurationBindingSource)).EndInit();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.tabOptions.ResumeLayout(false);
            this.tabOptions.PerformLayout();
            this.gbMisc.ResumeLayout(false);
            this.gbMisc.PerformLayout();
            this.gbCleanup.ResumeLayout(false);
            this.gbCleanup.PerformLayout();
            this.gbTask.ResumeLayout(false);
            this.gbTask.PerformLayout();
            this.taskServerInstances.ResumeLayout(false);
            this.multipleRevitInstances.ResumeLayout(false);
            this.multipleRevitInstances.PerformLayout();
            this.tabRevit.ResumeLayout(false);
            this.tabRevit.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvDialogs)).EndInit();
            this.tpWinService.ResumeLayout(false);
            this.tpWinService.PerformLayout();
            this.tabLog.ResumeLayout(false);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabConfig;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.DateTimePicker timePick2;
        private System.Windows.Forms.DateTimePicker timePick1;
        private System.Windows.Forms.Label lblTimeStop;
        private System.Windows.Forms.Label lblTimeStart;
        private System.Windows.Forms.RadioButton rbSelectedTime;
        private System.Windows.Forms.RadioButton rb24hr;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem openToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.TabPage tabLog;
        private System.Windows.Forms.RichTextBox rtbLog;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.BindingSource taskConfigurationBindingSource;
        private System.Windows.Forms.ComboBox cbRevit2025Prod;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.CheckBox cbUseViewer;
        private System.Windows.Forms.Button btnAdd;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ListView lvHosts;
        private System.Windows.Forms.Button btnHostDelete;
        private System.Windows.Forms.Button btnEdit;
        private System.Windows.Forms.TabPage tabOptions;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.TextBox tbReleaseInterval;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.TextBox tbPollingInterval;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.TextBox tbAutoShutdown;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.TextBox tbArtifactFolder;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox tbRevitFiles;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.CheckBox cbValidatePaths;
        private System.Windows.Forms.CheckBox cbFinishDeadTasks;
        private System.Windows.Forms.CheckBox cbEnableUpgrades;
        private System.Windows.Forms.Button btnBrowseArtifacts;
        private System.Windows.Forms.Button btnBrowseTemp;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel2;
        private System.Windows.Forms.Button btnTestConn;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox tbMaxPing;
        private System.Windows.Forms.CheckBox cbPingTest;
        private System.Windows.Forms.CheckBox cbSendOpenTimes;
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
        private System.Windows.Forms.CheckBox cbPeriodicCleanup;
        private System.Windows.Forms.Button btnSendDiagnostics;
        private System.Windows.Forms.CheckBox cbSuppressRevitDlgs;
        private System.Windows.Forms.ComboBox comboBoxPDFDriverType;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.TabPage taskServerInstances;
        private System.Windows.Forms.GroupBox multipleRevitInstances;
        private System.Windows.Forms.CheckBox cbAllowMultiple;
        private System.Windows.Forms.CheckBox cbAllowMultipleRevitInstances;
        private System.Windows.Forms.TextBox tbMaximumInstanceNumber;
        private System.Windows.Forms.Label lbMaxRevits;
        private System.Windows.Forms.TextBox tbMaxMemoryConsumption;
        private System.Windows.Forms.Label lbMaxMemory;
        private System.Windows.Forms.CheckBox cbOverrideUNC;
        private System.Windows.Forms.CheckBox cbUserAddin;
        private System.Windows.Forms.CheckBox cbPeriodicCleanArtifacts;
        private System.Windows.Forms.CheckBox cbUseOtherPDFDrivers;
        private System.Windows.Forms.Button btnBrowseScript;
        private System.Windows.Forms.TextBox tbScriptFolder;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.CheckBox cbPreempt;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.ComboBox cbOffice;
        private System.Windows.Forms.ComboBox cbRevit2024Prod;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.CheckBox cbPeriodicTempCleanup;
        private System.Windows.Forms.CheckBox cbValidateBIM360Login;
        private System.Windows.Forms.GroupBox gbMisc;
        private System.Windows.Forms.GroupBox gbCleanup;
        private System.Windows.Forms.GroupBox gbTask;
        private System.Windows.Forms.Label label18;
        private System.Windows.Forms.TabPage tpWinService;
        private System.Windows.Forms.Button btnStopStartService;
        private System.Windows.Forms.Label lbServerStatus;
        private System.Windows.Forms.Label lbServe;
        private System.Windows.Forms.CheckBox cbUpdateAsService;
        private System.Windows.Forms.CheckBox cbPeriodicCleanupBIM360;
        private System.Windows.Forms.CheckBox cbPreventDisplaySleep;
        private System.Windows.Forms.ComboBox cbRevit2022Prod;
        private System.Windows.Forms.Label label23;
        public System.Windows.Forms.Label label24;
        public System.Windows.Forms.Label label25;
        public System.Windows.Forms.Label label29;
        public System.Windows.Forms.Label label28;
        public System.Windows.Forms.Label label27;
        public System.Windows.Forms.Label label26;
        private System.Windows.Forms.GroupBox groupBox4;
        private System.Windows.Forms.ComboBox cbRevit2023Prod;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.CheckBox cbUseIMSLogin;
        private System.Windows.Forms.CheckBox cbAdjustDesktopConnectorProjects;
        private System.Windows.Forms.TabPage tabRevit;
        private System.Windows.Forms.Label label30;
        private System.Windows.Forms.Label label32;
        private System.Windows.Forms.Label label31;
        private System.Windows.Forms.Label label33;
        private System.Windows.Forms.ComboBox cbRevitErrorHandling;
        private System.Windows.Forms.CheckedListBox clbRevitErrors;
        private System.Windows.Forms.DataGridView dgvDialogs;
        private System.Windows.Forms.Label label34;
        private System.Windows.Forms.Label label35;
        private System.Windows.Forms.Button btnAddDialog;
        private System.Windows.Forms.Button btnRemoveDialog;
        private System.Windows.Forms.CheckBox cbResetFailedTasks;
        private System.Windows.Forms.DataGridViewTextBoxColumn colDialogId;
        private System.Windows.Forms.DataGridViewTextBoxColumn colAnswer;
        private System.Windows.Forms.ComboBox cbRevit2026Prod;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.CheckBox cbRunHidden;
    }
}
