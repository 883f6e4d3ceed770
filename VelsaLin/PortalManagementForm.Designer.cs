namespace VelsaLin
{
    partial class PortalManagementForm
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

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PortalManagementForm));
            this.grvPortalRules = new System.Windows.Forms.DataGridView();
            this.ID = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.PortalName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.AccessControls = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Key = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Delete = new System.Windows.Forms.DataGridViewImageColumn();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.dataGridViewImageColumn1 = new System.Windows.Forms.DataGridViewImageColumn();
            this.chkApplyNEw = new System.Windows.Forms.CheckBox();
            this.btnAssocSave = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.btnAssocCancel = new System.Windows.Forms.Button();
            this.chkEnable = new System.Windows.Forms.CheckBox();
            this.cboAccessControls = new System.Windows.Forms.ListBox();
            this.cboKeyManagement = new System.Windows.Forms.ListBox();
            this.Topology = new System.Windows.Forms.Label();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.chkAllowView = new System.Windows.Forms.CheckBox();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.dataGridViewCheckBoxColumn1 = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.dataGridViewCheckBoxColumn2 = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.dataGridViewCheckBoxColumn3 = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.IncludeSub = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.AllowView = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.Active = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.treeTopology = new VelsaLin.Control.CPTreeView();
            ((System.ComponentModel.ISupportInitialize)(this.grvPortalRules)).BeginInit();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            // 
            // grvPortalRules
            // 
            this.grvPortalRules.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.grvPortalRules.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.grvPortalRules.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.ID,
            this.PortalName,
            this.IncludeSub,
            this.AccessControls,
            this.Key,
            this.AllowView,
            this.Active,
            this.Delete});
            this.grvPortalRules.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grvPortalRules.Location = new System.Drawing.Point(3, 16);
            this.grvPortalRules.Name = "grvPortalRules";
            this.grvPortalRules.Size = new System.Drawing.Size(744, 165);
            this.grvPortalRules.TabIndex = 8;
            this.grvPortalRules.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.OnCellClick);
            this.grvPortalRules.KeyDown += new System.Windows.Forms.KeyEventHandler(this.grvPortalRules_KeyDown);
            // 
            // ID
            // 
            this.ID.DataPropertyName = "ID";
            this.ID.HeaderText = "ID";
            this.ID.Name = "ID";
            this.ID.ReadOnly = true;
            this.ID.Visible = false;
            // 
            // PortalName
            // 
            this.PortalName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.PortalName.DataPropertyName = "Name";
            this.PortalName.FillWeight = 77.24825F;
            this.PortalName.HeaderText = "Name";
            this.PortalName.MaxInputLength = 500;
            this.PortalName.Name = "PortalName";
            this.PortalName.ReadOnly = true;
            // 
            // AccessControls
            // 
            this.AccessControls.DataPropertyName = "AccessListName";
            this.AccessControls.FillWeight = 77.24825F;
            this.AccessControls.HeaderText = "Access Controls";
            this.AccessControls.Name = "AccessControls";
            this.AccessControls.ReadOnly = true;
            this.AccessControls.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.AccessControls.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // Key
            // 
            this.Key.DataPropertyName = "PolicyName";
            this.Key.FillWeight = 77.24825F;
            this.Key.HeaderText = "Key";
            this.Key.Name = "Key";
            this.Key.ReadOnly = true;
            // 
            // Delete
            // 
            this.Delete.FillWeight = 10.1499F;
            this.Delete.HeaderText = "";
            this.Delete.Image = ((System.Drawing.Image)(resources.GetObject("Delete.Image")));
            this.Delete.Name = "Delete";
            this.Delete.ToolTipText = "Click here to delete this rule";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.grvPortalRules);
            this.groupBox2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBox2.Location = new System.Drawing.Point(0, 236);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(750, 184);
            this.groupBox2.TabIndex = 32;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Active rules";
            // 
            // dataGridViewImageColumn1
            // 
            this.dataGridViewImageColumn1.HeaderText = "";
            this.dataGridViewImageColumn1.Image = ((System.Drawing.Image)(resources.GetObject("dataGridViewImageColumn1.Image")));
            this.dataGridViewImageColumn1.Name = "dataGridViewImageColumn1";
            this.dataGridViewImageColumn1.ToolTipText = "Click here to delete this rule";
            this.dataGridViewImageColumn1.Width = 50;
            // 
            // chkApplyNEw
            // 
            this.chkApplyNEw.AutoSize = true;
            this.chkApplyNEw.Checked = true;
            this.chkApplyNEw.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkApplyNEw.Location = new System.Drawing.Point(484, 189);
            this.chkApplyNEw.Name = "chkApplyNEw";
            this.chkApplyNEw.Size = new System.Drawing.Size(98, 17);
            this.chkApplyNEw.TabIndex = 4;
            this.chkApplyNEw.Text = "Apply to entires";
            this.chkApplyNEw.UseVisualStyleBackColor = true;
            this.chkApplyNEw.Visible = false;
            // 
            // btnAssocSave
            // 
            this.btnAssocSave.Location = new System.Drawing.Point(579, 186);
            this.btnAssocSave.Name = "btnAssocSave";
            this.btnAssocSave.Size = new System.Drawing.Size(75, 23);
            this.btnAssocSave.TabIndex = 6;
            this.btnAssocSave.Text = "&Save";
            this.btnAssocSave.UseVisualStyleBackColor = true;
            this.btnAssocSave.Click += new System.EventHandler(this.OnSave);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(457, 14);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(83, 13);
            this.label1.TabIndex = 21;
            this.label1.Text = "Access Controls";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(619, 14);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(90, 13);
            this.label2.TabIndex = 21;
            this.label2.Text = "Key Management";
            // 
            // btnAssocCancel
            // 
            this.btnAssocCancel.Location = new System.Drawing.Point(662, 186);
            this.btnAssocCancel.Name = "btnAssocCancel";
            this.btnAssocCancel.Size = new System.Drawing.Size(75, 23);
            this.btnAssocCancel.TabIndex = 7;
            this.btnAssocCancel.Text = "&Cancel";
            this.btnAssocCancel.UseVisualStyleBackColor = true;
            this.btnAssocCancel.Click += new System.EventHandler(this.OnCancel);
            // 
            // chkEnable
            // 
            this.chkEnable.AutoSize = true;
            this.chkEnable.Checked = true;
            this.chkEnable.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkEnable.Location = new System.Drawing.Point(431, 197);
            this.chkEnable.Name = "chkEnable";
            this.chkEnable.Size = new System.Drawing.Size(65, 17);
            this.chkEnable.TabIndex = 5;
            this.chkEnable.Text = "Activate";
            this.chkEnable.UseVisualStyleBackColor = true;
            // 
            // cboAccessControls
            // 
            this.cboAccessControls.FormattingEnabled = true;
            this.cboAccessControls.Location = new System.Drawing.Point(418, 34);
            this.cboAccessControls.Name = "cboAccessControls";
            this.cboAccessControls.Size = new System.Drawing.Size(160, 134);
            this.cboAccessControls.TabIndex = 23;
            // 
            // cboKeyManagement
            // 
            this.cboKeyManagement.FormattingEnabled = true;
            this.cboKeyManagement.Location = new System.Drawing.Point(583, 34);
            this.cboKeyManagement.Name = "cboKeyManagement";
            this.cboKeyManagement.Size = new System.Drawing.Size(160, 134);
            this.cboKeyManagement.TabIndex = 24;
            // 
            // Topology
            // 
            this.Topology.AutoSize = true;
            this.Topology.Location = new System.Drawing.Point(170, 14);
            this.Topology.Name = "Topology";
            this.Topology.Size = new System.Drawing.Size(51, 13);
            this.Topology.TabIndex = 25;
            this.Topology.Text = "Topology";
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.chkAllowView);
            this.groupBox3.Controls.Add(this.btnRefresh);
            this.groupBox3.Controls.Add(this.Topology);
            this.groupBox3.Controls.Add(this.cboKeyManagement);
            this.groupBox3.Controls.Add(this.cboAccessControls);
            this.groupBox3.Controls.Add(this.treeTopology);
            this.groupBox3.Controls.Add(this.chkEnable);
            this.groupBox3.Controls.Add(this.btnAssocCancel);
            this.groupBox3.Controls.Add(this.label2);
            this.groupBox3.Controls.Add(this.label1);
            this.groupBox3.Controls.Add(this.btnAssocSave);
            this.groupBox3.Controls.Add(this.chkApplyNEw);
            this.groupBox3.Dock = System.Windows.Forms.DockStyle.Top;
            this.groupBox3.Location = new System.Drawing.Point(0, 10);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(750, 226);
            this.groupBox3.TabIndex = 33;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Create rule";
            // 
            // chkAllowView
            // 
            this.chkAllowView.AutoSize = true;
            this.chkAllowView.Location = new System.Drawing.Point(431, 173);
            this.chkAllowView.Name = "chkAllowView";
            this.chkAllowView.Size = new System.Drawing.Size(74, 17);
            this.chkAllowView.TabIndex = 27;
            this.chkAllowView.Text = "AllowView";
            this.chkAllowView.UseVisualStyleBackColor = true;
            // 
            // btnRefresh
            // 
            this.btnRefresh.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRefresh.Location = new System.Drawing.Point(227, 9);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new System.Drawing.Size(57, 22);
            this.btnRefresh.TabIndex = 26;
            this.btnRefresh.Text = "Refresh";
            this.btnRefresh.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Visible = false;
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
            // 
            // panel1
            // 
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(750, 10);
            this.panel1.TabIndex = 34;
            // 
            // dataGridViewCheckBoxColumn1
            // 
            this.dataGridViewCheckBoxColumn1.DataPropertyName = "InclusionSubs";
            this.dataGridViewCheckBoxColumn1.HeaderText = "Inclusion Subs";
            this.dataGridViewCheckBoxColumn1.Name = "dataGridViewCheckBoxColumn1";
            this.dataGridViewCheckBoxColumn1.Visible = false;
            // 
            // dataGridViewCheckBoxColumn2
            // 
            this.dataGridViewCheckBoxColumn2.DataPropertyName = "AllowView";
            this.dataGridViewCheckBoxColumn2.FillWeight = 182.7411F;
            this.dataGridViewCheckBoxColumn2.HeaderText = "Allow View";
            this.dataGridViewCheckBoxColumn2.Name = "dataGridViewCheckBoxColumn2";
            this.dataGridViewCheckBoxColumn2.Width = 213;
            // 
            // dataGridViewCheckBoxColumn3
            // 
            this.dataGridViewCheckBoxColumn3.DataPropertyName = "Active";
            this.dataGridViewCheckBoxColumn3.FillWeight = 175.3644F;
            this.dataGridViewCheckBoxColumn3.HeaderText = "Active";
            this.dataGridViewCheckBoxColumn3.Name = "dataGridViewCheckBoxColumn3";
            this.dataGridViewCheckBoxColumn3.ToolTipText = "Click here to change status";
            this.dataGridViewCheckBoxColumn3.Width = 205;
            // 
            // IncludeSub
            // 
            this.IncludeSub.DataPropertyName = "IncludeSub";
            this.IncludeSub.HeaderText = "Inclusion Subs";
            this.IncludeSub.Name = "IncludeSub";
            this.IncludeSub.Visible = false;
            // 
            // AllowView
            // 
            this.AllowView.DataPropertyName = "AllowView";
            this.AllowView.FillWeight = 182.7411F;
            this.AllowView.HeaderText = "Allow View";
            this.AllowView.Name = "AllowView";
            // 
            // Active
            // 
            this.Active.DataPropertyName = "Active";
            this.Active.FillWeight = 175.3644F;
            this.Active.HeaderText = "Active";
            this.Active.Name = "Active";
            this.Active.ToolTipText = "Click here to change status";
            // 
            // treeTopology
            // 
            this.treeTopology.Location = new System.Drawing.Point(6, 34);
            this.treeTopology.Name = "treeTopology";
            this.treeTopology.SelectedNodes = ((System.Collections.ArrayList)(resources.GetObject("treeTopology.SelectedNodes")));
            this.treeTopology.Size = new System.Drawing.Size(406, 186);
            this.treeTopology.TabIndex = 22;
            this.treeTopology.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this.treeTopology_BeforeExpand);
            this.treeTopology.BeforeSelect += new System.Windows.Forms.TreeViewCancelEventHandler(this.treeTopology_BeforeSelect);
            this.treeTopology.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeTopology_AfterSelect);
            // 
            // PortalManagementForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.panel1);
            this.Name = "PortalManagementForm";
            this.Size = new System.Drawing.Size(750, 420);
            this.Load += new System.EventHandler(this.PortalManagementForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.grvPortalRules)).EndInit();
            this.groupBox2.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
        private System.Windows.Forms.DataGridView grvPortalRules;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.DataGridViewImageColumn dataGridViewImageColumn1;
        private System.Windows.Forms.CheckBox chkApplyNEw;
        private System.Windows.Forms.Button btnAssocSave;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button btnAssocCancel;
        private System.Windows.Forms.CheckBox chkEnable;
        private Control.CPTreeView treeTopology;
        private System.Windows.Forms.ListBox cboAccessControls;
        private System.Windows.Forms.ListBox cboKeyManagement;
        private System.Windows.Forms.Label Topology;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button btnRefresh;
        private System.Windows.Forms.CheckBox chkAllowView;
        private System.Windows.Forms.DataGridViewTextBoxColumn ID;
        private System.Windows.Forms.DataGridViewTextBoxColumn PortalName;
        private System.Windows.Forms.DataGridViewCheckBoxColumn IncludeSub;
        private System.Windows.Forms.DataGridViewTextBoxColumn AccessControls;
        private System.Windows.Forms.DataGridViewTextBoxColumn Key;
        private System.Windows.Forms.DataGridViewCheckBoxColumn AllowView;
        private System.Windows.Forms.DataGridViewCheckBoxColumn Active;
        private System.Windows.Forms.DataGridViewImageColumn Delete;
        private System.Windows.Forms.DataGridViewCheckBoxColumn dataGridViewCheckBoxColumn1;
        private System.Windows.Forms.DataGridViewCheckBoxColumn dataGridViewCheckBoxColumn2;
        private System.Windows.Forms.DataGridViewCheckBoxColumn dataGridViewCheckBoxColumn3;
    }
}
