namespace VelsaLin
{
    partial class ACLManagementForm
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

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.pnlACL = new System.Windows.Forms.Panel();
            this.lblACLDateCreated = new System.Windows.Forms.Label();
            this.btnUsers = new System.Windows.Forms.Button();
            this.rdoByUser = new System.Windows.Forms.RadioButton();
            this.rdoBlockAdmins = new System.Windows.Forms.RadioButton();
            this.rdoNone = new System.Windows.Forms.RadioButton();
            this.tbAccessListName = new System.Windows.Forms.TextBox();
            this.lblACLPolicyName = new System.Windows.Forms.Label();
            this.btnThird = new System.Windows.Forms.Button();
            this.btnSecond = new System.Windows.Forms.Button();
            this.btnFirst = new System.Windows.Forms.Button();
            this.gridACLList = new System.Windows.Forms.DataGridView();
            this.ID = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.InUse = new VelsaLin.Control.DataGridViewDisableCheckBoxColumn();
            this.PolicyName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Type = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.CreatedDate = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Delete = new System.Windows.Forms.DataGridViewImageColumn();
            this.panel1 = new System.Windows.Forms.Panel();
            this.dataGridViewDisableCheckBoxColumn1 = new VelsaLin.Control.DataGridViewDisableCheckBoxColumn();
            this.pnlACL.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridACLList)).BeginInit();
            this.SuspendLayout();
            // 
            // pnlACL
            // 
            this.pnlACL.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlACL.Controls.Add(this.lblACLDateCreated);
            this.pnlACL.Controls.Add(this.btnUsers);
            this.pnlACL.Controls.Add(this.rdoByUser);
            this.pnlACL.Controls.Add(this.rdoBlockAdmins);
            this.pnlACL.Controls.Add(this.rdoNone);
            this.pnlACL.Controls.Add(this.tbAccessListName);
            this.pnlACL.Controls.Add(this.lblACLPolicyName);
            this.pnlACL.Controls.Add(this.btnThird);
            this.pnlACL.Controls.Add(this.btnSecond);
            this.pnlACL.Controls.Add(this.btnFirst);
            this.pnlACL.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlACL.Location = new System.Drawing.Point(0, 286);
            this.pnlACL.Name = "pnlACL";
            this.pnlACL.Size = new System.Drawing.Size(750, 165);
            this.pnlACL.TabIndex = 25;
            // 
            // lblACLDateCreated
            // 
            this.lblACLDateCreated.AutoSize = true;
            this.lblACLDateCreated.Location = new System.Drawing.Point(519, 25);
            this.lblACLDateCreated.Name = "lblACLDateCreated";
            this.lblACLDateCreated.Size = new System.Drawing.Size(70, 13);
            this.lblACLDateCreated.TabIndex = 28;
            this.lblACLDateCreated.Text = "Created Date";
            // 
            // btnUsers
            // 
            this.btnUsers.Location = new System.Drawing.Point(327, 97);
            this.btnUsers.Name = "btnUsers";
            this.btnUsers.Size = new System.Drawing.Size(29, 23);
            this.btnUsers.TabIndex = 6;
            this.btnUsers.Text = "...";
            this.btnUsers.UseVisualStyleBackColor = true;
            this.btnUsers.Click += new System.EventHandler(this.OnSelectUser);
            // 
            // rdoByUser
            // 
            this.rdoByUser.AutoSize = true;
            this.rdoByUser.Location = new System.Drawing.Point(235, 100);
            this.rdoByUser.Name = "rdoByUser";
            this.rdoByUser.Size = new System.Drawing.Size(99, 17);
            this.rdoByUser.TabIndex = 5;
            this.rdoByUser.TabStop = true;
            this.rdoByUser.Text = "Specify Users   ";
            this.rdoByUser.UseVisualStyleBackColor = true;
            this.rdoByUser.Click += new System.EventHandler(this.OnChangedType);
            this.rdoByUser.KeyDown += new System.Windows.Forms.KeyEventHandler(this.rdoByUser_KeyDown);
            // 
            // rdoBlockAdmins
            // 
            this.rdoBlockAdmins.AutoSize = true;
            this.rdoBlockAdmins.Location = new System.Drawing.Point(235, 76);
            this.rdoBlockAdmins.Name = "rdoBlockAdmins";
            this.rdoBlockAdmins.Size = new System.Drawing.Size(89, 17);
            this.rdoBlockAdmins.TabIndex = 4;
            this.rdoBlockAdmins.TabStop = true;
            this.rdoBlockAdmins.Text = "Block Admins";
            this.rdoBlockAdmins.UseVisualStyleBackColor = true;
            this.rdoBlockAdmins.Click += new System.EventHandler(this.OnChangedType);
            this.rdoBlockAdmins.KeyDown += new System.Windows.Forms.KeyEventHandler(this.rdoBlockAdmins_KeyDown);
            // 
            // rdoNone
            // 
            this.rdoNone.AutoSize = true;
            this.rdoNone.Checked = true;
            this.rdoNone.Location = new System.Drawing.Point(235, 52);
            this.rdoNone.Name = "rdoNone";
            this.rdoNone.Size = new System.Drawing.Size(51, 17);
            this.rdoNone.TabIndex = 3;
            this.rdoNone.TabStop = true;
            this.rdoNone.Text = "None";
            this.rdoNone.UseVisualStyleBackColor = true;
            this.rdoNone.Click += new System.EventHandler(this.OnChangedType);
            this.rdoNone.KeyDown += new System.Windows.Forms.KeyEventHandler(this.rdoNone_KeyDown);
            // 
            // tbAccessListName
            // 
            this.tbAccessListName.Location = new System.Drawing.Point(235, 21);
            this.tbAccessListName.MaxLength = 64;
            this.tbAccessListName.Name = "tbAccessListName";
            this.tbAccessListName.Size = new System.Drawing.Size(234, 20);
            this.tbAccessListName.TabIndex = 2;
            this.tbAccessListName.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tbAccessListName_KeyDown);
            // 
            // lblACLPolicyName
            // 
            this.lblACLPolicyName.AutoSize = true;
            this.lblACLPolicyName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblACLPolicyName.Location = new System.Drawing.Point(122, 25);
            this.lblACLPolicyName.Name = "lblACLPolicyName";
            this.lblACLPolicyName.Size = new System.Drawing.Size(108, 13);
            this.lblACLPolicyName.TabIndex = 21;
            this.lblACLPolicyName.Text = "ACL Policy Name:";
            // 
            // btnThird
            // 
            this.btnThird.Location = new System.Drawing.Point(628, 126);
            this.btnThird.Name = "btnThird";
            this.btnThird.Size = new System.Drawing.Size(75, 23);
            this.btnThird.TabIndex = 9;
            this.btnThird.Text = "Cancel";
            this.btnThird.UseVisualStyleBackColor = true;
            this.btnThird.Click += new System.EventHandler(this.btnThird_Click);
            // 
            // btnSecond
            // 
            this.btnSecond.Location = new System.Drawing.Point(539, 126);
            this.btnSecond.Name = "btnSecond";
            this.btnSecond.Size = new System.Drawing.Size(75, 23);
            this.btnSecond.TabIndex = 7;
            this.btnSecond.Text = "Save";
            this.btnSecond.UseVisualStyleBackColor = true;
            this.btnSecond.Click += new System.EventHandler(this.btnSecond_Click);
            // 
            // btnFirst
            // 
            this.btnFirst.Location = new System.Drawing.Point(450, 126);
            this.btnFirst.Name = "btnFirst";
            this.btnFirst.Size = new System.Drawing.Size(75, 23);
            this.btnFirst.TabIndex = 8;
            this.btnFirst.Text = "New";
            this.btnFirst.UseVisualStyleBackColor = true;
            this.btnFirst.Click += new System.EventHandler(this.btnFirst_Click);
            // 
            // gridACLList
            // 
            this.gridACLList.AllowUserToAddRows = false;
            this.gridACLList.AllowUserToDeleteRows = false;
            this.gridACLList.AllowUserToOrderColumns = true;
            this.gridACLList.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.gridACLList.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.gridACLList.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gridACLList.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.ID,
            this.InUse,
            this.PolicyName,
            this.Type,
            this.CreatedDate,
            this.Delete});
            this.gridACLList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridACLList.Location = new System.Drawing.Point(0, 6);
            this.gridACLList.MultiSelect = false;
            this.gridACLList.Name = "gridACLList";
            this.gridACLList.ReadOnly = true;
            this.gridACLList.Size = new System.Drawing.Size(750, 280);
            this.gridACLList.TabIndex = 24;
            this.gridACLList.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.OnCellClick);
            this.gridACLList.RowsAdded += new System.Windows.Forms.DataGridViewRowsAddedEventHandler(this.gridACLList_RowsAdded);
            this.gridACLList.RowsRemoved += new System.Windows.Forms.DataGridViewRowsRemovedEventHandler(this.gridACLList_RowsRemoved);
            // 
            // ID
            // 
            this.ID.DataPropertyName = "Id";
            this.ID.HeaderText = "ID";
            this.ID.Name = "ID";
            this.ID.ReadOnly = true;
            this.ID.Visible = false;
            // 
            // InUse
            // 
            this.InUse.DataPropertyName = "InUse";
            this.InUse.FalseValue = "false";
            this.InUse.HeaderText = "In Use";
            this.InUse.Name = "InUse";
            this.InUse.ReadOnly = true;
            this.InUse.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.InUse.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            this.InUse.TrueValue = "true";
            // 
            // PolicyName
            // 
            this.PolicyName.DataPropertyName = "Name";
            this.PolicyName.HeaderText = "Policy Name";
            this.PolicyName.Name = "PolicyName";
            this.PolicyName.ReadOnly = true;
            // 
            // Type
            // 
            this.Type.DataPropertyName = "Type";
            this.Type.HeaderText = "Type";
            this.Type.Name = "Type";
            this.Type.ReadOnly = true;
            // 
            // CreatedDate
            // 
            this.CreatedDate.DataPropertyName = "CreatedDate";
            this.CreatedDate.HeaderText = "Created Date";
            this.CreatedDate.Name = "CreatedDate";
            this.CreatedDate.ReadOnly = true;
            // 
            // Delete
            // 
            this.Delete.HeaderText = "";
            this.Delete.Image = global::VelsaLin.Properties.Resources.delete_icon;
            this.Delete.Name = "Delete";
            this.Delete.ReadOnly = true;
            // 
            // panel1
            // 
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(750, 6);
            this.panel1.TabIndex = 26;
            // 
            // dataGridViewDisableCheckBoxColumn1
            // 
            this.dataGridViewDisableCheckBoxColumn1.DataPropertyName = "InUse";
            this.dataGridViewDisableCheckBoxColumn1.HeaderText = "In Use";
            this.dataGridViewDisableCheckBoxColumn1.Name = "dataGridViewDisableCheckBoxColumn1";
            this.dataGridViewDisableCheckBoxColumn1.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.dataGridViewDisableCheckBoxColumn1.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            this.dataGridViewDisableCheckBoxColumn1.Width = 142;
            // 
            // ACLManagementForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.gridACLList);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.pnlACL);
            this.Name = "ACLManagementForm";
            this.Size = new System.Drawing.Size(750, 451);
            this.Load += new System.EventHandler(this.ACLManagementForm_Load);
            this.pnlACL.ResumeLayout(false);
            this.pnlACL.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridACLList)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel pnlACL;
        private System.Windows.Forms.Label lblACLDateCreated;
        private System.Windows.Forms.Button btnUsers;
        private System.Windows.Forms.RadioButton rdoByUser;
        private System.Windows.Forms.RadioButton rdoBlockAdmins;
        private System.Windows.Forms.RadioButton rdoNone;
        private System.Windows.Forms.TextBox tbAccessListName;
        private System.Windows.Forms.Label lblACLPolicyName;
        private System.Windows.Forms.Button btnThird;
        private System.Windows.Forms.Button btnSecond;
        private System.Windows.Forms.Button btnFirst;
        private System.Windows.Forms.DataGridView gridACLList;
        private System.Windows.Forms.Panel panel1;
        private VelsaLin.Control.DataGridViewDisableCheckBoxColumn dataGridViewDisableCheckBoxColumn1;
        private System.Windows.Forms.DataGridViewTextBoxColumn ID;
        private VelsaLin.Control.DataGridViewDisableCheckBoxColumn InUse;
        private System.Windows.Forms.DataGridViewTextBoxColumn PolicyName;
        private System.Windows.Forms.DataGridViewTextBoxColumn Type;
        private System.Windows.Forms.DataGridViewTextBoxColumn CreatedDate;
        private System.Windows.Forms.DataGridViewImageColumn Delete;
    }
}
