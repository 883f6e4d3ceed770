namespace VelsaLin {
    partial class RestoreMEK {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RestoreMEK));
            this.txtAdm1 = new System.Windows.Forms.TextBox();
            this.txtAdm2 = new System.Windows.Forms.TextBox();
            this.txtAdm3 = new System.Windows.Forms.TextBox();
            this.button1 = new System.Windows.Forms.Button();
            this.lblAdmPass1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.lblAdmPass3 = new System.Windows.Forms.Label();
            this.errorProvider1 = new System.Windows.Forms.ErrorProvider(this.components);
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.btnSelectBack = new System.Windows.Forms.Button();
            this.txtFilePath = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            this.SuspendLayout();
            // 
            // txtAdm1
            // 
            this.txtAdm1.AcceptsTab = true;
            this.txtAdm1.Location = new System.Drawing.Point(19, 124);
            this.txtAdm1.Name = "txtAdm1";
            this.txtAdm1.PasswordChar = '*';
            this.txtAdm1.Size = new System.Drawing.Size(143, 20);
            this.txtAdm1.TabIndex = 0;
            this.txtAdm1.UseSystemPasswordChar = true;
            // 
            // txtAdm2
            // 
            this.txtAdm2.Location = new System.Drawing.Point(19, 172);
            this.txtAdm2.Name = "txtAdm2";
            this.txtAdm2.PasswordChar = '*';
            this.txtAdm2.Size = new System.Drawing.Size(143, 20);
            this.txtAdm2.TabIndex = 1;
            this.txtAdm2.UseSystemPasswordChar = true;
            // 
            // txtAdm3
            // 
            this.txtAdm3.Location = new System.Drawing.Point(19, 222);
            this.txtAdm3.Name = "txtAdm3";
            this.txtAdm3.PasswordChar = '*';
            this.txtAdm3.Size = new System.Drawing.Size(143, 20);
            this.txtAdm3.TabIndex = 2;
            this.txtAdm3.UseSystemPasswordChar = true;
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(19, 270);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(167, 23);
            this.button1.TabIndex = 6;
            this.button1.Text = "Restore Master Encryption Key";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // lblAdmPass1
            // 
            this.lblAdmPass1.AutoSize = true;
            this.lblAdmPass1.Location = new System.Drawing.Point(16, 108);
            this.lblAdmPass1.Name = "lblAdmPass1";
            this.lblAdmPass1.Size = new System.Drawing.Size(145, 13);
            this.lblAdmPass1.TabIndex = 5;
            this.lblAdmPass1.Text = "First Administrator\'s Password";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(16, 156);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(163, 13);
            this.label2.TabIndex = 6;
            this.label2.Text = "Second Administrator\'s Password";
            // 
            // lblAdmPass3
            // 
            this.lblAdmPass3.AutoSize = true;
            this.lblAdmPass3.Location = new System.Drawing.Point(16, 206);
            this.lblAdmPass3.Name = "lblAdmPass3";
            this.lblAdmPass3.Size = new System.Drawing.Size(150, 13);
            this.lblAdmPass3.TabIndex = 7;
            this.lblAdmPass3.Text = "Third Administrator\'s Password";
            // 
            // errorProvider1
            // 
            this.errorProvider1.BlinkStyle = System.Windows.Forms.ErrorBlinkStyle.NeverBlink;
            this.errorProvider1.ContainerControl = this;
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // btnSelectBack
            // 
            this.btnSelectBack.Location = new System.Drawing.Point(19, 54);
            this.btnSelectBack.Name = "btnSelectBack";
            this.btnSelectBack.Size = new System.Drawing.Size(128, 23);
            this.btnSelectBack.TabIndex = 5;
            this.btnSelectBack.Text = "Select Backup";
            this.btnSelectBack.UseVisualStyleBackColor = true;
            this.btnSelectBack.Click += new System.EventHandler(this.btnSelectBack_Click);
            // 
            // txtFilePath
            // 
            this.txtFilePath.Location = new System.Drawing.Point(19, 28);
            this.txtFilePath.Name = "txtFilePath";
            this.txtFilePath.Size = new System.Drawing.Size(184, 20);
            this.txtFilePath.TabIndex = 4;
            this.txtFilePath.TextChanged += new System.EventHandler(this.txtFilePath_TextChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(168, 229);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(50, 13);
            this.label1.TabIndex = 11;
            this.label1.Text = "*Optional";
            this.label1.Visible = false;
            // 
            // RestoreMEK
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(256, 319);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txtFilePath);
            this.Controls.Add(this.btnSelectBack);
            this.Controls.Add(this.lblAdmPass3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.lblAdmPass1);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.txtAdm3);
            this.Controls.Add(this.txtAdm2);
            this.Controls.Add(this.txtAdm1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "RestoreMEK";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Restore Master Encryption Key";
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TextBox txtAdm1;
        private System.Windows.Forms.TextBox txtAdm2;
        private System.Windows.Forms.TextBox txtAdm3;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Label lblAdmPass1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label lblAdmPass3;
        private System.Windows.Forms.ErrorProvider errorProvider1;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.Button btnSelectBack;
        private System.Windows.Forms.TextBox txtFilePath;
        private System.Windows.Forms.Label label1;
    }
}
