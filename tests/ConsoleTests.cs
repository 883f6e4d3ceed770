/*
 * Runs the key management console's real forms inside xUnit tests and checks what they store, log
 * and show. Each test prepares state in the console's stores and registry, then passes a body to
 * OnUi. OnUi runs the body on a private STA thread, where the body builds forms and calls their
 * private handlers through reflection with Call and Ctl. On that thread a WinForms timer records
 * and answers each modal dialog, so a test asserts on the list OnUi returns. Background results
 * are queued in a per-thread Posts context and drained by Pump. The constructor moves registry and
 * environment state to a temporary install folder, and Dispose puts it back.
 */
extern alias console;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using DalroFen.Utils;
using DalroFen.Utils.CPEncryptionFiles;
using DalroFen.Utils.MEK;
using DalroFen.Utils.Resources;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.XmlServices;
using Microsoft.Win32;
using ValdeRel;
using console::VelsaLin;
using console::VelsaLin.Model;
using console::VelsaLin.Security;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The KM console (VelsaLin): its screens are made and driven in-process on a UI thread of
    /// the test's own, through their own handlers; a timer answers the modal boxes they show, as a
    /// user would. The console's install folder is the test's own (CPRegistry's InstalledDirPath,
    /// restored after), and where a job talks to the agent, the agent's SSLComm answers on 5194
    /// from a SharePoint farm file of the test's own.
    /// </summary>
    [Collection("Port5194")]
    public class ConsoleTests : IDisposable
    {
        /// <summary>
        /// The farm the agent serves from SP_FARM_FILE has one web application with one site and
        /// two users, one of them a domain group. The root web has one library and a subweb. The
        /// subweb has its own library and only the first user. The expected URLs, library titles
        /// and user lists in the assertions come from this markup.
        /// </summary>
        private const string Farm = @"<?xml version='1.0' encoding='utf-8'?>
<farm documents='documents'>
  <server name='SP01' role='SingleServer' />
  <webService name='SharePoint Web Services' id='4c8d94ba-e553-40d6-86b7-5e2ee38100df'>
    <webApplication name='SharePoint - 8080' url='http://127.0.0.1:8080'>
      <site id='5da4e24f-b16d-4483-baae-0b1833343e8a' url='/'>
        <user login='dom\bob' name='Bob' sid='S-1-5-21-1-2-3-1102' />
        <user login='dom\sales' name='Sales' sid='S-1-5-21-1-2-3-2101' domainGroup='true' />
        <web id='3367f958-3f8c-4945-8999-1d46c0a2c2b1' title='Home' users='dom\bob;dom\sales'>
          <library id='fb7e889d-7b09-43b3-9274-75058216df64' title='Shared Documents' rootFolder='Shared Documents' />
          <web id='17abb28b-5b0a-4675-a781-436d6b3b9bc0' title='Projects' url='/projects' users='dom\bob'>
            <library id='0a797171-2a9d-4d7c-9238-3c5616e95f74' title='Specs' rootFolder='Specs' />
          </web>
        </web>
      </site>
    </webApplication>
  </webService>
</farm>";

        /// <summary>
        /// HomeUrl is the web application's url. ProjectsUrl adds the subweb's relative url
        /// "/projects" to it.
        /// </summary>
        private const string HomeUrl = "http://127.0.0.1:8080";
        private const string ProjectsUrl = "http://127.0.0.1:8080/projects";
        /// <summary>
        /// This is the subweb's id. The portal tree keys its web nodes by this id, which is how
        /// tree.Nodes[ProjectsId] finds the Projects node.
        /// </summary>
        private const string ProjectsId = "17abb28b-5b0a-4675-a781-436d6b3b9bc0";

        /// <summary>
        /// A temporary folder unique to this test instance. It serves as the console's install
        /// folder and holds farm.xml, topo.xml and the Config subfolder.
        /// </summary>
        private readonly string _root;
        /// <summary>
        /// The values the constructor overwrites. Dispose writes each one back, so tests in the
        /// same run do not see another test's registry, environment or working directory.
        /// </summary>
        private readonly string _savedInstalledDir, _savedMaster, _savedKM, _savedMekKey, _savedMekIV, _savedFarm, _savedDirectory;

        public ConsoleTests()
        {
            // Opening the key returns null when it is missing. In that case the key is created
            // before any CPRegistry value is read or saved below.
            if (Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DalroFen") == null)
            {
                CPRegistry.CreateDalroFenKey();
            }
            _savedInstalledDir = CPRegistry.InstalledDirPath;
            _savedMaster = CPRegistry.MasterIp;
            _savedKM = CPRegistry.KMServer;
            _savedMekKey = CPRegistry.MekKey;
            _savedMekIV = CPRegistry.MekIV;
            // The MEK registry values are saved before NewMek replaces them. This way Dispose
            // restores the machine's key and not the one made for the test.
            LibraryCryptoTests.NewMek();
            _savedFarm = Environment.GetEnvironmentVariable("SP_FARM_FILE");
            _savedDirectory = Environment.CurrentDirectory;

            // The "N" format gives a 32-digit GUID without hyphens. xUnit builds a new instance
            // for each test, so no two tests share a folder.
            _root = Path.Combine(Path.GetTempPath(), "console-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(_root, "Config"));
            File.WriteAllText(Path.Combine(_root, "farm.xml"), Farm);
            // The agent that a test starts reads its farm from this file.
            Environment.SetEnvironmentVariable("SP_FARM_FILE", Path.Combine(_root, "farm.xml"));
            // The install path is kept with backslashes and a trailing separator. For example,
            // "/tmp/console-ab" becomes "\tmp\console-ab\". File names are then appended to it
            // directly.
            CPRegistry.InstalledDirPath = _root.Replace('/', '\\') + "\\";
            // With no master address and no KM server, every test starts with no confirmed or
            // registered agent. Tests that need one set these values themselves.
            CPRegistry.MasterIp = string.Empty;
            CPRegistry.KMServer = string.Empty;
            // The console is started in its install folder (the topology's library paths are read
            // from there).
            Environment.CurrentDirectory = _root;
        }

        public void Dispose()
        {
            // The working directory is moved out of _root before the folder is deleted below, so
            // the delete does not target the process's current folder.
            Environment.CurrentDirectory = _savedDirectory;
            CPRegistry.InstalledDirPath = _savedInstalledDir;
            CPRegistry.MasterIp = _savedMaster;
            CPRegistry.KMServer = _savedKM;
            CPRegistry.MekKey = _savedMekKey;
            CPRegistry.MekIV = _savedMekIV;
            Environment.SetEnvironmentVariable("SP_FARM_FILE", _savedFarm);
            // Only an IOException is swallowed, for example a file still held open, which leaves
            // the temporary folder behind. Any other exception from the delete fails the test.
            try
            {
                Directory.Delete(_root, true);
            }
            catch (IOException)
            {
            }
        }

        #region Start, login, logout

        [Fact]
        public void Start_RefusesAUserWhoCannotWriteToTheInstallFolder()
        {
            // This folder is never created, so the console's check of the install folder fails at
            // start.
            CPRegistry.InstalledDirPath = Path.Combine(_root, "missing").Replace('/', '\\') + "\\";

            // This runs the console's Main. Passing null arguments works only because the entry
            // point takes no parameters.
            List<string> shown = OnUi(() => typeof(DalroFenKM).Assembly.EntryPoint.Invoke(null, null));

            // The refusal is the only dialog shown, and the console starts no further.
            Assert.Equal(new[] { "Your Windows account does not have read and write permissions to the Console installation folder.\nPlease contact your system administrator." }, shown);
        }

        [Fact]
        public void Start_FirstStart_CreatesTheMekAndMakesTheFirstAdmin()
        {
            // Empty MEK values make the start take its first-run path, which creates the key.
            CPRegistry.MekKey = string.Empty;
            CPRegistry.MekIV = string.Empty;
            // A stored contact means the start does not ask for the agent's address. The single
            // recorded dialog, the login form, confirms this.
            new SPContactService().Insert("127.0.0.1", 5194);
            string welcome = null;

            // The answer handles only the LoginForm and fills in the first administrator. Any
            // other modal gets the default answer. The main callback runs once the main window is
            // visible and someone is logged in.
            List<string> shown = OnUi(() => typeof(DalroFenKM).Assembly.EntryPoint.Invoke(null, null), form =>
            {
                if (form is LoginForm)
                {
                    Ctl<TextBox>(form, "txtUserName").Text = "Admin";
                    Ctl<TextBox>(form, "txtPassword").Text = "pw1";
                    Ctl<TextBox>(form, "txtConfirm").Text = "pw1";
                    Ctl<Button>(form, "btnOK").PerformClick();
                    return true;
                }
                return false;
            }, main =>
            {
                welcome = Ctl<Label>(main, "lblCurrentUname").Text;
                // Closing the main window ends Main's message loop, so the body returns. Without
                // this the thread would run until the 90 s join fails.
                main.Close();
            });

            // A non-message-box form is recorded as "Type:caption", so this is the login form in
            // its first-administrator mode.
            Assert.Equal(new[] { "LoginForm:Create the first Administrator" }, shown);
            Assert.Equal("Welcome, Admin", welcome);
            // Both registry values are stored encrypted. Their decrypted text starts with the
            // "This is Decrypted^" marker.
            Assert.StartsWith("This is Decrypted^", EncryptDecryptMekCng.DecryptStringAESCng(CPRegistry.MekKey));
            Assert.StartsWith("This is Decrypted^", EncryptDecryptMekCng.DecryptStringAESCng(CPRegistry.MekIV));
            // The name was typed as "Admin" and is validated here as "admin".
            Assert.True(new KMAdminService().Validate("admin", "pw1"));
            // The first start logs the MEK's creation as an Informational entry.
            Assert.Contains(new LogService().GetLogs(string.Empty, "Master Encryption Key created"), l => l.Severity == "Informational");
        }

        [Fact]
        public void Login_ThreeWrongPasswords_CountThreeAttemptsAndLogNobodyIn()
        {
            new KMAdminService().Insert("admin", "pw1", "first");
            int attempts = 0;
            bool status = false;
            string user = "?";

            List<string> shown = OnUi(() =>
            {
                // The login form is built but never shown. Its OK handler is called directly three
                // times, and each failed attempt shows one message box.
                var login = new LoginForm(new KMAdminService(), new DalroFenKM());
                for (int i = 0; i < 3; i++)
                {
                    Ctl<TextBox>(login, "txtUserName").Text = "admin";
                    Ctl<TextBox>(login, "txtPassword").Text = "wrong" + i;
                    Call(login, "btnOK_Click", null, EventArgs.Empty);
                }
                // These values are read inside the body, on the thread where the login ran. The
                // current user is read from KMContext on that same thread.
                attempts = login.Attempts;
                status = login.status;
                user = KMContext.Current.CurrentUser == null ? null : KMContext.Current.CurrentUser.Name;
            });

            Assert.Equal(3, attempts);
            // status is asserted to be true after the third failure, with no user logged in.
            Assert.True(status);
            Assert.Null(user);
            Assert.Equal(Enumerable.Repeat("The user name or password is incorrect.", 3), shown);
        }

        [Fact]
        public void Login_FirstAdmin_IsMadeOnlyWhenBothPasswordsMatch()
        {
            string user = null;
            List<string> shown = OnUi(() =>
            {
                // isFirst is set before Load is called, so Load prepares the form for making the
                // first administrator, including the confirm field.
                var login = new LoginForm(new KMAdminService(), new DalroFenKM()) { isFirst = true };
                Call(login, "LoginForm_Load", null, EventArgs.Empty);
                Ctl<TextBox>(login, "txtUserName").Text = "root";
                Ctl<TextBox>(login, "txtPassword").Text = "pw1";
                Ctl<TextBox>(login, "txtConfirm").Text = "pw2";
                // With mismatched passwords the handler shows one message and stores no
                // administrator, as the count of 0 checks.
                Call(login, "btnOK_Click", null, EventArgs.Empty);
                Assert.Equal(0, new KMAdminService().GetCount());

                // Fixing only the confirm field on the same form instance is enough. The second
                // click makes the administrator and logs them in.
                Ctl<TextBox>(login, "txtConfirm").Text = "pw1";
                Call(login, "btnOK_Click", null, EventArgs.Empty);
                user = KMContext.Current.CurrentUser.Name;
            });

            Assert.Equal(new[] { "The passwords do not match." }, shown);
            Assert.Equal("root", user);
            Assert.True(new KMAdminService().Validate("root", "pw1"));
        }

        [Fact]
        public void Login_LaterLogin_MakesNoAdminWhenThereIsNone()
        {
            List<string> shown = OnUi(() =>
            {
                // With isFirst false, Load hides the confirm field. A login with no administrators
                // stored fails as an ordinary wrong password, counts one attempt and creates
                // nobody.
                var login = new LoginForm(new KMAdminService(), new DalroFenKM()) { isFirst = false };
                Call(login, "LoginForm_Load", null, EventArgs.Empty);
                Assert.False(Ctl<TextBox>(login, "txtConfirm").Visible);
                Ctl<TextBox>(login, "txtUserName").Text = "root";
                Ctl<TextBox>(login, "txtPassword").Text = "pw1";
                Call(login, "btnOK_Click", null, EventArgs.Empty);
                Assert.Equal(1, login.Attempts);
            });

            Assert.Equal(new[] { "The user name or password is incorrect." }, shown);
            Assert.Equal(0, new KMAdminService().GetCount());
        }

        [Fact]
        public void LogoutThenLogin_ChangesTheCurrentAdmin()
        {
            new KMAdminService().Insert("admin", "pw1", "first");
            new KMAdminService().Insert("ops", "pw2", "night");
            var names = new List<string>();

            List<string> shown = OnUi(() =>
            {
                // A full cycle on one main form: log in, log out, then log in again through
                // OnLogin. OnLogin opens a modal LoginForm, which the answer fills with the second
                // administrator.
                var km = new DalroFenKM();
                LogIn(km, "admin", "pw1");
                names.Add(Ctl<Label>(km, "lblCurrentUname").Text);
                // After logout no user is current, and the label reads "Please login." until the
                // next login.
                Call(km, "OnLogout", null, EventArgs.Empty);
                names.Add(KMContext.Current.CurrentUser == null ? "nobody" : "somebody");
                names.Add(Ctl<Label>(km, "lblCurrentUname").Text);
                Call(km, "OnLogin", km, EventArgs.Empty);
                names.Add(Ctl<Label>(km, "lblCurrentUname").Text);
            }, form =>
            {
                Ctl<TextBox>(form, "txtUserName").Text = "ops";
                Ctl<TextBox>(form, "txtPassword").Text = "pw2";
                Ctl<Button>(form, "btnOK").PerformClick();
                return true;
            });

            Assert.Equal(new[] { "LoginForm:Login" }, shown);
            Assert.Equal(new[] { "Welcome, admin", "nobody", "Please login.", "Welcome, ops" }, names);
        }

        #endregion

        #region Admins

        [Fact]
        public void AddAdmin_StoresTheAdminAndLogsWhoAddedHim()
        {
            new KMAdminService().Insert("admin", "pw1", "first");
            bool ok = false;

            OnUi(() =>
            {
                // Logging in first makes the current user the one the audit entry records as
                // having added the new administrator.
                LogIn(new DalroFenKM(), "admin", "pw1");
                var dialog = new CreateLoginForm();
                Ctl<TextBox>(dialog, "txtUserName").Text = "ops";
                Ctl<TextBox>(dialog, "txtPassword").Text = "pw2";
                Ctl<TextBox>(dialog, "txtConfirm").Text = "pw2";
                Ctl<TextBox>(dialog, "txtDescription").Text = "night shift";
                Call(dialog, "btnOK_Click", null, EventArgs.Empty);
                ok = dialog.isOk;
            });

            Assert.True(ok);
            Assert.True(new KMAdminService().Validate("ops", "pw2"));
            // The log message joins its parts with tabs. Exactly one entry matches the request and
            // the added name.
            Assert.Single(new LogService().GetLogs(string.Empty, "Request: Add user \t Object: ops"));
        }

        [Fact]
        public void AddAdmin_AnExistingNameInAnyCase_IsRefused()
        {
            new KMAdminService().Insert("admin", "pw1", "first");
            bool ok = true;

            List<string> shown = OnUi(() =>
            {
                var dialog = new CreateLoginForm();
                // The stored name is "admin", so the upper-case name is refused as a duplicate.
                // isOk stays false and the count stays 1.
                Ctl<TextBox>(dialog, "txtUserName").Text = "ADMIN";
                Ctl<TextBox>(dialog, "txtPassword").Text = "pw2";
                Ctl<TextBox>(dialog, "txtConfirm").Text = "pw2";
                Call(dialog, "btnOK_Click", null, EventArgs.Empty);
                ok = dialog.isOk;
            });

            Assert.False(ok);
            Assert.Equal(new[] { "The administrator 'ADMIN' already exists or the name is not allowed." }, shown);
            Assert.Equal(1, new KMAdminService().GetCount());
        }

        [Fact]
        public void ManageAdmins_DeletesAnotherAdminButNeverYourself()
        {
            new KMAdminService().Insert("admin", "pw1", "first");
            new KMAdminService().Insert("temp", "pw3", "contractor");

            List<string> shown = OnUi(() =>
            {
                LogIn(new DalroFenKM(), "admin", "pw1");
                var dialog = new DeleteLoginForm();
                // Items read "name - description" in store order, so index 0 is the logged-in
                // admin and index 1 is temp. Both are checked.
                CheckedListBox list = Ctl<CheckedListBox>(dialog, "chklUser");
                list.SetItemChecked(0, true);
                list.SetItemChecked(1, true);
                // The confirmation is answered Yes by default. temp is deleted, and the logged-in
                // admin is refused with the second message and stays in the list.
                Call(dialog, "DeleteButton_Click", null, EventArgs.Empty);
                Assert.Equal(new[] { "admin - first" }, list.Items.Cast<string>());
            });

            Assert.Equal(2, shown.Count);
            Assert.Equal("Are you sure you want to delete the selected accounts?", shown[0]);
            Assert.StartsWith("Failed to delete the account. You cannot delete the administrator account", shown[1]);
            Assert.Equal(new[] { "admin" }, new KMAdminService().GetAll().Select(a => a.UserName));
        }

        [Fact]
        public void ManageAdmins_EditResetsThatAdminsPassword()
        {
            new KMAdminService().Insert("admin", "pw1", "first");
            new KMAdminService().Insert("ops", "pw2", "night shift");

            List<string> shown = OnUi(() =>
            {
                LogIn(new DalroFenKM(), "admin", "pw1");
                var dialog = new DeleteLoginForm();
                // Only the second administrator is checked. Edit opens a CreateLoginForm filled
                // with that account, captioned "Reset Administrator Password".
                Ctl<CheckedListBox>(dialog, "chklUser").SetItemChecked(1, true);
                Call(dialog, "EditButton_Click", null, EventArgs.Empty);
            }, form =>
            {
                Assert.Equal("ops", Ctl<TextBox>(form, "txtUserName").Text);
                Assert.Equal("night shift", Ctl<TextBox>(form, "txtDescription").Text);
                // The name and description come prefilled, so only the new password and its
                // confirmation are typed.
                Ctl<TextBox>(form, "txtPassword").Text = "new2";
                Ctl<TextBox>(form, "txtConfirm").Text = "new2";
                Ctl<Button>(form, "btnOK").PerformClick();
                return true;
            });

            Assert.Equal(new[] { "CreateLoginForm:Reset Administrator Password" }, shown);
            Assert.True(new KMAdminService().Validate("ops", "new2"));
            // The other administrator's password is unchanged.
            Assert.True(new KMAdminService().Validate("admin", "pw1"));
        }

        [Fact]
        public void ManageAdmins_TheDeleteKeyAsksFirstAsTheButtonDoes()
        {
            new KMAdminService().Insert("admin", "pw1", "first");
            new KMAdminService().Insert("temp", "pw3", "contractor");

            List<string> shown = OnUi(() =>
            {
                LogIn(new DalroFenKM(), "admin", "pw1");
                var dialog = new DeleteLoginForm();
                CheckedListBox list = Ctl<CheckedListBox>(dialog, "chklUser");
                list.SetItemChecked(1, true);
                // The Delete key handler asks about the selected account by name, unlike the
                // button, which asks about all checked accounts.
                list.SelectedIndex = 1;
                Call(dialog, "chklUser_KeyDown", list, new KeyEventArgs(Keys.Delete));
            }, form =>
            {
                // Answering No leaves both accounts, as the count of 2 checks.
                All(form).OfType<Button>().First(b => b.Text == "No").PerformClick();
                return true;
            });

            Assert.Equal(new[] { "Are you sure you want to delete the account temp?" }, shown);
            Assert.Equal(2, new KMAdminService().GetCount());
        }

        #endregion

        #region The agent: registration, licence, topology

        [Fact]
        public void FirstRunWithoutAContact_AsksForTheAgentAndShowsItsLicenceRefusal()
        {
            // The agent is started here and stopped in finally, so port 5194 is free for the next
            // test in the collection.
            var agent = new SSLComm();
            try
            {
                int visits = 0;
                // GetSPInstall finds no stored contact and asks for the agent's address. The first
                // visit gives the real agent, and any later visit cancels.
                List<string> shown = OnUi(() => Call(new DalroFenKM(), "GetSPInstall"), form =>
                {
                    if (!(form is AddSPAddressDialog))
                        return false;
                    if (visits++ == 0)
                    {
                        Ctl<TextBox>(form, "txtAddress").Text = "127.0.0.1";
                        Ctl<TextBox>(form, "txtPort").Text = "5194";
                        Ctl<Button>(form, "btnOK").PerformClick();
                    }
                    else
                    {
                        Ctl<Button>(form, "btnCancel").PerformClick();
                    }
                    return true;
                });

                // The agent refuses the licence, the refusal is shown, and the dialog is shown
                // again. Cancelling it leaves no contact stored and no KM server registered.
                Assert.Equal(new[] { "AddSPAddressDialog:SharePoint Server", CommonResource.LicenseInvalidMessage, "AddSPAddressDialog:SharePoint Server" }, shown);
                Assert.False(new SPContactService().ExistAnySPContact());
                Assert.Equal(string.Empty, CPRegistry.KMServer);
            }
            finally
            {
                agent.Stop();
            }
        }

        [Fact]
        public void Registration_WhenNoAgentAnswers_SaysItCannotConnect()
        {
            // A port nobody listens on.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            // Binding to port 0 makes the system pick a free port. The listener is then stopped,
            // so a connection to that port is refused.
            listener.Start();
            string port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            bool registered = true;
            // ValidateSPAddress takes the port as text and returns whether the address was
            // registered. Here it returns false after one message.
            List<string> shown = OnUi(() => registered = (bool)Call(new DalroFenKM(), "ValidateSPAddress", "127.0.0.1", port));

            Assert.False(registered);
            Assert.Equal(new[] { "Unable to connect to the server. Please check the address you entered. If it is correct, check your firewall rules, or contact the server's administrator." }, shown);
        }

        [Fact]
        public void LicenceTimer_WithoutALicence_KeepsTheLabelsAndPromptsForTheLicence()
        {
            new SPContactService().Insert("127.0.0.1", 5194);
            // Both conditions below are needed for the licence timer to ask the agent: a stored
            // contact and MasterIp set to "Confirmed".
            CPRegistry.MasterIp = "Confirmed";
            var agent = new SSLComm();
            try
            {
                string customer = null;
                bool guard = true;
                List<string> shown = OnUi(() =>
                {
                    // _loggedIn is set directly, with no login, which is enough for the tick to
                    // reach its licence check.
                    var km = new DalroFenKM { _loggedIn = true };
                    Call(km, "timer1_Tick", null, EventArgs.Empty);
                    customer = Ctl<Label>(km, "lblCustomerName").Text;
                    guard = km.isShowMessageValid;
                });

                // The prompt's label holds the resource text after escaping, so the expected text
                // goes through the same conversion by Esc.
                Assert.Equal(new[] { "MessageLicense:" + Esc(KMResource.AlertLincenseIsValid) }, shown);
                // Without a licence the customer label keeps its placeholder "Calculating".
                // isShowMessageValid is false after the prompt, and no licence data is stored.
                Assert.Equal("Calculating", customer);
                Assert.False(guard);
                Assert.True(string.IsNullOrEmpty(new CPLicense().Data));
            }
            finally
            {
                agent.Stop();
            }
        }

        [Fact]
        public void LicenceTimer_WithTheStoresUnderAnotherMek_ShowsTheDecryptAlert()
        {
            new SPContactService().Insert("127.0.0.1", 5194);
            // The administrators are stored under the MEK from the constructor. MakeMek then
            // replaces that key, so the tick cannot read the stores and shows the decrypt alert.
            AddAdmins();
            CPRegistry.MasterIp = "Confirmed";
            MakeMek();

            List<string> shown = OnUi(() => Call(new DalroFenKM { _loggedIn = true }, "timer1_Tick", null, EventArgs.Empty));

            Assert.Equal(new[] { Esc(KMResource.AlertCannotDecryptXmlFile) }, shown);
        }

        [Fact]
        public void LicenceTimer_ShowsNoPromptBeforeLoginOrWithoutAConfirmedAgent()
        {
            new SPContactService().Insert("127.0.0.1", 5194);
            // The registry is changed between the two ticks on the UI thread. Each tick lacks one
            // condition, either the login or a confirmed agent, and neither shows anything.
            List<string> shown = OnUi(() =>
            {
                CPRegistry.MasterIp = "Confirmed";
                Call(new DalroFenKM { _loggedIn = false }, "timer1_Tick", null, EventArgs.Empty);
                CPRegistry.MasterIp = string.Empty;
                Call(new DalroFenKM { _loggedIn = true }, "timer1_Tick", null, EventArgs.Empty);
            });

            Assert.Empty(shown);
        }

        [Fact]
        public void GetTopology_WritesTheFullOrThePartialTopologyFromTheAgent()
        {
            CPRegistry.KMServer = "127.0.0.1"; // the agent was registered by this KM
            var agent = new SSLComm();
            try
            {
                var topologies = new List<XDocument>();
                OnUi(() =>
                {
                    var km = new DalroFenKM();
                    // SetTopology wires the completion handler that re-enables the button.
                    SetTopology(km);
                    foreach (bool full in new[] { true, false })
                    {
                        Ctl<CheckBox>(km, "cbLoadFullTopo").Checked = full;
                        // The posting context is installed again before each load, so the load's
                        // completion is queued on this thread even if something in between
                        // replaced the context.
                        Posts.Here();
                        Call(km, "OnGetNewTopo", null, EventArgs.Empty);
                        Button button = Ctl<Button>(km, "btnGetNewTopo");
                        // The button stays disabled while the load runs. Pump drains the queued
                        // completion until the handler enables it again with its usual caption.
                        Assert.False(button.Enabled);
                        Pump(() => button.Enabled);
                        Assert.Equal("Get Topology", button.Text);
                        topologies.Add(XDocument.Load(Path.Combine(_root, "topo.xml")));
                    }
                });

                // The full load writes both webs and both libraries. The partial load writes the
                // same webs and no library.
                Assert.Equal(new[] { HomeUrl, ProjectsUrl }, topologies[0].Descendants("web").Select(w => (string)w.Attribute("url")));
                Assert.Equal(new[] { "Shared Documents", "Specs" }, topologies[0].Descendants("library").Select(l => (string)l.Attribute("title")));
                Assert.Equal(new[] { HomeUrl, ProjectsUrl }, topologies[1].Descendants("web").Select(w => (string)w.Attribute("url")));
                Assert.Empty(topologies[1].Descendants("library"));
            }
            finally
            {
                agent.Stop();
            }
        }

        [Fact]
        public void GetTopology_AFileThatCannotBeWritten_IsReportedAsAnError()
        {
            var agent = new SSLComm();
            try
            {
                // The topology file is placed in a folder that does not exist, so writing the
                // agent's answer fails.
                var topology = new Topology { FilePath = Path.Combine(_root, "missing", "topo.xml"), SPMasterIP = "127.0.0.1", Port = 5194 };
                Exception error = null;
                var done = new ManualResetEvent(false);
                // This thread has no posting context and no message loop, so the test waits on an
                // event. The event is set from whichever thread raises the completion.
                topology.LoadTopologyCompleted += (s, e) => { error = e.Error; done.Set(); };
                topology.LoadTopology(false);

                Assert.True(done.WaitOne(TimeSpan.FromSeconds(30)));
                // The write failure reaches listeners as the completion's Error, not as a thrown
                // exception.
                Assert.IsAssignableFrom<IOException>(error);
            }
            finally
            {
                agent.Stop();
            }
        }

        #endregion

        #region Backup and restore of the MEK

        [Fact]
        public void BackupThenRestoreMek_PutsTheSameMekBack()
        {
            // MakeMek runs before AddAdmins, so the administrators are stored under the key that
            // the backup saves.
            string original = MakeMek();
            AddAdmins();
            string folder = Directory.CreateDirectory(Path.Combine(_root, "backup")).FullName;

            List<string> shown = OnUi(() =>
            {
                var backup = new BackupMek(new KMAdminService());
                backup.Show();
                ListBox admins = Ctl<ListBox>(backup, "lstAdmins");
                // All three administrators are selected. Three is the most a backup allows, and it
                // makes the restore ask for three passwords.
                for (int i = 0; i < 3; i++)
                    admins.SetSelected(i, true);
                Call(backup, "btnSelect_Click", null, EventArgs.Empty);
                Ctl<TextBox>(backup, "txtFilePath").Text = folder;
                // The backup button is enabled only once enough administrators are chosen and a
                // folder is given.
                Assert.True(Ctl<Button>(backup, "btnBackupMek").Enabled);
                Call(backup, "btnBackupMek_Click", null, EventArgs.Empty);
                backup.Close();

                // The registry MEK is overwritten with a different key, so the restore visibly
                // puts the backed-up one back.
                MekRegUtils.RestoreMek("This is Decrypted^" + Convert.ToBase64String(new byte[32]));

                var restore = new RestoreMEK();
                // Setting the path makes the form read the backup file's administrators. The first
                // label names "a", and the third field is enabled because three names were stored.
                Ctl<TextBox>(restore, "txtFilePath").Text = Directory.GetFiles(folder).Single();
                Assert.Equal("a's Password", Ctl<Label>(restore, "lblAdmPass1").Text);
                Assert.True(Ctl<TextBox>(restore, "txtAdm3").Enabled);
                Ctl<TextBox>(restore, "txtAdm1").Text = "pa";
                Ctl<TextBox>(restore, "txtAdm2").Text = "pb";
                Ctl<TextBox>(restore, "txtAdm3").Text = "pc";
                // Each field takes the password of the administrator named on its label.
                Call(restore, "button1_Click", null, EventArgs.Empty);
            });

            Assert.Equal(new[] { "The Master Encryption Key was backed up to " + folder, "The Master Encryption Key was restored." }, shown);
            Assert.Equal(original, EncryptDecryptMekCng.DecryptStringAESCng(CPRegistry.MekKey));
            // The administrator store is readable again under the restored key, and all three
            // accounts are still there.
            Assert.Equal(3, new KMAdminService().GetCount());
        }

        [Fact]
        public void RestoreMek_WithAWrongPassword_LeavesTheMek()
        {
            MakeMek();
            AddAdmins();
            string folder = Directory.CreateDirectory(Path.Combine(_root, "backup")).FullName;
            // The backup is made directly for two administrators. The second dictionary gives "a"
            // the number 1 and "b" the number 2.
            BackupMekCngUtil.MultiEncryptMekCng(new Dictionary<string, string> { { "a", "pa" }, { "b", "pb" } }, new Dictionary<string, int> { { "a", 1 }, { "b", 2 } }, folder);
            string current = EncryptDecryptMekCng.DecryptStringAESCng(CPRegistry.MekKey);
            // The key just captured is overwritten, so a refused restore leaves the registry
            // different from current.
            MekRegUtils.RestoreMek("This is Decrypted^" + Convert.ToBase64String(new byte[32]));

            bool thirdEnabled = true;
            List<string> shown = OnUi(() =>
            {
                var restore = new RestoreMEK();
                Ctl<TextBox>(restore, "txtFilePath").Text = Directory.GetFiles(folder).Single();
                // The backup names only two administrators, so the third password field stays
                // disabled.
                thirdEnabled = Ctl<TextBox>(restore, "txtAdm3").Enabled;
                Ctl<TextBox>(restore, "txtAdm1").Text = "pa";
                // One wrong password refuses the whole restore with a single message.
                Ctl<TextBox>(restore, "txtAdm2").Text = "wrong";
                Call(restore, "button1_Click", null, EventArgs.Empty);
            });

            Assert.False(thirdEnabled);
            Assert.Equal(new[] { "The passwords are not correct. The Master Encryption Key was not restored." }, shown);
            Assert.NotEqual(current, EncryptDecryptMekCng.DecryptStringAESCng(CPRegistry.MekKey));
        }

        [Fact]
        public void RestoreMek_WithEmptyFields_MarksThemAndKeepsTheFormOpen()
        {
            string current = MakeMek();
            var errors = new List<string>();
            bool open = false;

            List<string> shown = OnUi(() =>
            {
                var restore = new RestoreMEK();
                // The form is shown non-modally, so it stays open after the handler returns and
                // its Visible property can be checked.
                restore.Show();
                Call(restore, "button1_Click", null, EventArgs.Empty);
                open = restore.Visible;
                var provider = Ctl<ErrorProvider>(restore, "errorProvider1");
                // A control with no error returns an empty string. The third field is optional
                // here, so it shows no mark while the path and the first two fields are marked.
                errors.AddRange(new[] { "txtFilePath", "txtAdm1", "txtAdm2", "txtAdm3" }.Select(n => provider.GetError(Ctl<System.Windows.Forms.Control>(restore, n))));
                restore.Close();
            });

            Assert.Empty(shown);
            Assert.True(open);
            Assert.Equal(new[] { "Please select a file to restore from", "Required", "Required", "" }, errors);
            Assert.Equal(current, EncryptDecryptMekCng.DecryptStringAESCng(CPRegistry.MekKey));
        }

        [Fact]
        public void BackupMek_NeedsTwoOrThreeAdmins()
        {
            MakeMek();
            AddAdmins();
            // Four administrators exist, so selecting all of them goes past the maximum of three.
            new KMAdminService().Insert("d", "pd", "fourth");
            var enabled = new List<bool>();

            List<string> shown = OnUi(() =>
            {
                var backup = new BackupMek(new KMAdminService());
                backup.Show();
                Ctl<TextBox>(backup, "txtFilePath").Text = _root;
                ListBox admins = Ctl<ListBox>(backup, "lstAdmins");
                // Only one administrator is selected, so the first click shows the minimum message
                // and leaves the backup button disabled.
                admins.SetSelected(0, true);
                Call(backup, "btnSelect_Click", null, EventArgs.Empty);
                enabled.Add(Ctl<Button>(backup, "btnBackupMek").Enabled);
                // Indexes 1 to 3 are added to the selection, making four, so the second click
                // shows the maximum message.
                for (int i = 1; i < 4; i++)
                    admins.SetSelected(i, true);
                Call(backup, "btnSelect_Click", null, EventArgs.Empty);
                enabled.Add(Ctl<Button>(backup, "btnBackupMek").Enabled);
                backup.Close();
            });

            Assert.Equal(new[] { "At least two Administrators must be chosen to backup the Master Encryption Key", "A maximum of three Administrators must be chosen to backup the Master Encryption Key" }, shown);
            Assert.Equal(new[] { false, false }, enabled);
        }

        #endregion

        #region Key Management, Access Controls

        [Fact]
        public void Policies_TheGridListsThePoliciesAndSaveIsRefusedWithoutALicence()
        {
            // The "2" and "1" inserted here appear as the grid's ChangeEvery value and the
            // nudKeepKeysFor value.
            new PolicyService().Insert("Gold", "AES", "256 bits", 2, 1);
            var rows = new List<string>();

            List<string> shown = OnUi(() =>
            {
                var form = new PolicyManagementForm(new PolicyService(), new DalroFenKM());
                DataGridView grid = Ctl<DataGridView>(form, "gridKeyList");
                // Each row becomes "name/ChangeEvery". The grid also lists the store's "None"
                // policy next to the inserted one.
                rows.AddRange(grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["PolicyName"].Value + "/" + r.Cells["ChangeEvery"].Value));

                // A row's values fill the fields (what Edit then saves past the licence check).
                int gold = rows.IndexOf("Gold/2");
                // A click on the name cell of that row fills the fields and switches the second
                // button's caption to Edit.
                Call(form, "OnPolicyGridViewCellClick", null, new DataGridViewCellEventArgs(grid.Columns["PolicyName"].Index, gold));
                Assert.Equal("Gold", Ctl<TextBox>(form, "tbPolicyName").Text);
                Assert.Equal(1, Ctl<NumericUpDown>(form, "nudKeepKeysFor").Value);
                Assert.Equal("Edit", Ctl<Button>(form, "btnSecond").Text);

                Call(form, "btnFirst_Click", null, EventArgs.Empty);
                Ctl<TextBox>(form, "tbPolicyName").Text = "Silver";
                // Saving the renamed policy and clicking the row's Delete cell each show the
                // licence warning. The store keeps the same three policy names.
                Call(form, "btnSecond_Click", null, EventArgs.Empty);
                Call(form, "OnPolicyGridViewCellClick", null, new DataGridViewCellEventArgs(grid.Columns["Delete"].Index, gold));
            });

            Assert.Contains("Gold/2", rows);
            Assert.Contains("None/0", rows);
            Assert.Equal(new[] { "MessageLicense:" + Esc(KMResource.WarningLicenseValid), "MessageLicense:" + Esc(KMResource.WarningLicenseValid) }, shown);
            Assert.Equal(new[] { "Decrypt", "Gold", "None" }, new PolicyService().GetAll().Select(p => p.PolicyName).OrderBy(n => n));
        }

        [Fact]
        public void AccessControls_TheGridListsTheListsAndSaveIsRefusedWithoutALicence()
        {
            new AccessListService().Insert("Staff", AccessControlListType.BlockAdmins);
            var rows = new List<string>();

            List<string> shown = OnUi(() =>
            {
                var form = new ACLManagementForm(new AccessListService(), new DalroFenKM());
                DataGridView grid = Ctl<DataGridView>(form, "gridACLList");
                // Rows become "name/type". The single inserted list shows its enum type name.
                rows.AddRange(grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["PolicyName"].Value + "/" + r.Cells["Type"].Value));
                // A click on the row selects the radio button for the list's type.
                Call(form, "OnCellClick", null, new DataGridViewCellEventArgs(grid.Columns["PolicyName"].Index, 0));
                Assert.True(Ctl<RadioButton>(form, "rdoBlockAdmins").Checked);

                Call(form, "btnFirst_Click", null, EventArgs.Empty);
                Ctl<TextBox>(form, "tbAccessListName").Text = "Other";
                // Saving the renamed list and choosing users each show the licence warning. The
                // store keeps only the original list.
                Call(form, "btnSecond_Click", null, EventArgs.Empty);
                Call(form, "OnSelectUser", null, EventArgs.Empty);
            });

            Assert.Equal(new[] { "Staff/BlockAdmins" }, rows);
            Assert.Equal(new[] { "MessageLicense:" + Esc(KMResource.WarningLicenseValid), "MessageLicense:" + Esc(KMResource.WarningLicenseValid) }, shown);
            Assert.Equal(new[] { "Staff" }, new AccessListService().GetAll().Select(a => a.Name));
        }

        [Fact]
        public void SpecifyUsers_SharePointUsersFromTheAgent_AreAddedRemovedAndSavedAsAnExclusionList()
        {
            // A partial topology file is written first, so the dialog can list the webs as
            // locations.
            WriteTopology(false);
            new SPContactService().Insert("127.0.0.1", 5194);
            CPRegistry.KMServer = "127.0.0.1"; // the agent was registered by this KM
            var agent = new SSLComm();
            try
            {
                var source = new List<string>();
                AccessControlList acl = null;
                OnUi(() =>
                {
                    var dialog = new CreateACL();
                    ComboBox type = Ctl<ComboBox>(dialog, "userTypeList");
                    // Choosing the SharePoint source fills the locations from the topology's webs,
                    // in the order of the farm file.
                    type.SelectedIndex = type.Items.IndexOf("SharePoint");
                    ComboBox locations = Ctl<ComboBox>(dialog, "locationList");
                    Assert.Equal(new[] { HomeUrl, ProjectsUrl }, locations.Items.Cast<object>().Select(l => l.ToString()));
                    // The posting context is installed before a location is selected, because
                    // selecting one starts the background fetch of users.
                    Posts.Here();
                    locations.SelectedIndex = 0;
                    // The users are fetched in the background; the dialog's handler of the result
                    // clears the wait cursor.
                    Pump(() => !Application.UseWaitCursor);
                    CheckedListBox sourceList = Ctl<CheckedListBox>(dialog, "sourceList");
                    foreach (UserType userType in new[] { UserType.User, UserType.Group })
                    {
                        // The list shows the users or the groups of the web.
                        Ctl<ComboBox>(dialog, "cboUserType").SelectedItem = userType;
                        source.AddRange(sourceList.Items.Cast<object>().Select(i => i.ToString()));
                        sourceList.SetItemChecked(0, true);
                        Call(dialog, "addButton_Click", null, EventArgs.Empty);
                    }
                    CheckedListBox aclList = Ctl<CheckedListBox>(dialog, "aclList");
                    // The group is found by its display text and removed, so only the user remains
                    // in the dialog's list.
                    aclList.SetItemChecked(aclList.Items.Cast<object>().Select(i => i.ToString()).ToList().IndexOf("Sales"), true);
                    Call(dialog, "removeButton_Click", null, EventArgs.Empty);
                    // The exclusion radio button makes the saved list an exclusion policy.
                    Ctl<RadioButton>(dialog, "policyExclusionRadio").Checked = true;
                    Call(dialog, "saveButton_Click", null, EventArgs.Empty);
                    Assert.True(dialog.isOk);
                    acl = dialog.ACL;
                });

                Assert.Equal(new[] { "Bob", "Sales" }, source);
                // What ACLManagementForm's Save does with the dialog's list past the licence check.
                acl.Name = "Not Bob";
                acl.PersistChanges();
                AccessList saved = new AccessListService().GetAll().Single();
                Assert.Equal(AccessControlListType.SpecifyUsers, saved.Type);
                Assert.Equal(AccessControlPolicyType.ExclusionPolicy, saved.Inclusion);
                Assert.Equal(DataSourceType.SharePoint, saved.UserSourceType);
                Assert.Equal(new[] { "Bob" }, saved.Users.Select(u => u.UserName));
                // The user fetch also wrote the site's users into topo.xml, keyed by their login
                // name.
                Assert.Contains(XDocument.Load(Path.Combine(_root, "topo.xml")).Descendants("user"), u => (string)u.Attribute("loginName") == "dom\\bob");
            }
            finally
            {
                agent.Stop();
            }
        }

        [Fact]
        public void SpecifyUsers_AnExistingListOpensUnderItsOwnSourceType()
        {
            var texts = new List<string>();
            foreach (string kind in new[] { "SharePoint", "Local Users" })
            {
                // Each list is stored with one item, and the dialog then loads it by id.
                AccessControlList acl = AccessControlListFactory.Make(kind);
                acl.Name = kind;
                acl.Items.Add(new AccessControlListItem("Bob", "S-1;#dom\\bob", UserType.User, HomeUrl));
                int id = acl.PersistChanges().Id;
                OnUi(() =>
                {
                    var dialog = new CreateACL(id);
                    dialog.Show();
                    // The record is "source/visible/count". The user-type box shows only for the
                    // SharePoint source, and both lists load their single item.
                    texts.Add(Ctl<ComboBox>(dialog, "userTypeList").Text + "/" + Ctl<ComboBox>(dialog, "cboUserType").Visible + "/" + Ctl<CheckedListBox>(dialog, "aclList").Items.Count);
                    dialog.Close();
                });
            }

            Assert.Equal(new[] { "SharePoint/True/1", "Local Users/False/1" }, texts);
        }

        [Fact]
        public void Grids_TheInUseCellPaintsABooleanAndADatabaseNull()
        {
            OnUi(() =>
            {
                // One boolean row and one DBNull row. Drawing the grid paints both cells, so the
                // column's painter meets each value.
                var table = new System.Data.DataTable();
                table.Columns.Add("InUse", typeof(bool));
                table.Rows.Add(true);
                table.Rows.Add(DBNull.Value);
                var grid = new DataGridView { AutoGenerateColumns = false, Size = new System.Drawing.Size(200, 100) };
                grid.Columns.Add(new console::VelsaLin.Control.DataGridViewDisableCheckBoxColumn { DataPropertyName = "InUse", Name = "InUse" });
                var form = new Form();
                form.Controls.Add(grid);
                form.Show();
                grid.DataSource = table;
                using (var bitmap = new System.Drawing.Bitmap(200, 100))
                    grid.DrawToBitmap(bitmap, new System.Drawing.Rectangle(0, 0, 200, 100));
                form.Close();

                // The policies grid's painter of the same column, given a row's boolean.
                var policies = new PolicyManagementForm(new PolicyService(), new DalroFenKM());
                DataGridView keys = Ctl<DataGridView>(policies, "gridKeyList");
                using (var bitmap = new System.Drawing.Bitmap(100, 30))
                using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                {
                    var cell = new System.Drawing.Rectangle(0, 0, 100, 30);
                    // The paint arguments give row 0 and the InUse column, with true as both value
                    // and formatted value.
                    var paint = new DataGridViewCellPaintingEventArgs(keys, graphics, cell, cell, 0, keys.Columns["InUse"].Index, DataGridViewElementStates.None,
                        true, true, string.Empty, keys.DefaultCellStyle, new DataGridViewAdvancedBorderStyle(), DataGridViewPaintParts.All);
                    Call(policies, "OnPolicyCellPainting", keys, paint);
                    // Handled is true, so the form's own painter drew the cell and took over from
                    // the default painting.
                    Assert.True(paint.Handled);
                }
            });
        }

        [Fact]
        public void SpecifyUsers_ASavedListKeepsItsUserTypesAndItsCreationDate()
        {
            AccessControlList acl = AccessControlListFactory.Make("SharePoint");
            acl.Name = "Staff";
            // A fixed creation date is set before the first save, so it can be compared after a
            // rename.
            acl.CreatedDate = new DateTime(2020, 1, 2);
            acl.Items.Add(new AccessControlListItem("Bob", "S-1;#dom\\bob", UserType.User, HomeUrl));
            acl.Items.Add(new AccessControlListItem("Sales", "S-2;#dom\\sales", UserType.Group, HomeUrl));
            int id = acl.PersistChanges().Id;

            var loaded = (AccessControlList)AccessControlListFactory.Load(id);
            // IsNew is cleared so the rename updates the stored list. The single list that GetAll
            // finds afterwards confirms that.
            loaded.IsNew = false;
            // The loaded items keep the user and group types they were saved with.
            Assert.Equal(new[] { "User", "Group" }, loaded.Items.Select(i => i.UserType.ToString()));
            loaded.Name = "All staff";
            loaded.PersistChanges();

            AccessList saved = new AccessListService().GetAll().Single();
            Assert.Equal("All staff", saved.Name);
            Assert.Equal(new DateTime(2020, 1, 2), saved.CreatedDate);
        }

        [Fact]
        public void SpecifyUsers_AListThatCannotBeLoadedOpensAsANewListUnderItsId()
        {
            AccessControlList acl = null;
            OnUi(() =>
            {
                // No list has this id. Choosing a source type still gives an AccessControlList
                // that keeps the id and is not marked new.
                var dialog = new CreateACL(404);
                ComboBox type = Ctl<ComboBox>(dialog, "userTypeList");
                type.SelectedIndex = type.Items.IndexOf("Local Users");
                acl = dialog.ACL;
            });

            Assert.Equal(404, acl.ID);
            Assert.False(acl.IsNew);
        }

        [Fact]
        public void SpecifyUsers_AFailedLoadOfUsersIsReportedToTheListeners()
        {
            // No location is selected, so the users' worker throws.
            AccessControlList acl = AccessControlListFactory.Make("SharePoint");
            Exception error = null;
            var done = new ManualResetEvent(false);
            acl.LoadDomainItemsCompleted += (s, e) => { error = e.Error; done.Set(); };
            // The worker's exception reaches listeners as the completion's Error. The test waits
            // up to 30 s for it.
            acl.LoadDomainItems();

            Assert.True(done.WaitOne(TimeSpan.FromSeconds(30)));
            Assert.Equal("No locations were selected.", error.Message);
        }

        [Fact]
        public void SpecifyUsers_DirectoryAndLocalAccounts_NeedWindowsHostsThisMachineLacks()
        {
            // The directory groups source throws as soon as it is asked for locations.
            Assert.Throws<NotImplementedException>(() => AccessControlListFactory.Make("Active Directory Groups").LoadLocations());

            AccessControlList local = AccessControlListFactory.Make("Local Users");
            local.LoadLocations();
            // The local source offers exactly one location, the machine itself. Loading its users
            // then throws a UriFormatException.
            local.SetSelectedLocation(local.Locations.Single());
            Assert.Equal(Environment.MachineName, local.GetSelectedLocation().DataValue);
            Assert.Throws<UriFormatException>(() => local.LoadDomainItemsWorker());
        }

        #endregion

        #region Portals, Logs

        [Fact]
        public void Portals_ExpandingAWebFetchesItsLibrariesFromTheAgentAndSavingIsRefusedWithoutALicence()
        {
            WriteTopology(false);
            var agent = new SSLComm();
            try
            {
                var webs = new List<string>();
                var children = new List<string>();
                List<string> shown = OnUi(() =>
                {
                    var km = new DalroFenKM();
                    SetTopology(km);
                    // Only the main form is given. With the other dependencies null, the tree is
                    // built from km.Topology.
                    var form = new PortalManagementForm(null, null, null, null, null, null, km);
                    var tree = Ctl<console::VelsaLin.Control.CPTreeView>(form, "treeTopology");
                    // The top-level nodes are the webs, shown by their url.
                    webs.AddRange(tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
                    TreeNode projects = tree.Nodes[ProjectsId];
                    Posts.Here();
                    // Expanding a web first shows a "Loading..." child, then replaces it with the
                    // web's libraries once the queued result runs. Each library is shown as "web
                    // url/title".
                    Call(form, "treeTopology_BeforeExpand", tree, new TreeViewCancelEventArgs(projects, false, TreeViewAction.Expand));
                    Pump(() => projects.Nodes.Count > 0 && projects.Nodes[0].Text != "Loading...");
                    children.AddRange(projects.Nodes.Cast<TreeNode>().Select(n => n.Text));

                    // A library is selected and saved, which shows the licence warning and stores
                    // no portal.
                    tree.SelectedNodes = new ArrayList { projects.Nodes[0] };
                    Call(form, "OnSave", null, EventArgs.Empty);
                });

                Assert.Equal(new[] { HomeUrl, ProjectsUrl }, webs);
                Assert.Equal(new[] { ProjectsUrl + "/Specs" }, children);
                // The expand also wrote the fetched library into topo.xml.
                Assert.Contains(XDocument.Load(Path.Combine(_root, "topo.xml")).Descendants("library"), l => (string)l.Attribute("title") == "Specs");
                Assert.Equal(new[] { "MessageLicense:" + Esc(KMResource.WarningLicenseValid) }, shown);
                Assert.Empty(new PortalService().GetAll());
                // After the expand, the registry's MasterIp reads "Confirmed".
                Assert.Equal("Confirmed", CPRegistry.MasterIp);
            }
            finally
            {
                agent.Stop();
            }
        }

        [Fact]
        public void Portals_AFailedExpandCanBeRetriedAndTwoWebsExpandedAtOnceGetTheirOwnLibraries()
        {
            WriteTopology(false);
            // An agent whose reply lacks the libraries' ids.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            System.Threading.Tasks.Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    new BinaryReader(client.GetStream()).ReadString();
                    new BinaryWriter(client.GetStream()).Write("<topo><library title='Specs' relativePath='/Specs' /></topo>");
                }
            });
            var agent = new SSLComm();
            try
            {
                var children = new List<string>();
                List<string> shown = OnUi(() =>
                {
                    var km = new DalroFenKM();
                    SetTopology(km);
                    // The first expand goes to the fake agent, whose reply cannot be used.
                    km.Topology.Port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
                    var form = new PortalManagementForm(null, null, null, null, null, null, km);
                    var tree = Ctl<console::VelsaLin.Control.CPTreeView>(form, "treeTopology");
                    TreeNode home = tree.Nodes[0], projects = tree.Nodes[ProjectsId];
                    Posts.Here();
                    Call(form, "treeTopology_BeforeExpand", tree, new TreeViewCancelEventArgs(projects, false, TreeViewAction.Expand));
                    Pump(() => projects.Nodes.Count > 0);
                    // The failed expand shows one message and keeps the "Loading..." placeholder,
                    // so the node can be expanded again.
                    children.Add(string.Join(",", projects.Nodes.Cast<TreeNode>().Select(n => n.Text)));

                    // Switching back to the real agent makes the retry and the second web's expand
                    // succeed.
                    km.Topology.Port = 5194;
                    // The message box's loop installed the WinForms context again.
                    Posts.Here();
                    // Both webs are expanded before any result is pumped. Each must still get only
                    // its own library.
                    Call(form, "treeTopology_BeforeExpand", tree, new TreeViewCancelEventArgs(home, false, TreeViewAction.Expand));
                    Call(form, "treeTopology_BeforeExpand", tree, new TreeViewCancelEventArgs(projects, false, TreeViewAction.Expand));
                    // The wait ends when both webs have children and neither holds a node keyed
                    // "Loading...".
                    Pump(() => new[] { home, projects }.All(w => w.Nodes.Count > 0 && !w.Nodes.ContainsKey("Loading...")));
                    children.AddRange(new[] { home, projects }.Select(w => string.Join(",", w.Nodes.Cast<TreeNode>().Select(n => n.Text))));
                });

                Assert.Equal(new[] { "Cannot access the specified location." }, shown);
                Assert.Equal(new[] { "Loading...", HomeUrl + "/Shared Documents", ProjectsUrl + "/Specs" }, children);
                Assert.Equal(new[] { "Shared Documents", "Specs" }, XDocument.Load(Path.Combine(_root, "topo.xml")).Descendants("library").Select(l => (string)l.Attribute("title")).OrderBy(t => t));
            }
            finally
            {
                agent.Stop();
                // The fake listener is stopped too, in case it never accepted a connection.
                listener.Stop();
            }
        }

        [Fact]
        public void Portals_TheRulesGridShowsEachRulesSettingsAndTogglingIsRefusedWithoutALicence()
        {
            // A full topology is written so the library id given to the rule below can be found.
            WriteTopology(true);
            new AccessListService().Insert("Staff", AccessControlListType.BlockAdmins);
            new PolicyService().Insert("Gold", "AES", "256 bits", 2, 1);
            // The rule points at the inserted access list and policy by their stored ids and at
            // the root web's library id.
            new PortalService().Insert(HomeUrl + "/Shared Documents", new AccessListService().GetAll().Single().Id,
                new PolicyService().GetAll().Single().Id, "fb7e889d-7b09-43b3-9274-75058216df64", true, true, 256, false);
            var cells = new List<string>();

            List<string> shown = OnUi(() =>
            {
                var form = new PortalManagementForm(null, null, null, null, null, null, new DalroFenKM());
                DataGridView grid = Ctl<DataGridView>(form, "grvPortalRules");
                DataGridViewRow row = grid.Rows[0];
                // The grid shows the list and policy by name, not by id.
                cells.AddRange(new[] { "PortalName", "AccessControls", "Key", "IncludeSub", "AllowView", "Active" }.Select(c => c + "=" + row.Cells[c].Value));
                // Clicking the Active cell shows the licence warning, and the rule stays active.
                Call(form, "OnCellClick", null, new DataGridViewCellEventArgs(grid.Columns["Active"].Index, 0));
            });

            Assert.Equal(new[] { "PortalName=" + HomeUrl + "/Shared Documents", "AccessControls=Staff", "Key=Gold", "IncludeSub=True", "AllowView=False", "Active=True" }, cells);
            Assert.Equal(new[] { "MessageLicense:" + Esc(KMResource.WarningLicenseValid) }, shown);
            Assert.True(new PortalService().GetAll().Single().Active);
        }

        [Fact]
        public void Logs_SearchPagesShowsADetailExportsAndRefusesDeletingWithoutALicence()
        {
            var logs = new LogService();
            // 35 matching entries and one other give a second page: 30 rows on page 1 and 5 on
            // page 2.
            for (int i = 1; i <= 35; i++)
                logs.Insert("Agent", "Application", "Agent", "Informational", DateTime.Now, "entry " + i);
            logs.Insert("Other", "Application", "Other", "Critical", DateTime.Now, "something else");
            string export = Path.Combine(_root, "export.txt");
            var counts = new List<int>();
            List<string> sources = null;

            List<string> shown = OnUi(() =>
            {
                var form = new LogManagementForm(new LogService(), new DalroFenKM());
                ComboBox source = Ctl<ComboBox>(form, "cboLogSearch");
                sources = source.Items.Cast<string>().ToList();
                source.SelectedItem = "Agent";
                Ctl<TextBox>(form, "tbLogSearch").Text = "entry";
                // The search is run through the form's own method after setting the source and the
                // text. It is run again after changing the page.
                Call(form, "LoadDataToGridView");
                DataGridView grid = Ctl<DataGridView>(form, "gridLogs");
                counts.Add(grid.Rows.Count);
                Ctl<NumericUpDown>(form, "nbCurrentPage").Value = 2;
                Call(form, "LoadDataToGridView");
                counts.Add(grid.Rows.Count);

                // A double-click on the first row opens DetailLog, which is recorded with its
                // message.
                Call(form, "gridLogs_CellMouseDoubleClick", null, new DataGridViewCellMouseEventArgs(0, 0, 0, 0, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0)));
                grid.Rows[0].Cells["Message"].Selected = true;
                // Deleting the selected entry is refused with the licence warning, so all 36
                // entries remain.
                Call(form, "DeletedItemSelected");
                // Export opens a save dialog. The answer finds it by its Save button, types the
                // path into its editable combo box and saves.
                Call(form, "OnExport", null, EventArgs.Empty);
            }, form =>
            {
                Button save = All(form).OfType<Button>().FirstOrDefault(b => b.Text == "Save");
                if (save == null)
                    return false;
                // The answer returns false for any form without a Save button, so the DetailLog
                // and the licence warning get the default answer.
                All(form).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = export;
                save.PerformClick();
                return true;
            });

            // "All" is mapped to the empty string so it sorts first, and the sources follow in
            // alphabetical order.
            Assert.Equal(new[] { "All", "Agent", "Other" }, sources.OrderBy(s => s == "All" ? "" : s));
            Assert.Equal(new[] { 30, 5 }, counts);
            // Three dialogs are recorded: the detail, the warning and the save dialog. Only the
            // first two are checked by content.
            Assert.Equal(3, shown.Count);
            Assert.StartsWith("DetailLog:", shown[0]);
            Assert.Equal("MessageLicense:" + Esc(KMResource.WarningLicenseValid), shown[1]);
            Assert.Equal(36, new LogService().GetLogs(string.Empty, string.Empty).Count);
            string[] lines = File.ReadAllLines(export);
            // The export writes every match of the search, not only the shown page. That is 35
            // tab-separated lines.
            Assert.Equal(35, lines.Length);
            Assert.All(lines, l => Assert.Contains("\t Agent \t Informational \t entry ", l));
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Runs body on an STA thread of its own. Each modal form that shows is recorded (a message
        /// box by its text, another form as "Type:caption", a MessageLicense and a DetailLog by their
        /// message) and answered: by answer if it returns true, else a message box by Yes or OK and
        /// another form by closing it. main, if given, is called once with a visible DalroFenKM
        /// after its start. Returns the records in order; rethrows what body threw.
        /// </summary>
        private static List<string> OnUi(Action body, Func<Form, bool> answer = null, Action<Form> main = null)
        {
            // The records are written on the UI thread and read here only after Join, which makes
            // them visible to this thread.
            var shown = new List<string>();
            Exception error = null;
            var thread = new Thread(() =>
            {
                var acted = new HashSet<Form>();
                bool mainDone = false;
                // This timer ticks only while the thread pumps messages: inside a modal loop, the
                // console's Main, or Pump's DoEvents. A body that never enters one gets no
                // answers.
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    // Closed or hidden forms are removed from the set, so a dialog shown again is
                    // recorded and answered again.
                    acted.RemoveWhere(f => f.IsDisposed || !f.Visible);
                    // Only this thread's forms (a failed test may leave others behind).
                    Form[] open = Application.OpenForms.Cast<Form>().Where(f => !f.InvokeRequired).ToArray();
                    // The last visible modal form not yet answered is chosen, which is the
                    // innermost one when dialogs are nested.
                    Form modal = open.LastOrDefault(f => f.Modal && f.Visible && !acted.Contains(f));
                    if (modal != null)
                    {
                        acted.Add(modal);
                        shown.Add(Describe(modal));
                        // The answer runs from the message loop on a later tick and not inside
                        // this one. A dialog it opens is then found by a later tick.
                        Later(() => Answer(modal, answer));
                        // While a modal is pending, main is not called.
                        return;
                    }
                    Form km = open.FirstOrDefault(f => f is DalroFenKM && f.Visible);
                    // main runs only once, after someone is logged in and no modal form is open,
                    // so it sees the main window ready for use.
                    if (main != null && !mainDone && km != null && !open.Any(f => f.Modal) && KMContext.Current.CurrentUser != null)
                    {
                        mainDone = true;
                        Later(() => main(km));
                    }
                };
                timer.Start();
                try
                {
                    body();
                }
                catch (TargetInvocationException ex)
                {
                    error = ex.InnerException;
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                // The timer is disposed on its own thread once the body ends.
                timer.Dispose();
            });
            // WinForms dialogs need an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // A body stuck in a loop nothing answers fails here after 90 s.
            Assert.True(thread.Join(TimeSpan.FromSeconds(90)), "the console did not finish");
            if (error != null)
                throw new Exception("The console threw: " + error.Message, error);
            return shown;
        }

        /// <summary>
        /// Runs the action from the thread's message loop, as a click would run (BeginInvoke would
        /// run it inside a copy of the execution context, which drops the principal a login sets).
        /// </summary>
        private static void Later(Action action)
        {
            // A 1 ms timer that runs once. It is disposed before the action, so a modal loop
            // inside the action does not tick it again.
            var once = new System.Windows.Forms.Timer { Interval = 1 };
            once.Tick += (s, e) =>
            {
                once.Dispose();
                action();
            };
            once.Start();
        }

        private static void Answer(Form modal, Func<Form, bool> answer)
        {
            // A form closed between the tick and this call is skipped. The test's answer gets the
            // first chance, and returning true means the form was handled.
            if (modal.IsDisposed || (answer != null && answer(modal)))
                return;
            // Yes is preferred over OK, so confirmations are accepted.
            Button button = All(modal).OfType<Button>().FirstOrDefault(b => b.Text == "Yes")
                            ?? All(modal).OfType<Button>().FirstOrDefault(b => b.Text == "OK");
            // A button is clicked only on the message box form itself. Any other form is closed,
            // which gives a modal dialog the Cancel result.
            if (button != null && modal.GetType().Name == "MessageBoxForm")
                button.PerformClick();
            else
                modal.Close();
        }

        private static string Describe(Form form)
        {
            // The message box form keeps its text in a private field, which is read by name. Any
            // form without that field falls through to the checks below.
            FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            if (text != null)
                return (string)text.GetValue(form);
            if (form is MessageLicense)
                return "MessageLicense:" + Ctl<Label>(form, "lblMessage").Text;
            if (form is DetailLog)
                return "DetailLog:" + Ctl<TextBox>(form, "txtMessage").Text;
            return form.GetType().Name + ":" + form.Text;
        }

        /// <summary>
        /// Where the console's background work (AsyncOperation, BackgroundWorker) posts its results
        /// for the UI thread. In the console that is the one UI thread; Mono's WinForms context
        /// posts to the first thread that used it, which in a test run is another test's thread, so
        /// a test installs this queue on its own thread before it starts such work.
        /// </summary>
        private sealed class Posts : SynchronizationContext
        {
            /// <summary>
            /// Callbacks posted from any thread wait here until Run drains them on the UI thread.
            /// Send is not overridden, so a Send runs at once on the calling thread.
            /// </summary>
            private readonly Queue<KeyValuePair<SendOrPostCallback, object>> _queue = new Queue<KeyValuePair<SendOrPostCallback, object>>();

            public static void Here()
            {
                // A new instance is installed each time, and whatever was queued in the previous
                // one is left behind.
                SetSynchronizationContext(new Posts());
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                // The lock is needed because workers post from other threads while Run dequeues.
                lock (_queue)
                    _queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));
            }

            public static void Run(SynchronizationContext context)
            {
                // A context that is not a Posts gives null, and Run then does nothing.
                var posts = context as Posts;
                while (posts != null)
                {
                    KeyValuePair<SendOrPostCallback, object> next;
                    lock (posts._queue)
                    {
                        if (posts._queue.Count == 0)
                            return;
                        next = posts._queue.Dequeue();
                    }
                    // The callback runs outside the lock, so it may post again. This loop picks
                    // that post up before it returns.
                    next.Key(next.Value);
                }
            }
        }

        /// <summary>
        /// Lets the thread's messages and posted results run until done holds (at most 30 s).
        /// </summary>
        private static void Pump(Func<bool> done)
        {
            // The context is captured once, so the queue is still drained if a handler on this
            // thread installs another context.
            SynchronizationContext posts = SynchronizationContext.Current;
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!done() && DateTime.Now < end)
            {
                Posts.Run(posts);
                // DoEvents lets OnUi's timer tick and the controls' messages run, so dialogs
                // raised during the wait are answered.
                Application.DoEvents();
                // The short sleep keeps the loop from spinning at full speed while the work runs
                // on other threads.
                Thread.Sleep(20);
            }
            // The condition is checked once more after the deadline, so a timeout fails with
            // "timed out".
            Assert.True(done(), "timed out");
        }

        /// <summary>
        /// Logs the admin in through the console's login dialog, on the current UI thread.
        /// </summary>
        private static void LogIn(DalroFenKM km, string user, string password)
        {
            // The login form is built on the main form's own admin service and is never shown. Its
            // OK handler is called directly.
            var login = new LoginForm(km.AdminService, km);
            Ctl<TextBox>(login, "txtUserName").Text = user;
            Ctl<TextBox>(login, "txtPassword").Text = password;
            Call(login, "btnOK_Click", null, EventArgs.Empty);
            Assert.Equal(user, KMContext.Current.CurrentUser.Name);
            // EnableForm is called through reflection on the main form with true.
            Call(km, "EnableForm", true);
        }

        /// <summary>
        /// As DalroFenKM's Load sets it up: the agent at 127.0.0.1:5194, topo.xml in the install folder.
        /// </summary>
        private void SetTopology(DalroFenKM km)
        {
            km.Topology = new Topology { FilePath = Path.Combine(_root, "topo.xml"), SPMasterIP = "127.0.0.1", Port = 5194 };
            // The private completion handler is bound to this main form through reflection, as
            // Load would bind it.
            MethodInfo completed = typeof(DalroFenKM).GetMethod("OnLoadTopologyCompleted", BindingFlags.Instance | BindingFlags.NonPublic);
            km.Topology.LoadTopologyCompleted += (System.ComponentModel.AsyncCompletedEventHandler)Delegate.CreateDelegate(typeof(System.ComponentModel.AsyncCompletedEventHandler), km, completed);
        }

        /// <summary>
        /// The agent's topology as the console keeps it (full: with libraries and lists).
        /// </summary>
        private void WriteTopology(bool full)
        {
            // A short-lived agent of its own. It is stopped in finally before the test starts its
            // own agent on the same port.
            var agent = new SSLComm();
            try
            {
                var topology = new Topology { FilePath = Path.Combine(_root, "topo.xml"), SPMasterIP = "127.0.0.1", Port = 5194 };
                var done = new ManualResetEvent(false);
                // The completion is only awaited, for up to 30 s. Any error it carries is not
                // checked.
                topology.LoadTopologyCompleted += (s, e) => done.Set();
                topology.LoadTopology(full);
                Assert.True(done.WaitOne(TimeSpan.FromSeconds(30)));
            }
            finally
            {
                agent.Stop();
            }
        }

        /// <summary>
        /// A MEK made as the console's first start makes it; returns its registry text.
        /// </summary>
        private static string MakeMek()
        {
            // GenAesKey.AesKey gives a key object. A fresh key and IV are generated and written
            // through MekRegUtils, which must report success.
            var aes = console::VelsaLin.Util.GenAesKey.AesKey();
            aes.GenerateKey();
            aes.GenerateIV();
            Assert.True(MekRegUtils.mekRegWrite(aes.Key, aes.IV));
            // The decrypted registry text is returned, for comparison after a backup and restore.
            return EncryptDecryptMekCng.DecryptStringAESCng(CPRegistry.MekKey);
        }

        private static void AddAdmins()
        {
            // Three administrators named a, b and c with passwords pa, pb and pc. The backup and
            // restore tests select and type these.
            var admins = new KMAdminService();
            admins.Insert("a", "pa", "first");
            admins.Insert("b", "pb", "second");
            admins.Insert("c", "pc", "third");
        }

        private static string Esc(string text)
        {
            // Expected texts go through the same conversion that the console applies before
            // showing them.
            return DalroFen.Utils.Extension.StringExtension.Convert2EscapeCharacter(text);
        }

        private static T Ctl<T>(object form, string name)
        {
            // The field's value is cast to T, so a wrong type throws an InvalidCastException.
            return (T)Get(form, name);
        }

        private static object Get(object target, string name)
        {
            // Each base type is searched in turn, because GetField with NonPublic does not return
            // private fields declared on a base class.
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null)
                    return field.GetValue(target);
            }
            // A name found on no type in the chain throws, naming the form's type and the field.
            throw new MissingFieldException(target.GetType().Name, name);
        }

        private static object Call(object target, string name, params object[] args)
        {
            // A handler is called as "sender, args". For example, Call(form, "OnSave", null,
            // EventArgs.Empty) passes a null sender, and a call with no arguments passes an empty
            // array.
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                // A name with more than one overload makes GetMethod throw an
                // AmbiguousMatchException rather than pick one.
                MethodInfo method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (method != null)
                    return method.Invoke(target, args);
            }
            throw new MissingMethodException(target.GetType().Name, name);
        }

        /// <summary>
        /// Walks the controls depth first, each parent before its children, so buttons and combo
        /// boxes inside panels are found.
        /// </summary>
        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control inner in All(child))
                    yield return inner;
            }
        }

        #endregion
    }
}
