/*
 * Checks the typed name and passwords, then either adds a new admin or updates an existing one
 * through AdminService, writes an informational log entry naming the signed-in console user, and
 * closes. The two-argument constructor switches the form to reset mode: the name is fixed and
 * read-only, and the duplicate and " - " checks are skipped. Cancel and failed checks leave isOk
 * false.
 */
using System;
using System.Windows.Forms;
using DalroFen;
using DalroFen.Utils.Log;
using DalroFen.Utils.Resources;
using VelsaLin.Security;

namespace VelsaLin
{
    /// <summary>
    /// Adds an admin, or with a user name given, resets that admin's password and description.
    /// </summary>
    public partial class CreateLoginForm : KMConsoleFormBase
    {
        /// <summary>
        /// Set only when the admin was saved.
        /// </summary>
        public bool isOk;

        /// <summary>
        /// True only when built by the second constructor; it picks Update over Insert and skips
        /// the name checks.
        /// </summary>
        private readonly bool _reset;

        public CreateLoginForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to this() first so the designer controls exist before they are filled.
        /// </summary>
        public CreateLoginForm(string userName, string description)
            : this()
        {
            _reset = true;
            Text = "Reset Administrator Password";
            txtUserName.Text = userName;
            txtUserName.ReadOnly = true;
            txtDescription.Text = description;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Only the name is trimmed; the password is compared and stored exactly as typed, so
            // "abc " and "abc" differ.
            string userName = txtUserName.Text.Trim();
            if (userName == string.Empty || txtPassword.Text == string.Empty)
            {
                MessageBox.Show("Please enter a user name and a password.", Text);
                return;
            }
            if (txtPassword.Text != txtConfirm.Text)
            {
                MessageBox.Show("The passwords do not match.", Text);
                return;
            }
            // DeleteLoginForm lists admins as "UserName - Description", so a name may not hold " - ".
            if (!_reset && (userName.Contains(" - ") || AdminService.ExistAdmin(userName.ToLower())))
            {
                MessageBox.Show("The administrator '" + userName + "' already exists or the name is not allowed.", Text);
                return;
            }

            string request;
            if (_reset)
            {
                AdminService.Update(userName, txtPassword.Text, txtDescription.Text);
                request = "Reset password";
            }
            else
            {
                // Insert receives the name in its typed case, while the existence check above used
                // the lower-cased form.
                AdminService.Insert(userName, txtPassword.Text, txtDescription.Text);
                request = "Add user";
            }
            // Runs only after Insert or Update returns, so a throw there leaves isOk false and
            // nothing logged.
            LogService.Insert(KMResource.ProductName, "Application", KMResource.ConsoleName, Severity.Informational.ToString(), DateTime.Now,
                "User: " + KMContext.Current.CurrentUser.Name + "\t Request: " + request + " \t Object: " + userName);
            isOk = true;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
