/*
 * Starts the Windows Forms application only if the current Windows account can write to the
 * installation folder. Main reads the folder's access rules and looks for one that grants
 * WriteData to the user or to one of the user's groups. IsUserInGroup matches groups by
 * translating the user's group identities into account names. Where the platform cannot read
 * access rules, Main instead probes by creating and deleting a file. Each failed check shows a
 * message and clears proceed, so the main form does not run, and exceptions on the UI thread go to
 * a handler that shows a message and logs the exception.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using DalroFen.Utils;
using System.Threading;
using DalroFen.Utils.Log;
using System.DirectoryServices.ActiveDirectory;
using System.Security.AccessControl;
using System.Security.Principal;

namespace VelsaLin
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Cleared by each failed check, but later checks still run; if reading the rules
            // throws anything else, the catch and the null check both fire, so two messages
            // appear.
            bool proceed = true;
            AuthorizationRuleCollection rules = null;
            // Set only by a successful file probe; it stays false whenever the rules were read.
            bool writable = false;
            try
            {
                // Includes explicit and inherited rules, with identities given as account names so
                // they can be compared with WindowsIdentity names.
                rules = Directory.GetAccessControl(CPRegistry.InstalledDirPath).
                    GetAccessRules(true, true, typeof(NTAccount));
            }
            catch (PlatformNotSupportedException)
            {
                // Mono reads no Windows access rules: there the user may write to the folder when
                // he can create and delete a file in it.
                try
                {
                    // The random name is appended straight onto the folder path, so the probe only
                    // lands inside the folder when that path ends with a separator.
                    string probe = CPRegistry.InstalledDirPath + Path.GetRandomFileName();
                    File.Create(probe).Close();
                    File.Delete(probe);
                    writable = true;
                }
                catch
                {
                }
            }
            catch
            {
                MessageBox.Show("Your Windows account does not have read and write permissions to the Console installation folder.\nPlease contact your system administrator.");
                proceed = false;
            }
            // Reached when the rules could not be read and no probe succeeded.
            if (rules == null && !writable)
            {
                MessageBox.Show("Your Windows account does not have read and write permissions to the Console installation folder.\nPlease contact your system administrator.");
                proceed = false;
            }
            // Passes when any rule carries the WriteData bit and names either the user exactly or
            // a group the user belongs to.
            if (rules != null && rules.Cast<FileSystemAccessRule>().Any(s => ((s.FileSystemRights & FileSystemRights.WriteData) > 0)
                                      &&
                                      (s.IdentityReference.Value == WindowsIdentity.GetCurrent().Name
                                      || IsUserInGroup(s.IdentityReference.Value))) == false)
            {
                MessageBox.Show("Your Windows account does not have read and write permissions to the Console installation folder.\nPlease contact your system administrator.");
                proceed = false;
            }
            if (proceed)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Registered before Application.Run so that exceptions on the UI thread reach the
                // handler below.
                Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
                Application.Run(new DalroFenKM());
            }
        }

        private static bool IsUserInGroup(string groupName)
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            IdentityReferenceCollection irc = identity.Groups;
            foreach (IdentityReference ir in irc)
            {
                IdentityReference group = null;
                try
                {
                    // Translating a group's identity to an account name can throw; the catch then
                    // shows a message and ends the process with exit code 0.
                    group = ir.Translate(typeof(NTAccount));
                }
                catch
                {
                    MessageBox.Show(DalroFen.Utils.Resources.KMResource.NoDomainTrust, "Untrusted Server");
                    Environment.Exit(0);
                }
                // Case-insensitive comparison that returns on the first matching group.
                if (groupName.Equals(group.Value, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Handles All exceptions and logs them
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // The PIN case matches the whole message text exactly; any other message gets the
            // generic text, and every case is logged with its message and stack trace.
            if (e.Exception is ActiveDirectoryOperationException)
            {
                MessageBox.Show("The Console software cannot connect to Active Directory.\nPlease make sure this server belongs to an AD domain.\nFor further assistance, please contact your administrator.");
            }
            else if (e.Exception.Message == "Error: Gathering information to backup MEK gatherInfo() Error: cryptWadmin MasterPinIncorrect")
            {
                MessageBox.Show("The PIN you entered was invalid.", "Invalid PIN");
            }
            else
            {
                MessageBox.Show(String.Format("{0}\nPlease contact the admin for more information.", e.Exception.Message));
            }
            FileLog.WriteDebug(DebugLocation.KMConsole, e.Exception.Message);
            FileLog.WriteDebug(DebugLocation.KMConsole, e.Exception.StackTrace);
        }
    }
}
