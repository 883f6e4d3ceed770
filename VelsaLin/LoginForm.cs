using System;
using System.Linq;
using System.Security.Principal;
using System.Windows.Forms;
using DalroFen.Utils.Extension;
using DalroFen.Utils.Log;
using DalroFen.Utils.Resources;
using DalroFen.Utils.XmlServices;
using VelsaLin.Security;

namespace VelsaLin
{
    /// <summary>
    /// Authenticates a KM admin and makes him the current user. On the first start, while no admin
    /// exists, it makes the first admin instead. Each OK closes the dialog; the caller shows it
    /// again while nobody is logged in, Attempts is below 3 and status stays true.
    /// </summary>
    public partial class LoginForm : Form
    {
        private readonly KMAdminService _adminService;
        private readonly DalroFenKM _parent;
        private readonly UserManager _userManager = new UserManager();
        private bool _createFirst;
        private bool _answered;

        /// <summary>
        /// Set by the caller for the login that runs while the console starts.
        /// </summary>
        public bool isFirst;

        /// <summary>
        /// Cleared when the user cancels or closes the dialog without logging in.
        /// </summary>
        public bool status = true;

        public LoginForm(KMAdminService adminService, DalroFenKM parent)
        {
            _adminService = adminService;
            _parent = parent;
            InitializeComponent();
            try
            {
                // An admin store that cannot be read makes every login impossible.
                _adminService.GetAll();
                Valid = true;
            }
            catch (Exception ex)
            {
                FileLog.WriteDebug(DebugLocation.KMConsole, KMResource.ProductName + ":LoginForm", ex.ToString());
                MessageBox.Show(StringExtension.Convert2EscapeCharacter(KMResource.AlertCannotDecryptXmlFile));
                status = false;
            }
        }

        public bool Valid { get; private set; }

        /// <summary>
        /// Failed authentications so far.
        /// </summary>
        public int Attempts { get; private set; }

        private void LoginForm_Load(object sender, EventArgs e)
        {
            // Only the start-up login may make the first admin, and only while there is none.
            _createFirst = isFirst && _adminService.GetCount() == 0;
            lblConfirm.Visible = _createFirst;
            txtConfirm.Visible = _createFirst;
            lblDescription.Visible = _createFirst;
            txtDescription.Visible = _createFirst;
            Text = _createFirst ? "Create the first Administrator" : "Login";
            txtPassword.Text = string.Empty;
            txtConfirm.Text = string.Empty;
            txtUserName.Focus();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            string userName = txtUserName.Text.Trim();
            if (userName == string.Empty || txtPassword.Text == string.Empty)
            {
                MessageBox.Show("Please enter a user name and a password.", Text);
                return;
            }

            if (_createFirst)
            {
                if (txtPassword.Text != txtConfirm.Text)
                {
                    MessageBox.Show("The passwords do not match.", Text);
                    return;
                }
                _adminService.Insert(userName, txtPassword.Text, txtDescription.Text);
                _createFirst = false;
            }

            // The store matches user names in lower case; the identity keeps the stored spelling.
            if (_userManager.Authenticate(userName.ToLower(), txtPassword.Text))
            {
                string storedName = _adminService.GetAll().First(a => a.UserName.ToLower() == userName.ToLower()).UserName;
                CustomPrincipal.Attach(new GenericIdentity(storedName, "DalroFen"), _userManager);
                _parent.LogService.Insert(KMResource.ProductName, "Application", KMResource.ConsoleName, Severity.Informational.ToString(),
                    DateTime.Now, "User: " + storedName + "\t Request: Login");
            }
            else
            {
                Attempts++;
                MessageBox.Show("The user name or password is incorrect.", "Login Failed");
            }
            _answered = true;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void LoginForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Cancel or the window's close box ends the login; an answered OK does not.
            if (!_answered)
            {
                status = false;
            }
            _answered = false;
        }
    }
}
