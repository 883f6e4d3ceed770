namespace VelsaLin
{
    partial class LogManagementForm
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
            this.panel2 = new System.Windows.Forms.Panel();
            this.lblPage = new System.Windows.Forms.Label();
            this.nbCurrentPage = new System.Windows.Forms.NumericUpDown();
            this.btnLogExport = new System.Windows.Forms.Button();
            this.btnLogClear = new System.Windows.Forms.Button();
            this.btnLogSearch = new System.Windows.Forms.Button();
            this.tbLogSearch = new System.Windows.Forms.TextBox();
            this.cboLogSearch = new System.Windows.Forms.ComboBox();
            this.lblLogSearch = new System.Windows.Forms.Label();
            this.gridLogs = new System.Windows.Forms.DataGridView();
            this.ID = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.CreatedDate = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Source = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Severity = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Message = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.KMCreatedDate = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.SPCreatedDate = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.DeletedDate = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.exportLogFile = new System.Windows.Forms.SaveFileDialog();
            this.lblNoResults = new System.Windows.Forms.Label();
            this.panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nbCurrentPage)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLogs)).BeginInit();
            this.SuspendLayout();
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.lblPage);
            this.panel2.Controls.Add(this.nbCurrentPage);
            this.panel2.Controls.Add(this.btnLogExport);
            this.panel2.Controls.Add(this.btnLogClear);
            this.panel2.Controls.Add(this.btnLogSearch);
            this.panel2.Controls.Add(this.tbLogSearch);
            this.panel2.Controls.Add(this.cboLogSearch);
            this.panel2.Controls.Add(this.lblLogSearch);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel2.Location = new System.Drawing.Point(0, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(750, 114);
            this.panel2.TabIndex = 8;
            // 
            // lblPage
            // 
            this.lblPage.AutoSize = true;
            this.lblPage.Location = new System.Drawing.Point(63, 98);
            this.lblPage.Name = "lblPage";
            this.lblPage.Size = new System.Drawing.Size(35, 13);
            this.lblPage.TabIndex = 7;
            this.lblPage.Text = "Page:";
            // 
            // nbCurrentPage
            // 
            this.nbCurrentPage.Location = new System.Drawing.Point(111, 96);
            this.nbCurrentPage.Maximum = new decimal(new int[] { 1000, 0, 0, 0 });
            this.nbCurrentPage.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.nbCurrentPage.Name = "nbCurrentPage";
            this.nbCurrentPage.Size = new System.Drawing.Size(56, 20);
            this.nbCurrentPage.TabIndex = 6;
            this.nbCurrentPage.Tag = "Current Page";
            this.nbCurrentPage.ThousandsSeparator = true;
            this.nbCurrentPage.Value = new decimal(new int[] { 1, 0, 0, 0 });
            this.nbCurrentPage.ValueChanged += new System.EventHandler(this.nbCurrentPage_ValueChanged);
            // 
            // btnLogExport
            // 
            this.btnLogExport.Location = new System.Drawing.Point(569, 45);
            this.btnLogExport.Name = "btnLogExport";
            this.btnLogExport.Size = new System.Drawing.Size(75, 23);
            this.btnLogExport.TabIndex = 5;
            this.btnLogExport.Text = "Export";
            this.btnLogExport.UseVisualStyleBackColor = true;
            this.btnLogExport.Click += new System.EventHandler(this.OnExport);
            // 
            // btnLogClear
            // 
            this.btnLogClear.Location = new System.Drawing.Point(569, 77);
            this.btnLogClear.Name = "btnLogClear";
            this.btnLogClear.Size = new System.Drawing.Size(75, 23);
            this.btnLogClear.TabIndex = 4;
            this.btnLogClear.Text = "Clear";
            this.btnLogClear.UseVisualStyleBackColor = true;
            this.btnLogClear.Click += new System.EventHandler(this.OnClear);
            // 
            // btnLogSearch
            // 
            this.btnLogSearch.Location = new System.Drawing.Point(569, 14);
            this.btnLogSearch.Name = "btnLogSearch";
            this.btnLogSearch.Size = new System.Drawing.Size(75, 23);
            this.btnLogSearch.TabIndex = 3;
            this.btnLogSearch.Text = "Search";
            this.btnLogSearch.UseVisualStyleBackColor = true;
            this.btnLogSearch.Click += new System.EventHandler(this.OnSearch);
            // 
            // tbLogSearch
            // 
            this.tbLogSearch.Location = new System.Drawing.Point(277, 15);
            this.tbLogSearch.MaxLength = 128;
            this.tbLogSearch.Name = "tbLogSearch";
            this.tbLogSearch.Size = new System.Drawing.Size(276, 20);
            this.tbLogSearch.TabIndex = 2;
            this.tbLogSearch.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tbLogSearch_KeyDown);
            // 
            // cboLogSearch
            // 
            this.cboLogSearch.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboLogSearch.Items.AddRange(new object[] { "All" });
            this.cboLogSearch.Location = new System.Drawing.Point(111, 15);
            this.cboLogSearch.Name = "cboLogSearch";
            this.cboLogSearch.Size = new System.Drawing.Size(150, 21);
            this.cboLogSearch.TabIndex = 1;
            this.cboLogSearch.SelectedIndexChanged += new System.EventHandler(this.OnSearch);
            // 
            // lblLogSearch
            // 
            this.lblLogSearch.AutoSize = true;
            this.lblLogSearch.Location = new System.Drawing.Point(54, 19);
            this.lblLogSearch.Name = "lblLogSearch";
            this.lblLogSearch.Size = new System.Drawing.Size(44, 13);
            this.lblLogSearch.TabIndex = 0;
            this.lblLogSearch.Text = "Search:";
            // 
            // gridLogs
            // 
            this.gridLogs.AllowUserToAddRows = false;
            this.gridLogs.AllowUserToDeleteRows = false;
            this.gridLogs.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this.gridLogs.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.ID,
            this.CreatedDate,
            this.Source,
            this.Severity,
            this.Message,
            this.KMCreatedDate,
            this.SPCreatedDate,
            this.DeletedDate});
            this.gridLogs.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridLogs.Location = new System.Drawing.Point(0, 114);
            this.gridLogs.Name = "gridLogs";
            this.gridLogs.Size = new System.Drawing.Size(750, 306);
            this.gridLogs.TabIndex = 7;
            this.gridLogs.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.gridLogs_CellClick);
            this.gridLogs.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.gridLogs_CellClick);
            this.gridLogs.CellMouseDoubleClick += new System.Windows.Forms.DataGridViewCellMouseEventHandler(this.gridLogs_CellMouseDoubleClick);
            this.gridLogs.ColumnHeaderMouseClick += new System.Windows.Forms.DataGridViewCellMouseEventHandler(this.gridLogs_ColumnHeaderMouseClick);
            this.gridLogs.DataBindingComplete += new System.Windows.Forms.DataGridViewBindingCompleteEventHandler(this.gridLogs_DataBindingComplete);
            this.gridLogs.SizeChanged += new System.EventHandler(this.gridLogs_SizeChanged);
            this.gridLogs.KeyDown += new System.Windows.Forms.KeyEventHandler(this.gridLogs_KeyDown);
            // 
            // ID
            // 
            this.ID.DataPropertyName = "ID";
            this.ID.HeaderText = "ID";
            this.ID.Name = "ID";
            this.ID.ReadOnly = true;
            // 
            // CreatedDate
            // 
            this.CreatedDate.HeaderText = "Created Date";
            this.CreatedDate.Name = "CreatedDate";
            this.CreatedDate.ReadOnly = true;
            this.CreatedDate.Width = 177;
            // 
            // Source
            // 
            this.Source.DataPropertyName = "Source";
            this.Source.HeaderText = "Source";
            this.Source.Name = "Source";
            this.Source.ReadOnly = true;
            this.Source.Width = 177;
            // 
            // Severity
            // 
            this.Severity.DataPropertyName = "Severity";
            this.Severity.HeaderText = "Severity";
            this.Severity.Name = "Severity";
            this.Severity.ReadOnly = true;
            this.Severity.Width = 176;
            // 
            // Message
            // 
            this.Message.DataPropertyName = "Message";
            this.Message.HeaderText = "Message";
            this.Message.Name = "Message";
            this.Message.ReadOnly = true;
            this.Message.Width = 177;
            // 
            // KMCreatedDate
            // 
            this.KMCreatedDate.DataPropertyName = "KMCreatedDate";
            this.KMCreatedDate.HeaderText = "KM Created Date";
            this.KMCreatedDate.Name = "KMCreatedDate";
            this.KMCreatedDate.ReadOnly = true;
            // 
            // SPCreatedDate
            // 
            this.SPCreatedDate.DataPropertyName = "SPCreatedDate";
            this.SPCreatedDate.HeaderText = "SP Created Date";
            this.SPCreatedDate.Name = "SPCreatedDate";
            this.SPCreatedDate.ReadOnly = true;
            // 
            // DeletedDate
            // 
            this.DeletedDate.DataPropertyName = "DeletedDate";
            this.DeletedDate.HeaderText = "Deleted Date";
            this.DeletedDate.Name = "DeletedDate";
            this.DeletedDate.ReadOnly = true;
            // 
            // lblNoResults
            // 
            this.lblNoResults.AutoSize = true;
            this.lblNoResults.BackColor = System.Drawing.SystemColors.AppWorkspace;
            this.lblNoResults.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblNoResults.Location = new System.Drawing.Point(298, 255);
            this.lblNoResults.Name = "lblNoResults";
            this.lblNoResults.Size = new System.Drawing.Size(162, 16);
            this.lblNoResults.TabIndex = 9;
            this.lblNoResults.Text = "<No search results found>";
            this.lblNoResults.Visible = false;
            // 
            // LogManagementForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lblNoResults);
            this.Controls.Add(this.gridLogs);
            this.Controls.Add(this.panel2);
            this.Name = "LogManagementForm";
            this.Size = new System.Drawing.Size(750, 420);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nbCurrentPage)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLogs)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Button btnLogExport;
        private System.Windows.Forms.Button btnLogClear;
        private System.Windows.Forms.Button btnLogSearch;
        private System.Windows.Forms.TextBox tbLogSearch;
        protected System.Windows.Forms.ComboBox cboLogSearch;
        private System.Windows.Forms.Label lblLogSearch;
        private System.Windows.Forms.DataGridView gridLogs;
        private System.Windows.Forms.SaveFileDialog exportLogFile;
        private System.Windows.Forms.NumericUpDown nbCurrentPage;
        private System.Windows.Forms.Label lblPage;
        private System.Windows.Forms.DataGridViewTextBoxColumn ID;
        private System.Windows.Forms.DataGridViewTextBoxColumn CreatedDate;
        private System.Windows.Forms.DataGridViewTextBoxColumn Source;
        private System.Windows.Forms.DataGridViewTextBoxColumn Severity;
        private System.Windows.Forms.DataGridViewTextBoxColumn Message;
        private System.Windows.Forms.DataGridViewTextBoxColumn KMCreatedDate;
        private System.Windows.Forms.DataGridViewTextBoxColumn SPCreatedDate;
        private System.Windows.Forms.DataGridViewTextBoxColumn DeletedDate;
        private System.Windows.Forms.Label lblNoResults;
    }
}
