/*
 * A Windows Forms dialog that backs up the master encryption key under two or three administrators
 * picked from the admin service. On load the list box is filled with every admin user name, and a
 * name-to-password map is built alongside it. The user confirms a selection with Select Users and
 * picks an existing folder; the backup button is enabled only when both hold. Clicking it ranks
 * the selected names 1 to 3 and passes both maps and the folder to
 * BackupMekCngUtil.MultiEncryptMekCng. The selection and password maps are static, so every
 * instance of the form shares them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DalroFen.Utils.XmlServices;
using DalroFen.Utils.MEK;

namespace VelsaLin
{
    public class BackupMek : Form
    {
        private static bool selectionValid = true;
        /// <summary>
        /// Maps each chosen user name to its 1-based rank in the selection. It is filled just
        /// before the backup call and emptied again afterwards.
        /// </summary>
        private static readonly Dictionary<string, int> selectedAdmins = new Dictionary<string, int>();
        /// <summary>
        /// Maps user name to password for every admin the service returns. It is rebuilt by
        /// PopulateAdminList.
        /// </summary>
        private static readonly Dictionary<string, string> _adminPasswords = new Dictionary<string, string>();
        private IContainer components;
        private Button btnBackupMek;
        private TextBox txtFilePath;
        private Label lblBackupSaveLocation;
        private Button btnBrowseFileSystem;
        private ErrorProvider errorProvider1;
        public FolderBrowserDialog fbdMekBackupLocation;
        private Button btnSelect;
        private ErrorProvider errorProvider2;
        private ListBox lstAdmins;
        private Label lblSelected;
        private Button btnClear;
        private ToolTip tipFilePath;
        private static bool _valid;

        public BackupMek(KMAdminService adminService)
        {
            AdminService = adminService;
            // This runs before InitializeComponent, so AdminService is non-null before the Load
            // handler uses it.
            _valid = ValidateLogins();
            InitializeComponent();
        }

        public KMAdminService AdminService { get; set; }

        public bool Valid { get { return _valid; } }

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
            components = new System.ComponentModel.Container();
            var resources = new ComponentResourceManager(typeof(BackupMek));
            btnBackupMek = new Button();
            txtFilePath = new TextBox();
            lblBackupSaveLocation = new Label();
            btnBrowseFileSystem = new Button();
            fbdMekBackupLocation = new FolderBrowserDialog();
            errorProvider1 = new ErrorProvider(components);
            btnSelect = new Button();
            errorProvider2 = new ErrorProvider(components);
            lstAdmins = new ListBox();
            lblSelected = new Label();
            btnClear = new Button();
            tipFilePath = new ToolTip(components);
            ((ISupportInitialize)(errorProvider1)).BeginInit();
            ((ISupportInitialize)(errorProvider2)).BeginInit();
            SuspendLayout();
            // 
            // btnBackupMek
            // 
            btnBackupMek.Enabled = false;
            btnBackupMek.Location = new System.Drawing.Point(93, 285);
            btnBackupMek.Name = "btnBackupMek";
            btnBackupMek.Size = new System.Drawing.Size(98, 23);
            btnBackupMek.TabIndex = 8;
            btnBackupMek.Text = "Backup MEK";
            btnBackupMek.UseVisualStyleBackColor = true;
            btnBackupMek.Click += new EventHandler(btnBackupMek_Click);
            // 
            // txtFilePath
            // 
            txtFilePath.AcceptsTab = true;
            txtFilePath.Location = new System.Drawing.Point(12, 249);
            txtFilePath.Name = "txtFilePath";
            txtFilePath.Size = new System.Drawing.Size(196, 20);
            txtFilePath.TabIndex = 8;
            txtFilePath.Tag = "";
            txtFilePath.TextChanged += new EventHandler(txtFilePath_TextChanged);
            txtFilePath.KeyDown += new KeyEventHandler(txtFilePath_KeyDown);
            txtFilePath.KeyPress += new KeyPressEventHandler(txtFilePath_KeyPress);
            txtFilePath.KeyUp += new KeyEventHandler(txtFilePath_KeyUp);
            // 
            // lblBackupSaveLocation
            // 
            lblBackupSaveLocation.AutoSize = true;
            lblBackupSaveLocation.Location = new System.Drawing.Point(12, 233);
            lblBackupSaveLocation.Name = "lblBackupSaveLocation";
            lblBackupSaveLocation.Size = new System.Drawing.Size(135, 13);
            lblBackupSaveLocation.TabIndex = 9;
            lblBackupSaveLocation.Text = "Backup File Save Location";
            // 
            // btnBrowseFileSystem
            // 
            btnBrowseFileSystem.Location = new System.Drawing.Point(214, 248);
            btnBrowseFileSystem.Name = "btnBrowseFileSystem";
            btnBrowseFileSystem.Size = new System.Drawing.Size(67, 23);
            btnBrowseFileSystem.TabIndex = 7;
            btnBrowseFileSystem.Text = "Browse";
            btnBrowseFileSystem.UseVisualStyleBackColor = true;
            btnBrowseFileSystem.Click += new EventHandler(btnBrowseFileSystem_Click);
            // 
            // errorProvider1
            // 
            errorProvider1.ContainerControl = this;
            // 
            // btnSelect
            // 
            btnSelect.Location = new System.Drawing.Point(12, 195);
            btnSelect.Name = "btnSelect";
            btnSelect.Size = new System.Drawing.Size(75, 23);
            btnSelect.TabIndex = 11;
            btnSelect.Text = "Select Users";
            btnSelect.UseVisualStyleBackColor = true;
            btnSelect.Click += new EventHandler(btnSelect_Click);
            // 
            // errorProvider2
            // 
            errorProvider2.ContainerControl = this;
            // 
            // lstAdmins
            // 
            lstAdmins.FormattingEnabled = true;
            lstAdmins.Location = new System.Drawing.Point(12, 12);
            lstAdmins.MultiColumn = true;
            lstAdmins.Name = "lstAdmins";
            lstAdmins.SelectionMode = System.Windows.Forms.SelectionMode.MultiSimple;
            lstAdmins.Size = new System.Drawing.Size(269, 173);
            lstAdmins.TabIndex = 12;
            // 
            // lblSelected
            // 
            lblSelected.AutoSize = true;
            lblSelected.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            lblSelected.ForeColor = Color.Blue;
            lblSelected.Location = new System.Drawing.Point(191, 22);
            lblSelected.Name = "lblSelected";
            lblSelected.Size = new System.Drawing.Size(57, 13);
            lblSelected.TabIndex = 15;
            lblSelected.Text = "Selected";
            lblSelected.Visible = false;
            // 
            // btnClear
            // 
            btnClear.Enabled = false;
            btnClear.Location = new System.Drawing.Point(103, 195);
            btnClear.Name = "btnClear";
            btnClear.Size = new System.Drawing.Size(75, 23);
            btnClear.TabIndex = 16;
            btnClear.Text = "Clear Users";
            btnClear.UseVisualStyleBackColor = true;
            btnClear.Click += new EventHandler(btnClear_Click);
            // 
            // BackupMek
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(291, 324);
            Controls.Add(btnClear);
            Controls.Add(lblSelected);
            Controls.Add(lstAdmins);
            Controls.Add(btnSelect);
            Controls.Add(btnBrowseFileSystem);
            Controls.Add(lblBackupSaveLocation);
            Controls.Add(txtFilePath);
            Controls.Add(btnBackupMek);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Icon = ((Icon)(resources.GetObject("$this.Icon")));
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "BackupMek";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Backup Master Encryption Key";
            Load += new EventHandler(BackupMek_Load);
            ((ISupportInitialize)(errorProvider1)).EndInit();
            ((ISupportInitialize)(errorProvider2)).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        private void PopulateAdminList()
        {
            // With fewer than two admins no valid selection could exist, so the dialog shows a
            // message and closes before filling anything.
            if (AdminService.GetAll().Count < 2)
            {
                // Repaints the form before the modal message box blocks the UI thread.
                Refresh();
                MessageBox.Show("At least two Administrators must be chosen to backup the Master Encryption Key. Please create another Administrator");
                Close();
                return;
            }
            
            lstAdmins.Items.Clear();
            _adminPasswords.Clear();
            // Both collections are cleared first, so repeated calls do not stack entries.
            // Dictionary.Add throws if two admins share a user name.
            foreach (var admin in AdminService.GetAll())
            {
                lstAdmins.Items.Add(admin.UserName);
                _adminPasswords.Add(admin.UserName, admin.Password);
            }
        }

        
        private bool ValidateLogins()
        {
            // Falls back to a default service when the constructor received null. It always
            // returns true, so Valid is always true.
            AdminService = AdminService ?? new KMAdminService();
            return true;
        }

        private void BackupMek_Load(object sender, EventArgs e)
        {
            PopulateAdminList();
            // Even after loading, backup stays disabled until a selection is confirmed and a
            // folder exists.
            btnBackupMek.Enabled = false;
        }

        private void btnBrowseFileSystem_Click(object sender, EventArgs e)
        {
            // store the result in a variable
            var result = fbdMekBackupLocation.ShowDialog();
            // if the user clicks OK
            if (result == DialogResult.OK)
            {
                // store the selection in the text box on the form
                txtFilePath.Text = fbdMekBackupLocation.SelectedPath;
                // The tooltip shows the full path, which may be wider than the text box.
                tipFilePath.SetToolTip(this.txtFilePath, txtFilePath.Text);
                RefreshBackupMekButton();
            }
        }

        private void btnBackupMek_Click(object sender, EventArgs e)
        {
            // Trim off the backslash to prevent an error message when the path is used below.
            if (txtFilePath.Text.EndsWith("\\"))
            {
                // For example, "D:\Keys\" becomes "D:\Keys".
                txtFilePath.Text = txtFilePath.Text.Substring(0, txtFilePath.Text.Length - 1);
            }

            // Entries left from an earlier click are discarded, and the list and password map are
            // rebuilt from the service.
            if (selectedAdmins.Count > 0)
            {
                selectedAdmins.Clear();
                PopulateAdminList();
            }

            int i = 0;
            if (lstAdmins.SelectedItems.Count != 0)
            {

                foreach (string item in lstAdmins.SelectedItems)
                {
                    i ++;
                    // Only the first three selected names are ranked and added, so three picks
                    // give ranks 1, 2 and 3.
                    if (i <= 3)
                    {
                        selectedAdmins.Add(item, i);
                    }
                }

                var folder = txtFilePath.Text;
                if (lstAdmins.SelectedItems.Count != 0 && (_adminPasswords.Count != 0  && folder != ""))
                {
                    var backedUp = false;
                    var writeFailed = false;
                    var otherFail = false;

                    // Any exception from the backup call is treated as a write failure, and the
                    // dialog stays open so the user can pick another folder.
                    try
                    {
                        backedUp = BackupMekCngUtil.MultiEncryptMekCng(_adminPasswords, selectedAdmins, folder);
                    }
                    catch
                    {
                        otherFail = false;
                        writeFailed = true;
                    }

                    // The dialog closes only after a successful backup with two or three ranked
                    // admins.
                    if (backedUp)
                    {
                        if (selectedAdmins.Count == 2)
                        {
                            MessageBox.Show("The Master Encryption Key was backed up to " + folder);
                            this.Close();
                        }

                        if (selectedAdmins.Count == 3)
                        {
                            MessageBox.Show("The Master Encryption Key was backed up to " + folder);
                            this.Close();
                        }
                    }
                    else if (otherFail)
                    {
                        MessageBox.Show("The PIN is invalid. Please re-enter the PIN and try again.", "Invalid PIN");
                    }
                    else if (writeFailed)
                    {
                        MessageBox.Show("Unable to complete request. You may not have write access to " + folder + ". Please confirm that you have write access to the directory. If you do, please contact your administrator for further help.", "Write Failed");
                        
                    }
                }

                // The ranked selection is emptied after every attempt, whether it succeeded or
                // failed.
                selectedAdmins.Clear();
            }


        }

        private void btnSelect_Click(object sender, EventArgs e)
        {
            selectionValid = true;

            // The two checks are independent. One selected item fails the minimum check, four fail
            // the maximum, and either one leaves the list editable.
            if (lstAdmins.SelectedItems.Count < 2)
            {
                MessageBox.Show("At least two Administrators must be chosen to backup the Master Encryption Key");
                selectionValid = false;
            }
            if (lstAdmins.SelectedItems.Count > 3)
            {
                MessageBox.Show("A maximum of three Administrators must be chosen to backup the Master Encryption Key");
                selectionValid = false;
            }

            // A confirmed selection locks the list. The now-visible Selected label is the flag
            // that RefreshBackupMekButton reads.
            if (selectionValid)
            {
                lblSelected.Visible = true;
                btnSelect.Enabled = false;
                lstAdmins.Enabled = false;
                btnClear.Enabled = true;
            }
            RefreshBackupMekButton();
        }

        private void RefreshBackupMekButton()
        {
            // Backup requires both a confirmed selection and a folder that exists right now. A
            // typed path to a missing folder keeps the button disabled.
            if ((lblSelected.Visible) && (Directory.Exists(txtFilePath.Text)))
                btnBackupMek.Enabled = true;
            else
                btnBackupMek.Enabled = false;
        }

        private void btnClear_Click(object sender, EventArgs e)
        {
            // Unlocks the list without clearing its selected items, and disables backup again by
            // hiding the Selected flag.
            lstAdmins.Enabled = true;
            lblSelected.Visible = false;
            btnSelect.Enabled = true;
            btnClear.Enabled = false;
            RefreshBackupMekButton();
        }

        private void txtFilePath_KeyDown(object sender, KeyEventArgs e)
        {
        }

        private void txtFilePath_KeyPress(object sender, KeyPressEventArgs e)
        {
        }

        private void txtFilePath_KeyUp(object sender, KeyEventArgs e)
        {
        }

        private void txtFilePath_TextChanged(object sender, EventArgs e)
        {
            // The button state is re-checked on every edit, so typing or pasting a path enables
            // backup as soon as the folder exists.
            RefreshBackupMekButton();
        }
    }
}
