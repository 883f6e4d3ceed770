using VelsaLin.Properties;
namespace VelsaLin
{
    partial class DeleteLoginForm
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DeleteLoginForm));
            this.chklUser = new System.Windows.Forms.CheckedListBox();
            this.btnEditUser = new System.Windows.Forms.Button();
            this.btnDeleteUsers = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // chklUser
            // 
            this.chklUser.CheckOnClick = true;
            this.chklUser.FormattingEnabled = true;
            this.chklUser.HorizontalScrollbar = true;
            this.chklUser.Location = new System.Drawing.Point(2, 3);
            this.chklUser.Name = "chklUser";
            this.chklUser.ScrollAlwaysVisible = true;
            this.chklUser.Size = new System.Drawing.Size(280, 229);
            this.chklUser.TabIndex = 0;
            this.chklUser.SelectedIndexChanged += new System.EventHandler(this.chklUser_SelectedIndexChanged);
            this.chklUser.KeyDown += new System.Windows.Forms.KeyEventHandler(this.chklUser_KeyDown);
            // 
            // btnEditUser
            // 
            this.btnEditUser.Location = new System.Drawing.Point(20, 236);
            this.btnEditUser.Name = "btnEditUser";
            this.btnEditUser.Size = new System.Drawing.Size(106, 23);
            this.btnEditUser.TabIndex = 1;
            this.btnEditUser.Text = "Edit Admin";
            this.btnEditUser.UseVisualStyleBackColor = true;
            this.btnEditUser.Click += new System.EventHandler(this.EditButton_Click);
            // 
            // btnDeleteUsers
            // 
            this.btnDeleteUsers.Location = new System.Drawing.Point(158, 236);
            this.btnDeleteUsers.Name = "btnDeleteUsers";
            this.btnDeleteUsers.Size = new System.Drawing.Size(107, 23);
            this.btnDeleteUsers.TabIndex = 3;
            this.btnDeleteUsers.Text = "Delete Admin(s)";
            this.btnDeleteUsers.UseVisualStyleBackColor = true;
            this.btnDeleteUsers.Click += new System.EventHandler(this.DeleteButton_Click);
            // 
            // DeleteLoginForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 262);
            this.Controls.Add(this.btnDeleteUsers);
            this.Controls.Add(this.btnEditUser);
            this.Controls.Add(this.chklUser);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DeleteLoginForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Manage Administrator";
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.CheckedListBox chklUser;
        private System.Windows.Forms.Button btnEditUser;
        private System.Windows.Forms.Button btnDeleteUsers;
    }
}
