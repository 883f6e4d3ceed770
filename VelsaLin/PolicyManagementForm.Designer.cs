namespace VelsaLin
{
    partial class PolicyManagementForm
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
            this.gridKeyList = new System.Windows.Forms.DataGridView();
            this.ID = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.InUse = new VelsaLin.Control.DataGridViewDisableCheckBoxColumn();
            this.PolicyName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Algorithm = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.KeyLength = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.CreatedDate = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ChangeEvery = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.KeepOldKeys = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Delete = new System.Windows.Forms.DataGridViewImageColumn();
            this.pnlKeyPolicyProp = new System.Windows.Forms.Panel();
            this.lblKeyCreateDate = new System.Windows.Forms.Label();
            this.btnFirst = new System.Windows.Forms.Button();
            this.lblKeyDateCreated = new System.Windows.Forms.Label();
            this.cboKeyType = new System.Windows.Forms.ComboBox();
            this.nudKeepKeysFor = new System.Windows.Forms.NumericUpDown();
            this.nudKeyRotateInterval = new System.Windows.Forms.NumericUpDown();
            this.tbPolicyName = new System.Windows.Forms.TextBox();
            this.lblKeyRetention = new System.Windows.Forms.Label();
            this.lblKeyRotateInterval = new System.Windows.Forms.Label();
            this.lblKeyAlgorithm = new System.Windows.Forms.Label();
            this.lblKeyPolicyName = new System.Windows.Forms.Label();
            this.lblKeepYears = new System.Windows.Forms.Label();
            this.lblRotateYears = new System.Windows.Forms.Label();
            this.btnThird = new System.Windows.Forms.Button();
            this.btnSecond = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            ((System.ComponentModel.ISupportInitialize)(this.gridKeyList)).BeginInit();
            this.pnlKeyPolicyProp.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudKeepKeysFor)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudKeyRotateInterval)).BeginInit();
            this.SuspendLayout();
            // 
            // gridKeyList
            // 
            this.gridKeyList.AllowUserToAddRows = false;
            this.gridKeyList.AllowUserToDeleteRows = false;
            this.gridKeyList.AllowUserToOrderColumns = true;
            this.gridKeyList.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.gridKeyList.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.gridKeyList.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gridKeyList.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.ID,
            this.InUse,
            this.PolicyName,
            this.Algorithm,
            this.KeyLength,
            this.CreatedDate,
            this.ChangeEvery,
            this.KeepOldKeys,
            this.Delete});
            this.gridKeyList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridKeyList.Location = new System.Drawing.Point(0, 6);
            this.gridKeyList.Name = "gridKeyList";
            this.gridKeyList.ReadOnly = true;
            this.gridKeyList.Size = new System.Drawing.Size(750, 280);
            this.gridKeyList.TabIndex = 14;
            this.gridKeyList.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.OnPolicyGridViewCellClick);
            this.gridKeyList.RowsAdded += new System.Windows.Forms.DataGridViewRowsAddedEventHandler(this.gridKeyList_RowsAdded);
            this.gridKeyList.RowsRemoved += new System.Windows.Forms.DataGridViewRowsRemovedEventHandler(this.gridKeyList_RowsRemoved);
            // 
            // ID
            // 
            this.ID.DataPropertyName = "id";
            this.ID.HeaderText = "Id";
            this.ID.Name = "ID";
            this.ID.ReadOnly = true;
            this.ID.Visible = false;
            // 
            // InUse
            // 
            this.InUse.DataPropertyName = "InUse";
            this.InUse.FillWeight = 203.0457F;
            this.InUse.HeaderText = "In Use";
            this.InUse.Name = "InUse";
            this.InUse.ReadOnly = true;
            this.InUse.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            // 
            // PolicyName
            // 
            this.PolicyName.DataPropertyName = "PolicyName";
            this.PolicyName.FillWeight = 85.27919F;
            this.PolicyName.HeaderText = "Policy Name";
            this.PolicyName.Name = "PolicyName";
            this.PolicyName.ReadOnly = true;
            // 
            // Algorithm
            // 
            this.Algorithm.DataPropertyName = "Algorithm";
            this.Algorithm.FillWeight = 85.27919F;
            this.Algorithm.HeaderText = "Algorithm";
            this.Algorithm.Name = "Algorithm";
            this.Algorithm.ReadOnly = true;
            // 
            // KeyLength
            // 
            this.KeyLength.DataPropertyName = "KeyLength";
            this.KeyLength.FillWeight = 85.27919F;
            this.KeyLength.HeaderText = "Key Length";
            this.KeyLength.Name = "KeyLength";
            this.KeyLength.ReadOnly = true;
            // 
            // CreatedDate
            // 
            this.CreatedDate.DataPropertyName = "CreatedDate";
            this.CreatedDate.FillWeight = 85.27919F;
            this.CreatedDate.HeaderText = "Created Date";
            this.CreatedDate.Name = "CreatedDate";
            this.CreatedDate.ReadOnly = true;
            // 
            // ChangeEvery
            // 
            this.ChangeEvery.DataPropertyName = "ChangeEvery";
            this.ChangeEvery.FillWeight = 85.27919F;
            this.ChangeEvery.HeaderText = "Change Every";
            this.ChangeEvery.Name = "ChangeEvery";
            this.ChangeEvery.ReadOnly = true;
            // 
            // KeepOldKeys
            // 
            this.KeepOldKeys.DataPropertyName = "KeepOldKeys";
            this.KeepOldKeys.FillWeight = 85.27919F;
            this.KeepOldKeys.HeaderText = "Keep Old Keys";
            this.KeepOldKeys.Name = "KeepOldKeys";
            this.KeepOldKeys.ReadOnly = true;
            // 
            // Delete
            // 
            this.Delete.FillWeight = 85.27919F;
            this.Delete.HeaderText = "";
            this.Delete.Image = global::VelsaLin.Properties.Resources.delete_icon;
            this.Delete.Name = "Delete";
            this.Delete.ReadOnly = true;
            // 
            // pnlKeyPolicyProp
            // 
            this.pnlKeyPolicyProp.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlKeyPolicyProp.Controls.Add(this.lblKeyCreateDate);
            this.pnlKeyPolicyProp.Controls.Add(this.btnFirst);
            this.pnlKeyPolicyProp.Controls.Add(this.lblKeyDateCreated);
            this.pnlKeyPolicyProp.Controls.Add(this.cboKeyType);
            this.pnlKeyPolicyProp.Controls.Add(this.nudKeepKeysFor);
            this.pnlKeyPolicyProp.Controls.Add(this.nudKeyRotateInterval);
            this.pnlKeyPolicyProp.Controls.Add(this.tbPolicyName);
            this.pnlKeyPolicyProp.Controls.Add(this.lblKeyRetention);
            this.pnlKeyPolicyProp.Controls.Add(this.lblKeyRotateInterval);
            this.pnlKeyPolicyProp.Controls.Add(this.lblKeyAlgorithm);
            this.pnlKeyPolicyProp.Controls.Add(this.lblKeyPolicyName);
            this.pnlKeyPolicyProp.Controls.Add(this.lblKeepYears);
            this.pnlKeyPolicyProp.Controls.Add(this.lblRotateYears);
            this.pnlKeyPolicyProp.Controls.Add(this.btnThird);
            this.pnlKeyPolicyProp.Controls.Add(this.btnSecond);
            this.pnlKeyPolicyProp.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlKeyPolicyProp.Location = new System.Drawing.Point(0, 286);
            this.pnlKeyPolicyProp.Name = "pnlKeyPolicyProp";
            this.pnlKeyPolicyProp.Size = new System.Drawing.Size(750, 165);
            this.pnlKeyPolicyProp.TabIndex = 15;
            // 
            // lblKeyCreateDate
            // 
            this.lblKeyCreateDate.AutoSize = true;
            this.lblKeyCreateDate.Location = new System.Drawing.Point(506, 27);
            this.lblKeyCreateDate.Name = "lblKeyCreateDate";
            this.lblKeyCreateDate.Size = new System.Drawing.Size(70, 13);
            this.lblKeyCreateDate.TabIndex = 29;
            this.lblKeyCreateDate.Text = "Created Date";
            // 
            // btnFirst
            // 
            this.btnFirst.Location = new System.Drawing.Point(450, 126);
            this.btnFirst.Name = "btnFirst";
            this.btnFirst.Size = new System.Drawing.Size(75, 23);
            this.btnFirst.TabIndex = 28;
            this.btnFirst.Text = "New";
            this.btnFirst.UseVisualStyleBackColor = true;
            this.btnFirst.Click += new System.EventHandler(this.btnFirst_Click);
            // 
            // lblKeyDateCreated
            // 
            this.lblKeyDateCreated.AutoSize = true;
            this.lblKeyDateCreated.Location = new System.Drawing.Point(506, 12);
            this.lblKeyDateCreated.Name = "lblKeyDateCreated";
            this.lblKeyDateCreated.Size = new System.Drawing.Size(0, 13);
            this.lblKeyDateCreated.TabIndex = 27;
            // 
            // cboKeyType
            // 
            this.cboKeyType.FormattingEnabled = true;
            this.cboKeyType.Location = new System.Drawing.Point(227, 53);
            this.cboKeyType.Name = "cboKeyType";
            this.cboKeyType.Size = new System.Drawing.Size(96, 21);
            this.cboKeyType.TabIndex = 2;
            this.cboKeyType.Text = "AES - 256 bits";
            this.cboKeyType.KeyDown += new System.Windows.Forms.KeyEventHandler(this.cboKeyType_KeyDown);
            // 
            // nudKeepKeysFor
            // 
            this.nudKeepKeysFor.Location = new System.Drawing.Point(227, 112);
            this.nudKeepKeysFor.Maximum = new decimal(new int[] {
            30,
            0,
            0,
            0});
            this.nudKeepKeysFor.Name = "nudKeepKeysFor";
            this.nudKeepKeysFor.Size = new System.Drawing.Size(37, 20);
            this.nudKeepKeysFor.TabIndex = 5;
            this.nudKeepKeysFor.KeyDown += new System.Windows.Forms.KeyEventHandler(this.nudKeepKeysFor_KeyDown);
            // 
            // nudKeyRotateInterval
            // 
            this.nudKeyRotateInterval.Location = new System.Drawing.Point(227, 83);
            this.nudKeyRotateInterval.Maximum = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.nudKeyRotateInterval.Name = "nudKeyRotateInterval";
            this.nudKeyRotateInterval.Size = new System.Drawing.Size(37, 20);
            this.nudKeyRotateInterval.TabIndex = 4;
            this.nudKeyRotateInterval.KeyDown += new System.Windows.Forms.KeyEventHandler(this.nudKeyRotateInterval_KeyDown);
            // 
            // tbPolicyName
            // 
            this.tbPolicyName.Location = new System.Drawing.Point(227, 24);
            this.tbPolicyName.MaxLength = 64;
            this.tbPolicyName.Name = "tbPolicyName";
            this.tbPolicyName.Size = new System.Drawing.Size(234, 20);
            this.tbPolicyName.TabIndex = 1;
            this.tbPolicyName.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tbPolicyName_KeyDown);
            // 
            // lblKeyRetention
            // 
            this.lblKeyRetention.AutoSize = true;
            this.lblKeyRetention.Location = new System.Drawing.Point(127, 114);
            this.lblKeyRetention.Name = "lblKeyRetention";
            this.lblKeyRetention.Size = new System.Drawing.Size(92, 13);
            this.lblKeyRetention.TabIndex = 20;
            this.lblKeyRetention.Text = "Keep old keys for:";
            // 
            // lblKeyRotateInterval
            // 
            this.lblKeyRotateInterval.AutoSize = true;
            this.lblKeyRotateInterval.Location = new System.Drawing.Point(117, 85);
            this.lblKeyRotateInterval.Name = "lblKeyRotateInterval";
            this.lblKeyRotateInterval.Size = new System.Drawing.Size(102, 13);
            this.lblKeyRotateInterval.TabIndex = 19;
            this.lblKeyRotateInterval.Text = "Change Keys every:";
            // 
            // lblKeyAlgorithm
            // 
            this.lblKeyAlgorithm.AutoSize = true;
            this.lblKeyAlgorithm.Location = new System.Drawing.Point(166, 56);
            this.lblKeyAlgorithm.Name = "lblKeyAlgorithm";
            this.lblKeyAlgorithm.Size = new System.Drawing.Size(53, 13);
            this.lblKeyAlgorithm.TabIndex = 16;
            this.lblKeyAlgorithm.Text = "Algorithm:";
            // 
            // lblKeyPolicyName
            // 
            this.lblKeyPolicyName.AutoSize = true;
            this.lblKeyPolicyName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblKeyPolicyName.Location = new System.Drawing.Point(138, 27);
            this.lblKeyPolicyName.Name = "lblKeyPolicyName";
            this.lblKeyPolicyName.Size = new System.Drawing.Size(81, 13);
            this.lblKeyPolicyName.TabIndex = 15;
            this.lblKeyPolicyName.Text = "Policy Name:";
            // 
            // lblKeepYears
            // 
            this.lblKeepYears.AutoSize = true;
            this.lblKeepYears.Location = new System.Drawing.Point(281, 114);
            this.lblKeepYears.Name = "lblKeepYears";
            this.lblKeepYears.Size = new System.Drawing.Size(32, 13);
            this.lblKeepYears.TabIndex = 14;
            this.lblKeepYears.Text = "years";
            // 
            // lblRotateYears
            // 
            this.lblRotateYears.AutoSize = true;
            this.lblRotateYears.Location = new System.Drawing.Point(281, 85);
            this.lblRotateYears.Name = "lblRotateYears";
            this.lblRotateYears.Size = new System.Drawing.Size(32, 13);
            this.lblRotateYears.TabIndex = 13;
            this.lblRotateYears.Text = "years";
            // 
            // btnThird
            // 
            this.btnThird.Location = new System.Drawing.Point(628, 126);
            this.btnThird.Name = "btnThird";
            this.btnThird.Size = new System.Drawing.Size(75, 23);
            this.btnThird.TabIndex = 8;
            this.btnThird.Text = "Cancel";
            this.btnThird.UseVisualStyleBackColor = true;
            this.btnThird.Click += new System.EventHandler(this.btnThird_Click);
            // 
            // btnSecond
            // 
            this.btnSecond.Location = new System.Drawing.Point(539, 126);
            this.btnSecond.Name = "btnSecond";
            this.btnSecond.Size = new System.Drawing.Size(75, 23);
            this.btnSecond.TabIndex = 6;
            this.btnSecond.Text = "Save";
            this.btnSecond.UseVisualStyleBackColor = true;
            this.btnSecond.Click += new System.EventHandler(this.btnSecond_Click);
            // 
            // panel1
            // 
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(750, 6);
            this.panel1.TabIndex = 16;
            // 
            // PolicyManagementForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.gridKeyList);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.pnlKeyPolicyProp);
            this.Name = "PolicyManagementForm";
            this.Size = new System.Drawing.Size(750, 451);
            this.Load += new System.EventHandler(this.PolicyManagementForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.gridKeyList)).EndInit();
            this.pnlKeyPolicyProp.ResumeLayout(false);
            this.pnlKeyPolicyProp.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudKeepKeysFor)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudKeyRotateInterval)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.DataGridView gridKeyList;
        private System.Windows.Forms.Panel pnlKeyPolicyProp;
        private System.Windows.Forms.Label lblKeyDateCreated;
        private System.Windows.Forms.ComboBox cboKeyType;
        private System.Windows.Forms.NumericUpDown nudKeepKeysFor;
        private System.Windows.Forms.NumericUpDown nudKeyRotateInterval;
        private System.Windows.Forms.TextBox tbPolicyName;
        private System.Windows.Forms.Label lblKeyRetention;
        private System.Windows.Forms.Label lblKeyRotateInterval;
        private System.Windows.Forms.Label lblKeyAlgorithm;
        private System.Windows.Forms.Label lblKeyPolicyName;
        private System.Windows.Forms.Label lblKeepYears;
        private System.Windows.Forms.Label lblRotateYears;
        private System.Windows.Forms.Button btnThird;
        private System.Windows.Forms.Button btnSecond;
        private System.Windows.Forms.Button btnFirst;
        private System.Windows.Forms.Label lblKeyCreateDate;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.DataGridViewTextBoxColumn ID;
        private VelsaLin.Control.DataGridViewDisableCheckBoxColumn InUse;
        private System.Windows.Forms.DataGridViewTextBoxColumn PolicyName;
        private System.Windows.Forms.DataGridViewTextBoxColumn Algorithm;
        private System.Windows.Forms.DataGridViewTextBoxColumn KeyLength;
        private System.Windows.Forms.DataGridViewTextBoxColumn CreatedDate;
        private System.Windows.Forms.DataGridViewTextBoxColumn ChangeEvery;
        private System.Windows.Forms.DataGridViewTextBoxColumn KeepOldKeys;
        private System.Windows.Forms.DataGridViewImageColumn Delete;
    }
}
