/*
 * Runs the console's main window, which sits on KMConsoleFormBase services such as PolicyService,
 * LogService, AdminService and SPContactService. On load it makes sure a master key and IV are
 * stored in the registry, then forces a login. Next it makes sure a server contact exists,
 * registering with the server and storing its license data. Last it builds a Topology tied to
 * topo.xml. Choosing a tab rebuilds a fresh management form inside that tab. A 10-second timer
 * re-requests the license, refreshes the Control Panel labels from the license fields and
 * topo.xml, and can warn about an invalid license while logged in. The remaining buttons open
 * modal dialogs.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using VelsaLin.Util;

using DalroFen.Utils.Log;
using DalroFen.Utils.Resources;
using VelsaLin.Security;
using Security.Cryptography;

namespace VelsaLin
{
    using DalroFen;
    using DalroFen.Utils;
    using DalroFen.Utils.CPEncryptionFiles;
    using DalroFen.Utils.Extension;
    using DalroFen.Utils.MEK;
    using DalroFen.Utils.SecureComm;
    using DalroFen.Utils.XmlRepositories.Domains;
    using VelsaLin.Model;
    using System.Xml.Linq;

    public partial class DalroFenKM : KMConsoleFormBase
    {
        /// <summary>
        /// Created in DalroFenKM_Load, which also subscribes OnLoadTopologyCompleted; OnGetNewTopo
        /// calls LoadTopology on it, so it must be set before that button is used.
        /// </summary>
        public Topology Topology { get; set; }

        /// <summary>
        /// Set to true in DalroFenKM_Load after login and contact setup, and set to false by
        /// OnLogout; timer1_Tick only shows the license warning while it is true.
        /// </summary>
        public bool _loggedIn = false;

        /// <summary>
        /// Re-entry guard for the license warning in timer1_Tick. Modal boxes keep the message loop
        /// running, so further ticks can arrive while one warning is still open.
        /// </summary>
        public bool isShowMessageValid;

        /// <summary>
        /// When false, tabMain_Selecting cancels every tab change and asks the user to save first.
        /// It is public, so forms handed this window can set it.
        /// </summary>
        public bool enableSelectTab = true;
        private string installPath = CPRegistry.InstalledDirPath;

        /// <summary>
        /// Sets up the designer controls, then puts a policy form on the tab selected at start,
        /// which is index 0, the Key Management tab.
        /// </summary>
        public DalroFenKM()
        {
            this.InitializeComponent();

            // This parameterless form is kept as a fallback when building it with PolicyService
            // throws.
            var policyManagementForm = new PolicyManagementForm();
            policyManagementForm.Dock = DockStyle.Fill;
            try
            {
                policyManagementForm = new PolicyManagementForm(
                    this.PolicyService, this);
            }
            catch (Exception)
            {
            }

            // Clears the tab first so it holds only the one policy form.
            this.RemoveControlsOnSelectedTab();
            this.tabMain.SelectedTab.Controls.Add(policyManagementForm);
        }

        private void AddAdminButton_Click(object sender, EventArgs e)
        {
            FileLog.WriteDebug(
                DebugLocation.KMConsole,
                KMResource.ProductName + ":AddAdminButton_Click",
                "BEGIN");

            // Modal and topmost, so the console is blocked until the create-login dialog closes.
            var dialog = new CreateLoginForm();
            dialog.TopMost = true;
            dialog.ShowDialog();

            FileLog.WriteDebug(
                DebugLocation.KMConsole,
                KMResource.ProductName + ":AddAdminButton_Click",
                "END");
        }
        /// <summary>
        /// Runs in this order: master key check, login, contact setup, then topology. The order
        /// matters because ValidateSPAddress logs the current user's name, so a user must be logged
        /// in before GetSPInstall runs.
        /// </summary>
        private void DalroFenKM_Load(object sender, EventArgs e)
        {
            FileLog.WriteDebug(
                DebugLocation.KMConsole,
                KMResource.ProductName + ":DalroFenKM_Load",
                "BEGIN");

            const string strVersion = "1.8.0.44";

            this.Text = this.Text + " " + strVersion;

            FileLog.WriteDebug(
                DebugLocation.KMConsole,
                KMResource.ProductName + ":DalroFenKM_Load",
                "*** " + strVersion + " ***");

            // The registry read returns the stored key at index 0 and the IV at index 1, both
            // converted to text.
            var regData = MekRegUtils.mekRegRead();
            string regKey = regData.GetValue(0).ToString();
            string regIv = regData.GetValue(1).ToString();
            AesCngProvider myAes;
            byte[] mek;
            byte[] iv;
            bool success;
            // A new key and IV are generated only when either stored value is empty; an existing
            // pair is never replaced here.
            if ((regKey == "") || (regIv == ""))
            {
                myAes = GenAesKey.AesKey();
                myAes.GenerateKey();
                myAes.GenerateIV();
                mek = myAes.Key;
                iv = myAes.IV;
                // The result of the registry write picks the log entry: an informational entry on
                // success, or a message box plus an error-severity entry on failure.
                success = MekRegUtils.mekRegWrite(mek, iv);
                if (success)
                {
                    this.LogService.Insert(KMResource.ProductName,
                    "Application", KMResource.ConsoleName, Severity.Informational.ToString(),
                    System.DateTime.Now, "Master Encryption Key created and written to the registry.");
                }
                else
                {
                    MessageBox.Show("We can't write the Master Encryption Key to the registry.\nPlease make sure" +
                         " that you can read/write to the DalroFen registry key.\nProbably, it's cause our " +
                         "console doesn't run properly");
                    this.LogService.Insert(KMResource.ProductName,
                        "Application", KMResource.ConsoleName, Severity.One.ToString(),
                        System.DateTime.Now, "Error: Master Encryption Key was generated but not written to the registry.");
                }
            }

            // A null sender tells OnLogin this is the first login at start-up.
            this.OnLogin(null, null);

            this.GetSPInstall();
            this._loggedIn = true;

            // Both the first contact and the topology depend on at least one registered contact;
            // with none, load stops with an exception.
            SPContact spContact = this.SPContactService.GetTheFirstSPContact();
            if (spContact == null)
            {
                throw new Exception("There isn't any web font end registered.");
            }

            try
            {

                // Uses the same topo.xml path that timer1_Tick reads to fill the farm WFE count.
                this.Topology = new Topology
                                    {
                                        FilePath = CPRegistry.InstalledDirPath + "topo.xml",
                                        SPMasterIP = spContact.Address,
                                        Port = spContact.Port
                                    };

                // The handler turns the Get Topology button back on when loading finishes. Any
                // failure while building the topology is swallowed, which leaves Topology null.
                this.Topology.LoadTopologyCompleted += OnLoadTopologyCompleted;
            }

            catch
            {
            }

            FileLog.WriteDebug(
                DebugLocation.KMConsole,
                KMResource.ProductName + ":DalroFenKM_Load",
                "END");
        }

        private void DeleteAdminButton_Click(object sender, EventArgs e)
        {
            FileLog.WriteDebug(
                DebugLocation.KMConsole,
                KMResource.ProductName + ":DeleteAdminButton_Click",
                "BEGIN");

            var dialog = new DeleteLoginForm();
            dialog.TopMost = true;
            dialog.ShowDialog();

            FileLog.WriteDebug(
                DebugLocation.KMConsole,
                KMResource.ProductName + ":DeleteAdminButton_Click",
                "END");
        }

        /// <summary>
        /// Turns the admin buttons, the Logout button and the tabs on or off together; Login always
        /// takes the opposite state. The greeting is shown whenever KMContext has a current user,
        /// whatever the value of enable.
        /// </summary>
        private void EnableForm(bool enable)
        {
            AddAdminButton.Enabled = enable;
            DeleteAdminButton.Enabled = enable;

            btnLogout.Enabled = enable;
            btnLogin.Enabled = !enable;

            tabMain.Enabled = enable;

            if (!enable)
            {
                // Moves back to the first tab (Key Management) when the form is disabled.
                tabMain.SelectedIndex = 0;
            }

            if (KMContext.Current.CurrentUser != null)
            {
                // Cuts the name to 10 characters for the banner label, so "Administrator01" shows
                // as "Welcome, Administra".
                var username = KMContext.Current.CurrentUser.Name;
                if (username.Length > 10)
                        username = username.Substring(0,10);
                this.lblCurrentUname.Text = "Welcome, " + username;
            }
            else
            {
                this.lblCurrentUname.Text = "Please login.";
            }
           
        }

        /// <summary>
        /// Does anything only when no contact is stored. It then keeps showing the address dialog
        /// until an address passes ValidateSPAddress or the user stops confirming.
        /// </summary>
        private void GetSPInstall()
        {
            string theSPInstall = string.Empty;

            FileLog.WriteDebug(
                DebugLocation.KMConsole,
                KMResource.ProductName + ":GetSPInstall",
                "BEGIN");

            FileLog.WriteDebug(
                DebugLocation.KMConsole,
                KMResource.ProductName + ":GetSPInstall",
                "theSPInstall = " + theSPInstall);

            if (!this.SPContactService.ExistAnySPContact())
            {
                var spDiag = new AddSPAddressDialog();
                spDiag.TopMost = true;
                spDiag.ShowDialog();

                // _OK is cleared before each check, so the loop ends after a successful insert. It
                // runs again only when the re-shown dialog sets _OK once more.
                while (spDiag._OK)
                {
                    FileLog.WriteDebug(
                    DebugLocation.KMConsole,
                    KMResource.ProductName + ":GetSPInstall",
                    "spDiag._OK = " + spDiag._OK);

                    spDiag._OK = false;
                    // The port is parsed again when inserting, so it must hold only digits.
                    // ValidateSPAddress already returns false for a port that fails to parse.
                    if (this.ValidateSPAddress(spDiag._address, spDiag._port))
                    {
                        this.SPContactService.Insert(spDiag._address, int.Parse(spDiag._port));
                    }
                    else
                    {
                        // A failed check re-opens the same dialog instance, so its fields still
                        // hold the previous entry.
                        spDiag.ShowDialog();
                    }
                }

                // On cancel the main window is closed.
                if (spDiag._Cancel)
                {
                    this.Close();
                }

                spDiag.Close();
                spDiag.Dispose();
            }

            FileLog.WriteDebug(
                DebugLocation.KMConsole,
                KMResource.ProductName + ":GetSPInstall",
                "END");
        }

        /// <summary>
        /// Shows the login dialog once, then again while there is no current user, fewer than 3
        /// attempts have been made and login.status stays true. Without an authenticated user the
        /// process exits with code -1; otherwise the form is turned on.
        /// </summary>
        private void OnLogin(object sender, EventArgs e)
        {
            var login = new LoginForm(this.AdminService, this);
            login.TopMost = true;
            if (sender == null)
            {
                login.isFirst = true;
            }
            else
            {
                login.isFirst = false;
            }
            
            // When the dialog reports it is not valid, the window is closed and the dialog is not
            // shown, but the retry loop and the user check below still run.
            if (!login.Valid)
            {
                this.Close();
            }
            else
            {
                login.ShowDialog();
            }

            while ((KMContext.Current.CurrentUser == null) && (login.Attempts < 3) && login.status)
            {
                login.ShowDialog();
            }

            // A user who is present but not authenticated also ends the process, just like no user
            // at all.
            if (KMContext.Current.CurrentUser != null)
            {
                if (KMContext.Current.CurrentUser.IsAuthenticated)
                {
                    this.EnableForm(true);
                }
                else
                {
                    Environment.Exit(-1);
                }
            }
            else
            {
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Detaches the current principal, so EnableForm finds no user and shows "Please login.",
        /// locks the tabs and admin buttons, and turns Login back on.
        /// </summary>
        private void OnLogout(object sender, EventArgs e)
        {
            CustomPrincipal.Detach();
            this.EnableForm(false);

            this._loggedIn = false;
        }

        private void OnWindowsSecurityClick(object sender, EventArgs e)
        {
            var dialog = new WindowsSecurityManagement();
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.ShowDialog();
        }

        /// <summary>
        ///    Removed all controls on the selected tab control
        /// </summary>
        private void RemoveControlsOnSelectedTab()
        {
            // Removes from the last index down to 0, so each RemoveAt leaves the lower indexes
            // valid.
            if (this.tabMain.SelectedTab.Controls.Count > 0)
            {
                for (int i = this.tabMain.SelectedTab.Controls.Count - 1; i >= 0; i--)
                {
                    this.tabMain.SelectedTab.Controls.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Needed because the tab control uses OwnerDrawFixed; each tab caption is drawn here by
        /// hand.
        /// </summary>
        private void tabMain_DrawItem(object sender, DrawItemEventArgs e)
        {
            Graphics g = e.Graphics;
            Brush foreBrush;
            TabPage tab = this.tabMain.TabPages[e.Index];

            Rectangle tabRect = this.tabMain.GetTabRect(e.Index);
            // Selected tabs get dark blue text on light steel blue; every other tab gets gray text
            // on light gray.
            if (e.State == DrawItemState.Selected)
            {
                foreBrush = new SolidBrush(System.Drawing.Color.DarkBlue);
                g.FillRectangle(System.Drawing.Brushes.LightSteelBlue, e.Bounds);
            }
            else
            {
                foreBrush = new SolidBrush(System.Drawing.Color.Gray);
                g.FillRectangle(System.Drawing.Brushes.LightGray, e.Bounds);
            }

            var newFont = new Font(
                "Microsoft Sans Serif",
                10F,
                FontStyle.Bold,
                GraphicsUnit.Pixel);

            var sf = new StringFormat();
            sf.Alignment = StringAlignment.Center;
            sf.LineAlignment = StringAlignment.Center;
            // The text is centered in the rectangle from GetTabRect, not in e.Bounds.
            g.DrawString(tab.Text, newFont, foreBrush, tabRect, new StringFormat(sf));
            // Resets the wait cursor that tabMain_SelectedIndexChanged sets, since changing the
            // tab causes a redraw.
            Cursor.Current = Cursors.Default;
        }
        /// <summary>
        /// Builds a new management form each time a tab is chosen and swaps it in, so a tab never
        /// keeps state from an earlier visit. It switches on the tab's Name, so renaming a tab page
        /// in the designer stops its form from loading.
        /// </summary>
        private void tabMain_SelectedIndexChanged(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            switch (this.tabMain.SelectedTab.Name)
            {
                // The Control Panel keeps its designer panel; nothing is rebuilt.
                case "tabDashboard":
                    break;
                case "tabKeys":
                    var policyManagement = new PolicyManagementForm(this.PolicyService, this);
                    policyManagement.Dock = DockStyle.Fill;
                    this.RemoveControlsOnSelectedTab();
                    this.tabMain.SelectedTab.Controls.Add(policyManagement);
                    break;

                case "tabACL":
                    var aclManagement = new ACLManagementForm(this.AccessListService, this);
                    aclManagement.Dock = DockStyle.Fill;
                    this.RemoveControlsOnSelectedTab();
                    this.tabMain.SelectedTab.Controls.Add(aclManagement);
                    break;

                case "tabPortals":
                    
                    var portalManagement = new PortalManagementForm(this.AccessListService, this.KeyService, this.LogService, this.PolicyService, this.PortalService, this.TopoService, this);
                    portalManagement.Dock = DockStyle.Fill;
                    this.RemoveControlsOnSelectedTab();
                    this.tabMain.SelectedTab.Controls.Add(portalManagement);
                    break;

                case "tabLogs":
                    var logManagement = new LogManagementForm(this.LogService, this);
                    logManagement.Dock = DockStyle.Fill;
                    this.RemoveControlsOnSelectedTab();
                    this.tabMain.SelectedTab.Controls.Add(logManagement);
                    break;
            }
        }

        /// <summary>
        /// Runs before SelectedIndexChanged, so a cancelled change never rebuilds the target tab.
        /// </summary>
        private void tabMain_Selecting(object sender, TabControlCancelEventArgs e)
        {
            if (!this.enableSelectTab)
            {
                MessageBox.Show("Please save your changes before navigating away from this section.");
                e.Cancel = true;
            }
        }

        /// <summary>
        ///   Validate SharePoint server installed and connect active
        /// </summary>
        /// <param name="address"> Address of the SharePoint server </param>
        /// <param name="port"> Port of the SharePoint server </param>
        /// <returns> Return true if connect successfully, otherwise return false </returns>
        private bool ValidateSPAddress(string address, string port)
        {
            FileLog.WriteDebug(
                DebugLocation.KMConsole,
                KMResource.ProductName + ":validateSPAddress",
                "BEGIN");

            bool success = false;
            string licenseData = null;
            var command = new CPMessage();

            try
            {
                // Throws FormatException when the port is not a number; the catch below logs it
                // and the method returns false.
                var client = new DalroFenClient(address, int.Parse(port));

                command.Command = CPCommand.RegisterKM;
                string sb = client.WriteTo(command.Serialize2String<CPMessage>());
                FileLog.WriteDebug(
              DebugLocation.KMConsole,
              KMResource.ProductName + ":c",
              "sb = " + sb);

                if (!string.IsNullOrEmpty(sb))
                {
                    // Either of these two reply texts counts as a successful registration.
                    if (sb.Contains("Who the heck are you") || sb.Contains("you are now registered as the KM"))
                    {
                        success = true;
                        this.LogService.Insert(KMResource.ProductName,
                           "Application", KMResource.ConsoleName, Severity.Two.ToString(),
                           DateTime.Now, "User: " + KMContext.Current.CurrentUser.Name
                                                    + " " + "\t Request: Registered" + " \t Object: '" + address + ":" + port + "'");

                        // The license request goes out on a second, newly created client rather
                        // than the one used to register.
                        client = new DalroFenClient(address, int.Parse(port));

                        command = new CPMessage();
                        command.Command = CPCommand.RequestLicense;
                        licenseData = client.WriteTo(command.Serialize2String<CPMessage>());
                        if (!string.IsNullOrEmpty(licenseData))
                        {
                            FileLog.WriteDebug(
                        DebugLocation.KMConsole,
                        KMResource.ProductName + ":validateSPAddress",
                        "licenseData = " + licenseData);

                            // Non-empty license text is wrapped in a CPLicense and passed to
                            // Serialize; an empty reply leaves any stored license as it was.
                            var license = new CPLicense { Data = licenseData };
                            license.Serialize();
                        }
                    }

                    else if (sb == CPCommand.InvalidLicense.ToString())
                    {
                        // A reply that exactly matches the InvalidLicense name shows the license
                        // message; success stays false.
                        FileLog.WriteDebug(
                          DebugLocation.KMConsole,
                          KMResource.ProductName + ":validateSPAddress",
                          CommonResource.LicenseInvalidMessage);
                        MessageBox.Show(CommonResource.LicenseInvalidMessage);
                    }

                    else if (sb == CPCommand.SPWasRegistered.ToString())
                    {
                        // A reply that exactly matches the SPWasRegistered name shows a notice;
                        // success stays false.
                        FileLog.WriteDebug(
                             DebugLocation.KMConsole,
                             KMResource.ProductName + ":validateSPAddress",
                             KMResource.KMExistInSP);

                        MessageBox.Show(KMResource.KMExistInSP);
                    }
                }
                else
                {
                    // An empty or null reply is treated as a failed connection.
                    FileLog.WriteDebug(
                         DebugLocation.KMConsole,
                         KMResource.ProductName + ":validateSPAddress",
                         "Unable to connect to the server. Please check the address you entered. If "
                         + "it is correct, check your firewall rules, or contact the " +
                         "server's administrator. Unable to Connect to Server");

                    MessageBox.Show(
                    "Unable to connect to the server. Please check the address you entered. If "
                    + "it is correct, check your firewall rules, or contact the server's administrator.",
                    "Unable to Connect to Server");
                }
                   
            }
            catch (Exception ex)
            {
                FileLog.WriteDebug(
                    DebugLocation.KMConsole,
                    KMResource.ProductName + ":validateSPAddress",
                    ex.Message);
            }

            FileLog.WriteDebug(
                DebugLocation.KMConsole,
                KMResource.ProductName + ":validateSPAddress",
                "END");

            return success;
        }

        private void BackupMek_Click_1(object sender, EventArgs e)
        {
            FileLog.WriteDebug(
               DebugLocation.KMConsole,
               KMResource.ProductName + ":BackupMek_Click",
               "BEGIN");

            // The backup dialog is given AdminService; the other backup and restore dialogs are
            // built without any service.
            var dialog = new BackupMek(this.AdminService) { TopMost = true };
            dialog.ShowDialog();

            FileLog.WriteDebug(
                DebugLocation.KMConsole,
                KMResource.ProductName + ":BackupMek_Click",
                "END");
        }

        /// <summary>
        /// Fires every 10000 ms (the designer sets Enabled to true). It first tries to fetch and
        /// store a fresh license, with any failure ignored. It then reads a CPLicense to fill the
        /// labels, and last it checks whether the license is valid.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            DalroFenClient client = null;

            var command = new CPMessage { Command = CPCommand.RequestLicense };
            string licenseData = null;

            try
            {
                // Asks SPContactService for the first contact twice, once for the address and once
                // for the port.
                client = new DalroFenClient(this.SPContactService.GetTheFirstSPContact().Address, this.SPContactService.GetTheFirstSPContact().Port);

                licenseData = client.WriteTo(command.Serialize2String<CPMessage>());

                if (!string.IsNullOrEmpty(licenseData))
                {
                    FileLog.WriteDebug(
                DebugLocation.KMConsole,
                KMResource.ProductName + ":validateSPAddress",
                "licenseData = " + licenseData);

                    var license = new CPLicense { Data = licenseData };
                    license.Serialize();
                }
            }
            catch
            {
            }

            // The labels are read from a new CPLicense object's Data, not from the reply text
            // above, so they still refresh when the request failed.
            var license1 = new CPLicense();
            // The text is split on '#': field 0 is the customer name, field 1 the license type,
            // field 3 the expiry, and field 5 (when present) the allowed WFE count.
            string[] raw = license1.Data.Split('#');
            // At least 5 fields are needed before any label changes; with fewer, the labels keep
            // their last text.
            if (raw.Length > 4)
            {
                this.lblLicenseType.Text = raw[1];
                this.lblCustomerName.Text = raw[0];


                // topo.xml is read once with the attribute "numberOfWFEs" and, if that fails, once
                // more with "NumberOfWFEs". If both fail, the label keeps its last value.
                bool tempException = false;
                try
                {
                    XDocument doc = XDocument.Load(CPRegistry.InstalledDirPath + "topo.xml");
                    XElement root = doc.Element("topo");
                    this.lblNumberOfWFEsInFarm.Text = root.Attribute("numberOfWFEs").Value;
                }
                catch
                {
                    tempException = true;
                }

                if (tempException)
                {
                    try
                    {
                        XDocument doc = XDocument.Load(CPRegistry.InstalledDirPath + "topo.xml");
                        XElement root = doc.Element("topo");
                        this.lblNumberOfWFEsInFarm.Text = root.Attribute("NumberOfWFEs").Value;
                    }
                    catch
                    {

                    }
                }

                // Exactly 5 fields means no WFE limit is present, so the label shows "Unlimited";
                // with 6 or more fields it shows field 5.
                if (raw.Length <= 5)
                {
                    this.lblNumberOfWFEs.Text = "Unlimited";
                }
                else
                {
                    this.lblNumberOfWFEs.Text = raw[5];
                }
                DateTime dtChk;
                try
                {
                    // Field 3 is first read as a tick count; if that conversion fails, it is
                    // parsed as date text. A value that fits neither throws from inside this timer
                    // handler.
                    dtChk = new DateTime(Convert.ToInt64(raw[3]));
                }
                catch
                {
                    dtChk = DateTime.Parse(raw[3]);
                }
                DateTime dtNow = DateTime.Now;
                // An expiry fewer than 50 calendar years ahead shows its long date; for example, 2
                // years ahead shows the date, while 60 years ahead shows "Perpetual".
                if (dtChk.Year - dtNow.Year < 50)
                {
                    try
                    {
                        this.lblLicenseExpiresOn.Text = new DateTime(Convert.ToInt64(raw[3])).ToLongDateString();
                    }
                    catch (Exception)
                    {

                        this.lblLicenseExpiresOn.Text = Convert.ToDateTime(raw[3]).ToLongDateString();
                    }
                }
                else
                {
                    this.lblLicenseExpiresOn.Text = "Perpetual";
                }

                // Failures while reading the agent address are ignored, so the label keeps its
                // last text.
                try
                {
                    lblAgentIPAddress.Text = SPContactService.GetTheFirstSPContact().Address;
                }
                catch { }
            }

            // The warning appears only when the license is invalid, the user is logged in and no
            // warning is already open.
            if (!license1.IsValid() && !this.isShowMessageValid && this._loggedIn)
            {
                this.isShowMessageValid = true;
                bool isException = false;
                try
                {
                    // This call only tests whether the admin data can be read; if it throws, the
                    // decrypt alert replaces the license dialog.
                    this.AdminService.GetAll();
                }
                catch (Exception)
                {

                    isException = true;
                    MessageBox.Show(StringExtension.Convert2EscapeCharacter(KMResource.AlertCannotDecryptXmlFile));
                }
                // The license dialog appears only when a master IP is stored in the registry.
                if (!string.IsNullOrEmpty(CPRegistry.MasterIp) && !isException)
                {
                    var msgLicense = new MessageLicense(StringExtension.Convert2EscapeCharacter(KMResource.AlertLincenseIsValid), KMResource.LinkContact);
                    msgLicense.ShowDialog();
                    
                }
                // Clearing the guard lets the next tick warn again, so the warning can repeat
                // every 10 seconds while the license stays invalid.
                this.isShowMessageValid = false;
            }
        }

        private void RestoreMek_Click_1(object sender, EventArgs e)
        {
            FileLog.WriteDebug(
                DebugLocation.KMConsole,
                KMResource.ProductName + ":RestoreMek_Click",
                "BEGIN");
            var screen = new RestoreMEK() {TopMost = true};
            screen.ShowDialog();

            FileLog.WriteDebug(
                DebugLocation.KMConsole,
                KMResource.ProductName + ":RestoreMek_Click",
                "END");
        }

        private void BackUpKeys_Click(object sender, EventArgs e)
        {
            FileLog.WriteDebug(
                DebugLocation.KMConsole,
                KMResource.ProductName + ":BackupKeys_Click",
                "BEGIN");
            var screen = new BackupKeys() {TopMost = true};
            screen.ShowDialog();

            FileLog.WriteDebug(
                DebugLocation.KMConsole,
                KMResource.ProductName + ":BackupKeys_Click",
                "END");
        }

        private void RestoreKeys_Click(object sender, EventArgs e)
        {
            FileLog.WriteDebug(
                DebugLocation.KMConsole,
                KMResource.ProductName + ":RestoreKeys_Click",
                "BEGIN");
            var screen = new RestoreKeys() {TopMost = true};
            screen.ShowDialog();

            FileLog.WriteDebug(
                DebugLocation.KMConsole,
                KMResource.ProductName + ":RestoreKeys_Click",
                "END");
        }

        /// <summary>
        /// Disables the button and changes its caption until OnLoadTopologyCompleted restores both.
        /// The check box decides whether the full topology is requested.
        /// </summary>
        private void OnGetNewTopo(object sender, EventArgs e)
        {
            this.btnGetNewTopo.Text = "Retrieving Topology";
            this.btnGetNewTopo.Enabled = false;

            this.Topology.LoadTopology(this.cbLoadFullTopo.Checked);
        }

        /// <summary>
        /// Puts back the caption and enabled state that OnGetNewTopo changed, whatever result the
        /// load reports.
        /// </summary>
        private void OnLoadTopologyCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            this.btnGetNewTopo.Text = "Get Topology";
            this.btnGetNewTopo.Enabled = true;
        }
    }
}
