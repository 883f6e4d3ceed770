namespace VelsaLin
{
    partial class DetailLog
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
            this.lblId = new System.Windows.Forms.Label();
            this.txtId = new System.Windows.Forms.TextBox();
            this.lblSource = new System.Windows.Forms.Label();
            this.txtSource = new System.Windows.Forms.TextBox();
            this.lblSeverity = new System.Windows.Forms.Label();
            this.txtSeverity = new System.Windows.Forms.TextBox();
            this.lblKMCreatedDate = new System.Windows.Forms.Label();
            this.txtKMCreatedDate = new System.Windows.Forms.TextBox();
            this.lblSPCreatedDate = new System.Windows.Forms.Label();
            this.txtSPCreatedDate = new System.Windows.Forms.TextBox();
            this.lblMessage = new System.Windows.Forms.Label();
            this.txtMessage = new System.Windows.Forms.TextBox();
            this.btnClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblId
            // 
            this.lblId.AutoSize = true;
            this.lblId.Location = new System.Drawing.Point(12, 15);
            this.lblId.Name = "lblId";
            this.lblId.TabIndex = 0;
            this.lblId.Text = "ID:";
            // 
            // txtId
            // 
            this.txtId.Location = new System.Drawing.Point(90, 12);
            this.txtId.Name = "txtId";
            this.txtId.ReadOnly = true;
            this.txtId.Size = new System.Drawing.Size(380, 20);
            this.txtId.TabIndex = 1;
            // 
            // lblSource
            // 
            this.lblSource.AutoSize = true;
            this.lblSource.Location = new System.Drawing.Point(12, 41);
            this.lblSource.Name = "lblSource";
            this.lblSource.TabIndex = 2;
            this.lblSource.Text = "Source:";
            // 
            // txtSource
            // 
            this.txtSource.Location = new System.Drawing.Point(90, 38);
            this.txtSource.Name = "txtSource";
            this.txtSource.ReadOnly = true;
            this.txtSource.Size = new System.Drawing.Size(380, 20);
            this.txtSource.TabIndex = 3;
            // 
            // lblSeverity
            // 
            this.lblSeverity.AutoSize = true;
            this.lblSeverity.Location = new System.Drawing.Point(12, 67);
            this.lblSeverity.Name = "lblSeverity";
            this.lblSeverity.TabIndex = 4;
            this.lblSeverity.Text = "Severity:";
            // 
            // txtSeverity
            // 
            this.txtSeverity.Location = new System.Drawing.Point(90, 64);
            this.txtSeverity.Name = "txtSeverity";
            this.txtSeverity.ReadOnly = true;
            this.txtSeverity.Size = new System.Drawing.Size(380, 20);
            this.txtSeverity.TabIndex = 5;
            // 
            // lblKMCreatedDate
            // 
            this.lblKMCreatedDate.AutoSize = true;
            this.lblKMCreatedDate.Location = new System.Drawing.Point(12, 93);
            this.lblKMCreatedDate.Name = "lblKMCreatedDate";
            this.lblKMCreatedDate.TabIndex = 6;
            this.lblKMCreatedDate.Text = "KM Date:";
            // 
            // txtKMCreatedDate
            // 
            this.txtKMCreatedDate.Location = new System.Drawing.Point(90, 90);
            this.txtKMCreatedDate.Name = "txtKMCreatedDate";
            this.txtKMCreatedDate.ReadOnly = true;
            this.txtKMCreatedDate.Size = new System.Drawing.Size(380, 20);
            this.txtKMCreatedDate.TabIndex = 7;
            // 
            // lblSPCreatedDate
            // 
            this.lblSPCreatedDate.AutoSize = true;
            this.lblSPCreatedDate.Location = new System.Drawing.Point(12, 119);
            this.lblSPCreatedDate.Name = "lblSPCreatedDate";
            this.lblSPCreatedDate.TabIndex = 8;
            this.lblSPCreatedDate.Text = "SP Date:";
            // 
            // txtSPCreatedDate
            // 
            this.txtSPCreatedDate.Location = new System.Drawing.Point(90, 116);
            this.txtSPCreatedDate.Name = "txtSPCreatedDate";
            this.txtSPCreatedDate.ReadOnly = true;
            this.txtSPCreatedDate.Size = new System.Drawing.Size(380, 20);
            this.txtSPCreatedDate.TabIndex = 9;
            // 
            // lblMessage
            // 
            this.lblMessage.AutoSize = true;
            this.lblMessage.Location = new System.Drawing.Point(12, 145);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.TabIndex = 10;
            this.lblMessage.Text = "Message:";
            // 
            // txtMessage
            // 
            this.txtMessage.Location = new System.Drawing.Point(90, 142);
            this.txtMessage.Multiline = true;
            this.txtMessage.Name = "txtMessage";
            this.txtMessage.ReadOnly = true;
            this.txtMessage.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtMessage.Size = new System.Drawing.Size(380, 120);
            this.txtMessage.TabIndex = 11;
            // 
            // btnClose
            // 
            this.btnClose.Location = new System.Drawing.Point(395, 272);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 12;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // DetailLog
            // 
            this.AcceptButton = this.btnClose;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(484, 307);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.txtMessage);
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.txtId);
            this.Controls.Add(this.lblId);
            this.Controls.Add(this.txtSource);
            this.Controls.Add(this.lblSource);
            this.Controls.Add(this.txtSeverity);
            this.Controls.Add(this.lblSeverity);
            this.Controls.Add(this.txtKMCreatedDate);
            this.Controls.Add(this.lblKMCreatedDate);
            this.Controls.Add(this.txtSPCreatedDate);
            this.Controls.Add(this.lblSPCreatedDate);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DetailLog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Log Detail";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lblId;
        private System.Windows.Forms.TextBox txtId;
        private System.Windows.Forms.Label lblSource;
        private System.Windows.Forms.TextBox txtSource;
        private System.Windows.Forms.Label lblSeverity;
        private System.Windows.Forms.TextBox txtSeverity;
        private System.Windows.Forms.Label lblKMCreatedDate;
        private System.Windows.Forms.TextBox txtKMCreatedDate;
        private System.Windows.Forms.Label lblSPCreatedDate;
        private System.Windows.Forms.TextBox txtSPCreatedDate;
        private System.Windows.Forms.Label lblMessage;
        private System.Windows.Forms.TextBox txtMessage;
        private System.Windows.Forms.Button btnClose;
    }
}
