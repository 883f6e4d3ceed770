namespace VelsaLin
{
    partial class DalroFenKM
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DalroFenKM));
            this.pnlTop = new System.Windows.Forms.Panel();
            this.lblCurrentUname = new System.Windows.Forms.Label();
            this.btnLogin = new System.Windows.Forms.Button();
            this.picTopLogo = new System.Windows.Forms.PictureBox();
            this.btnLogout = new System.Windows.Forms.Button();
            this.btnWindowsSecurity = new System.Windows.Forms.Button();
            this.tabMain = new System.Windows.Forms.TabControl();
            this.tabKeys = new System.Windows.Forms.TabPage();
            this.tabACL = new System.Windows.Forms.TabPage();
            this.tabPortals = new System.Windows.Forms.TabPage();
            this.tabLogs = new System.Windows.Forms.TabPage();
            this.tabDashboard = new System.Windows.Forms.TabPage();
            this.pnlControlPanel = new System.Windows.Forms.Panel();
            this.cbLoadFullTopo = new System.Windows.Forms.CheckBox();
            this.btnGetNewTopo = new System.Windows.Forms.Button();
            this.lblAgentIPAddress = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.lblLicenseExpiresOn = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.lblNumberOfWFEs = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.lblCustomerName = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.splitter1 = new System.Windows.Forms.Splitter();
            this.lblNumberOfWFEsInFarm = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.lblLicenseType = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.RestoreKeys = new System.Windows.Forms.Button();
            this.AddAdminButton = new System.Windows.Forms.Button();
            this.BackUpKeys = new System.Windows.Forms.Button();
            this.DeleteAdminButton = new System.Windows.Forms.Button();
            this.RestoreMek = new System.Windows.Forms.Button();
            this.BackupMek = new System.Windows.Forms.Button();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.pnlTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picTopLogo)).BeginInit();
            this.tabMain.SuspendLayout();
            this.tabDashboard.SuspendLayout();
            this.pnlControlPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pnlTop
            // 
            this.pnlTop.BackColor = System.Drawing.Color.White;
            this.pnlTop.Controls.Add(this.lblCurrentUname);
            this.pnlTop.Controls.Add(this.btnLogin);
            this.pnlTop.Controls.Add(this.picTopLogo);
            this.pnlTop.Controls.Add(this.btnLogout);
            this.pnlTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlTop.Location = new System.Drawing.Point(0, 0);
            this.pnlTop.Name = "pnlTop";
            this.pnlTop.Size = new System.Drawing.Size(872, 100);
            this.pnlTop.TabIndex = 0;
            // 
            // lblCurrentUname
            // 
            this.lblCurrentUname.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblCurrentUname.Location = new System.Drawing.Point(715, 12);
            this.lblCurrentUname.Name = "lblCurrentUname";
            this.lblCurrentUname.Size = new System.Drawing.Size(157, 19);
            this.lblCurrentUname.TabIndex = 1;
            this.lblCurrentUname.Text = "Security Administrator";
            this.lblCurrentUname.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // btnLogin
            // 
            this.btnLogin.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnLogin.Location = new System.Drawing.Point(755, 39);
            this.btnLogin.Name = "btnLogin";
            this.btnLogin.Size = new System.Drawing.Size(117, 23);
            this.btnLogin.TabIndex = 4;
            this.btnLogin.Text = "Login";
            this.btnLogin.UseVisualStyleBackColor = true;
            this.btnLogin.Click += new System.EventHandler(this.OnLogin);
            // 
            // picTopLogo
            // 
            this.picTopLogo.Image = global::VelsaLin.Properties.Resources.Melretro_Banner;
            this.picTopLogo.Location = new System.Drawing.Point(3, 0);
            this.picTopLogo.Name = "picTopLogo";
            this.picTopLogo.Size = new System.Drawing.Size(538, 100);
            this.picTopLogo.TabIndex = 0;
            this.picTopLogo.TabStop = false;
            // 
            // btnLogout
            // 
            this.btnLogout.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnLogout.Location = new System.Drawing.Point(755, 70);
            this.btnLogout.Name = "btnLogout";
            this.btnLogout.Size = new System.Drawing.Size(117, 23);
            this.btnLogout.TabIndex = 6;
            this.btnLogout.Text = "Logout";
            this.btnLogout.UseVisualStyleBackColor = true;
            this.btnLogout.Click += new System.EventHandler(this.OnLogout);
            // 
            // btnWindowsSecurity
            // 
            this.btnWindowsSecurity.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnWindowsSecurity.Location = new System.Drawing.Point(768, 36);
            this.btnWindowsSecurity.Name = "btnWindowsSecurity";
            this.btnWindowsSecurity.Size = new System.Drawing.Size(104, 23);
            this.btnWindowsSecurity.TabIndex = 7;
            this.btnWindowsSecurity.Text = "Windows Security";
            this.btnWindowsSecurity.UseVisualStyleBackColor = true;
            this.btnWindowsSecurity.Visible = false;
            this.btnWindowsSecurity.Click += new System.EventHandler(this.OnWindowsSecurityClick);
            // 
            // tabMain
            // 
            this.tabMain.Alignment = System.Windows.Forms.TabAlignment.Left;
            this.tabMain.Controls.Add(this.tabKeys);
            this.tabMain.Controls.Add(this.tabACL);
            this.tabMain.Controls.Add(this.tabPortals);
            this.tabMain.Controls.Add(this.tabLogs);
            this.tabMain.Controls.Add(this.tabDashboard);
            this.tabMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabMain.DrawMode = System.Windows.Forms.TabDrawMode.OwnerDrawFixed;
            this.tabMain.ItemSize = new System.Drawing.Size(60, 125);
            this.tabMain.Location = new System.Drawing.Point(0, 100);
            this.tabMain.Multiline = true;
            this.tabMain.Name = "tabMain";
            this.tabMain.SelectedIndex = 0;
            this.tabMain.Size = new System.Drawing.Size(872, 459);
            this.tabMain.SizeMode = System.Windows.Forms.TabSizeMode.Fixed;
            this.tabMain.TabIndex = 1;
            this.tabMain.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.tabMain_DrawItem);
            this.tabMain.SelectedIndexChanged += new System.EventHandler(this.tabMain_SelectedIndexChanged);
            this.tabMain.Selecting += new System.Windows.Forms.TabControlCancelEventHandler(this.tabMain_Selecting);
            // 
            // tabKeys
            // 
            this.tabKeys.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tabKeys.Location = new System.Drawing.Point(129, 4);
            this.tabKeys.Name = "tabKeys";
            this.tabKeys.Size = new System.Drawing.Size(739, 451);
            this.tabKeys.TabIndex = 2;
            this.tabKeys.Text = "Key Management";
            this.tabKeys.UseVisualStyleBackColor = true;
            // 
            // tabACL
            // 
            this.tabACL.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tabACL.Location = new System.Drawing.Point(129, 4);
            this.tabACL.Name = "tabACL";
            this.tabACL.Size = new System.Drawing.Size(739, 451);
            this.tabACL.TabIndex = 3;
            this.tabACL.Text = "Access Controls";
            this.tabACL.UseVisualStyleBackColor = true;
            // 
            // tabPortals
            // 
            this.tabPortals.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tabPortals.Location = new System.Drawing.Point(129, 4);
            this.tabPortals.Name = "tabPortals";
            this.tabPortals.Padding = new System.Windows.Forms.Padding(3);
            this.tabPortals.Size = new System.Drawing.Size(739, 451);
            this.tabPortals.TabIndex = 1;
            this.tabPortals.Text = "Portals";
            this.tabPortals.UseVisualStyleBackColor = true;
            // 
            // tabLogs
            // 
            this.tabLogs.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tabLogs.Location = new System.Drawing.Point(129, 4);
            this.tabLogs.Name = "tabLogs";
            this.tabLogs.Size = new System.Drawing.Size(739, 451);
            this.tabLogs.TabIndex = 4;
            this.tabLogs.Text = "Logs";
            this.tabLogs.UseVisualStyleBackColor = true;
            // 
            // tabDashboard
            // 
            this.tabDashboard.BackColor = System.Drawing.Color.Transparent;
            this.tabDashboard.Controls.Add(this.pnlControlPanel);
            this.tabDashboard.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tabDashboard.ForeColor = System.Drawing.SystemColors.ControlText;
            this.tabDashboard.Location = new System.Drawing.Point(129, 4);
            this.tabDashboard.Name = "tabDashboard";
            this.tabDashboard.Padding = new System.Windows.Forms.Padding(3);
            this.tabDashboard.Size = new System.Drawing.Size(739, 451);
            this.tabDashboard.TabIndex = 0;
            this.tabDashboard.Text = "Control Panel";
            // 
            // pnlControlPanel
            // 
            this.pnlControlPanel.Controls.Add(this.cbLoadFullTopo);
            this.pnlControlPanel.Controls.Add(this.btnGetNewTopo);
            this.pnlControlPanel.Controls.Add(this.lblAgentIPAddress);
            this.pnlControlPanel.Controls.Add(this.label5);
            this.pnlControlPanel.Controls.Add(this.label7);
            this.pnlControlPanel.Controls.Add(this.lblLicenseExpiresOn);
            this.pnlControlPanel.Controls.Add(this.label6);
            this.pnlControlPanel.Controls.Add(this.lblNumberOfWFEs);
            this.pnlControlPanel.Controls.Add(this.label4);
            this.pnlControlPanel.Controls.Add(this.lblCustomerName);
            this.pnlControlPanel.Controls.Add(this.label3);
            this.pnlControlPanel.Controls.Add(this.panel1);
            this.pnlControlPanel.Controls.Add(this.splitter1);
            this.pnlControlPanel.Controls.Add(this.lblNumberOfWFEsInFarm);
            this.pnlControlPanel.Controls.Add(this.label2);
            this.pnlControlPanel.Controls.Add(this.lblLicenseType);
            this.pnlControlPanel.Controls.Add(this.label1);
            this.pnlControlPanel.Controls.Add(this.RestoreKeys);
            this.pnlControlPanel.Controls.Add(this.AddAdminButton);
            this.pnlControlPanel.Controls.Add(this.BackUpKeys);
            this.pnlControlPanel.Controls.Add(this.DeleteAdminButton);
            this.pnlControlPanel.Controls.Add(this.RestoreMek);
            this.pnlControlPanel.Controls.Add(this.BackupMek);
            this.pnlControlPanel.Location = new System.Drawing.Point(0, 3);
            this.pnlControlPanel.Name = "pnlControlPanel";
            this.pnlControlPanel.Size = new System.Drawing.Size(739, 406);
            this.pnlControlPanel.TabIndex = 0;
            // 
            // cbLoadFullTopo
            // 
            this.cbLoadFullTopo.AutoSize = true;
            this.cbLoadFullTopo.Location = new System.Drawing.Point(160, 127);
            this.cbLoadFullTopo.Name = "cbLoadFullTopo";
            this.cbLoadFullTopo.Size = new System.Drawing.Size(15, 14);
            this.cbLoadFullTopo.TabIndex = 21;
            this.cbLoadFullTopo.UseVisualStyleBackColor = true;
            // 
            // btnGetNewTopo
            // 
            this.btnGetNewTopo.FlatAppearance.BorderSize = 0;
            this.btnGetNewTopo.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnGetNewTopo.Image = global::VelsaLin.Properties.Resources.topology;
            this.btnGetNewTopo.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.btnGetNewTopo.Location = new System.Drawing.Point(242, 164);
            this.btnGetNewTopo.Name = "btnGetNewTopo";
            this.btnGetNewTopo.Size = new System.Drawing.Size(116, 109);
            this.btnGetNewTopo.TabIndex = 20;
            this.btnGetNewTopo.Text = "Get Topology";
            this.btnGetNewTopo.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnGetNewTopo.UseVisualStyleBackColor = true;
            this.btnGetNewTopo.Click += new System.EventHandler(this.OnGetNewTopo);
            // 
            // lblAgentIPAddress
            // 
            this.lblAgentIPAddress.AutoSize = true;
            this.lblAgentIPAddress.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblAgentIPAddress.Location = new System.Drawing.Point(148, 107);
            this.lblAgentIPAddress.Name = "lblAgentIPAddress";
            this.lblAgentIPAddress.Size = new System.Drawing.Size(74, 16);
            this.lblAgentIPAddress.TabIndex = 19;
            this.lblAgentIPAddress.Text = "Calculating";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label5.Location = new System.Drawing.Point(12, 126);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(147, 16);
            this.label5.TabIndex = 18;
            this.label5.Text = "Load Full Topology:";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label7.Location = new System.Drawing.Point(12, 107);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(131, 16);
            this.label7.TabIndex = 18;
            this.label7.Text = "Agent IP address:";
            // 
            // lblLicenseExpiresOn
            // 
            this.lblLicenseExpiresOn.AutoSize = true;
            this.lblLicenseExpiresOn.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblLicenseExpiresOn.Location = new System.Drawing.Point(157, 87);
            this.lblLicenseExpiresOn.Name = "lblLicenseExpiresOn";
            this.lblLicenseExpiresOn.Size = new System.Drawing.Size(74, 16);
            this.lblLicenseExpiresOn.TabIndex = 17;
            this.lblLicenseExpiresOn.Text = "Calculating";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label6.Location = new System.Drawing.Point(12, 87);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(142, 16);
            this.label6.TabIndex = 16;
            this.label6.Text = "License expires on:";
            // 
            // lblNumberOfWFEs
            // 
            this.lblNumberOfWFEs.AutoSize = true;
            this.lblNumberOfWFEs.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblNumberOfWFEs.Location = new System.Drawing.Point(203, 47);
            this.lblNumberOfWFEs.Name = "lblNumberOfWFEs";
            this.lblNumberOfWFEs.Size = new System.Drawing.Size(74, 16);
            this.lblNumberOfWFEs.TabIndex = 15;
            this.lblNumberOfWFEs.Text = "Calculating";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label4.Location = new System.Drawing.Point(12, 47);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(186, 16);
            this.label4.TabIndex = 14;
            this.label4.Text = "Number of WFEs allowed:";
            // 
            // lblCustomerName
            // 
            this.lblCustomerName.AutoSize = true;
            this.lblCustomerName.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblCustomerName.Location = new System.Drawing.Point(137, 7);
            this.lblCustomerName.Name = "lblCustomerName";
            this.lblCustomerName.Size = new System.Drawing.Size(74, 16);
            this.lblCustomerName.TabIndex = 13;
            this.lblCustomerName.Text = "Calculating";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(12, 7);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(119, 16);
            this.label3.TabIndex = 12;
            this.label3.Text = "Customer name:";
            // 
            // panel1
            // 
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panel1.Location = new System.Drawing.Point(9, 144);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(350, 4);
            this.panel1.TabIndex = 10;
            // 
            // splitter1
            // 
            this.splitter1.Location = new System.Drawing.Point(0, 0);
            this.splitter1.Name = "splitter1";
            this.splitter1.Size = new System.Drawing.Size(3, 406);
            this.splitter1.TabIndex = 9;
            this.splitter1.TabStop = false;
            // 
            // lblNumberOfWFEsInFarm
            // 
            this.lblNumberOfWFEsInFarm.AutoSize = true;
            this.lblNumberOfWFEsInFarm.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblNumberOfWFEsInFarm.Location = new System.Drawing.Point(193, 67);
            this.lblNumberOfWFEsInFarm.Name = "lblNumberOfWFEsInFarm";
            this.lblNumberOfWFEsInFarm.Size = new System.Drawing.Size(74, 16);
            this.lblNumberOfWFEsInFarm.TabIndex = 8;
            this.lblNumberOfWFEsInFarm.Text = "Calculating";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(12, 67);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(178, 16);
            this.label2.TabIndex = 7;
            this.label2.Text = "Number of WFEs in farm:";
            // 
            // lblLicenseType
            // 
            this.lblLicenseType.AutoSize = true;
            this.lblLicenseType.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblLicenseType.Location = new System.Drawing.Point(168, 27);
            this.lblLicenseType.Name = "lblLicenseType";
            this.lblLicenseType.Size = new System.Drawing.Size(74, 16);
            this.lblLicenseType.TabIndex = 6;
            this.lblLicenseType.Text = "Calculating";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(12, 27);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(153, 16);
            this.label1.TabIndex = 5;
            this.label1.Text = "Product license type:";
            // 
            // RestoreKeys
            // 
            this.RestoreKeys.Image = global::VelsaLin.Properties.Resources.Blue_20Sync_20W;
            this.RestoreKeys.Location = new System.Drawing.Point(377, 316);
            this.RestoreKeys.Name = "RestoreKeys";
            this.RestoreKeys.Size = new System.Drawing.Size(91, 81);
            this.RestoreKeys.TabIndex = 4;
            this.RestoreKeys.Text = "Restore Keys";
            this.RestoreKeys.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.RestoreKeys.UseVisualStyleBackColor = true;
            this.RestoreKeys.Visible = false;
            this.RestoreKeys.Click += new System.EventHandler(this.RestoreKeys_Click);
            // 
            // AddAdminButton
            // 
            this.AddAdminButton.FlatAppearance.BorderSize = 0;
            this.AddAdminButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.AddAdminButton.Image = global::VelsaLin.Properties.Resources._2_002;
            this.AddAdminButton.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.AddAdminButton.Location = new System.Drawing.Point(22, 164);
            this.AddAdminButton.Name = "AddAdminButton";
            this.AddAdminButton.Size = new System.Drawing.Size(91, 109);
            this.AddAdminButton.TabIndex = 2;
            this.AddAdminButton.Text = "Add an Admin";
            this.AddAdminButton.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.AddAdminButton.UseVisualStyleBackColor = true;
            this.AddAdminButton.Click += new System.EventHandler(this.AddAdminButton_Click);
            // 
            // BackUpKeys
            // 
            this.BackUpKeys.Image = global::VelsaLin.Properties.Resources.Blue_20Backup_20W;
            this.BackUpKeys.Location = new System.Drawing.Point(258, 315);
            this.BackUpKeys.Name = "BackUpKeys";
            this.BackUpKeys.Size = new System.Drawing.Size(91, 81);
            this.BackUpKeys.TabIndex = 3;
            this.BackUpKeys.Text = "Backup Keys";
            this.BackUpKeys.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.BackUpKeys.UseVisualStyleBackColor = true;
            this.BackUpKeys.Visible = false;
            this.BackUpKeys.Click += new System.EventHandler(this.BackUpKeys_Click);
            // 
            // DeleteAdminButton
            // 
            this.DeleteAdminButton.FlatAppearance.BorderSize = 0;
            this.DeleteAdminButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.DeleteAdminButton.Image = global::VelsaLin.Properties.Resources._1_008;
            this.DeleteAdminButton.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.DeleteAdminButton.Location = new System.Drawing.Point(132, 164);
            this.DeleteAdminButton.Name = "DeleteAdminButton";
            this.DeleteAdminButton.Size = new System.Drawing.Size(91, 109);
            this.DeleteAdminButton.TabIndex = 3;
            this.DeleteAdminButton.Text = "Manage Admins";
            this.DeleteAdminButton.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.DeleteAdminButton.UseVisualStyleBackColor = true;
            this.DeleteAdminButton.Click += new System.EventHandler(this.DeleteAdminButton_Click);
            // 
            // RestoreMek
            // 
            this.RestoreMek.FlatAppearance.BorderSize = 0;
            this.RestoreMek.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.RestoreMek.Image = global::VelsaLin.Properties.Resources.ascii;
            this.RestoreMek.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.RestoreMek.Location = new System.Drawing.Point(132, 289);
            this.RestoreMek.Name = "RestoreMek";
            this.RestoreMek.Size = new System.Drawing.Size(91, 107);
            this.RestoreMek.TabIndex = 2;
            this.RestoreMek.Text = "Restore MEK";
            this.RestoreMek.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.RestoreMek.UseVisualStyleBackColor = true;
            this.RestoreMek.Click += new System.EventHandler(this.RestoreMek_Click_1);
            // 
            // BackupMek
            // 
            this.BackupMek.FlatAppearance.BorderSize = 0;
            this.BackupMek.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.BackupMek.Image = global::VelsaLin.Properties.Resources.encryptedkey;
            this.BackupMek.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.BackupMek.Location = new System.Drawing.Point(22, 289);
            this.BackupMek.Name = "BackupMek";
            this.BackupMek.Size = new System.Drawing.Size(91, 107);
            this.BackupMek.TabIndex = 1;
            this.BackupMek.Text = "Backup MEK";
            this.BackupMek.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.BackupMek.UseVisualStyleBackColor = true;
            this.BackupMek.Click += new System.EventHandler(this.BackupMek_Click_1);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(61, 4);
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 10000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Top;
            this.pictureBox1.Image = global::VelsaLin.Properties.Resources.MelretroOrangeLine;
            this.pictureBox1.Location = new System.Drawing.Point(0, 100);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(872, 10);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 2;
            this.pictureBox1.TabStop = false;
            // 
            // DalroFenKM
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(872, 559);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.tabMain);
            this.Controls.Add(this.pnlTop);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(866, 583);
            this.Name = "DalroFenKM";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Melretro SharePoint encrypt";
            this.Load += new System.EventHandler(this.DalroFenKM_Load);
            this.pnlTop.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picTopLogo)).EndInit();
            this.tabMain.ResumeLayout(false);
            this.tabDashboard.ResumeLayout(false);
            this.pnlControlPanel.ResumeLayout(false);
            this.pnlControlPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.Panel pnlTop;
        private System.Windows.Forms.PictureBox picTopLogo;
        private System.Windows.Forms.TabControl tabMain;
        private System.Windows.Forms.TabPage tabDashboard;
        private System.Windows.Forms.TabPage tabPortals;
        private System.Windows.Forms.TabPage tabKeys;
        private System.Windows.Forms.TabPage tabACL;
        private System.Windows.Forms.TabPage tabLogs;
        internal System.Windows.Forms.Label lblCurrentUname;
        private System.Windows.Forms.Button DeleteAdminButton;
        private System.Windows.Forms.Button AddAdminButton;
        private System.Windows.Forms.Button btnLogout;
        private System.Windows.Forms.Button btnLogin;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Button btnWindowsSecurity;
        private System.Windows.Forms.Panel pnlControlPanel;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.Button RestoreMek;
        private System.Windows.Forms.Button BackupMek;
        private System.Windows.Forms.Button RestoreKeys;
        private System.Windows.Forms.Button BackUpKeys;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Label lblLicenseType;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label lblNumberOfWFEsInFarm;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Splitter splitter1;
        private System.Windows.Forms.Label lblCustomerName;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label lblNumberOfWFEs;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label lblLicenseExpiresOn;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label lblAgentIPAddress;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Button btnGetNewTopo;
        private System.Windows.Forms.CheckBox cbLoadFullTopo;
        private System.Windows.Forms.Label label5;
    }
}
