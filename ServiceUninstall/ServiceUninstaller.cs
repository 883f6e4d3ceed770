/*
 * Stops the Windows service named in the common resources, waits until it has stopped, and then
 * uninstalls Lens from the web application found on port 80. It then asks the user to confirm.
 * Only on Yes does it clear the registry debug-mode flags and remove the .xml, .pfx, .txt and .tmp
 * files and every subdirectory from the install directory.
 */
using System;
using System.Windows.Forms;
using System.ServiceProcess;
using DalroFen.Utils.CPServer;
using System.IO;
using DalroFen.Utils;
using System.Drawing;
using DalroFen.Utils.Resources;
   

namespace ServiceUninstall
{
    class ServiceUninstaller
    {
        static void Main(string[] args)
        { 
            // Stop the service
            ServiceController sc = new ServiceController(CommonResource.SPServiceName);
            // Calling Stop on a service that is already stopped throws, so this check skips it.
            if (sc.Status != ServiceControllerStatus.Stopped)
            {
                sc.Stop();
                // With no timeout this blocks until the service reports Stopped, so the later
                // steps never run while it is still stopping.
                sc.WaitForStatus(ServiceControllerStatus.Stopped);
            }

            CPServerManager serverManager = new CPServerManager();

            // Uninstall Lens
            serverManager.UninstallLens(serverManager.GetWebApplicationByPort("80"));

            // Show confirmation dialog
            Form owner = new Form();
            // The 1x1 form exists only to own the message box, and TopMost keeps the dialog above
            // other windows.
            owner.Size = new Size(1, 1);
            owner.StartPosition = FormStartPosition.Manual;
            Rectangle rectangle = SystemInformation.VirtualScreen;
            owner.Location = new Point(rectangle.Bottom + 10, rectangle.Right + 10);
            owner.Show();
            owner.Focus();
            owner.BringToFront();
            owner.TopMost = true;
            // Button2 makes No the default, so pressing Enter keeps the files.
            DialogResult result = MessageBox.Show(owner, SPResource.UninstallConfirmationMessage, "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (result == DialogResult.Yes)
            {
                // Remove Dependency Files
                String folder = CPRegistry.InstalledDirPath;
                CPRegistry.IsAgentServiceDebugMode = false;
                CPRegistry.IsCommonDebugMode = false;
                CPRegistry.IsConsoleDebugMode = false;
                CPRegistry.IsConsoleServiceDebugMode = false;
                CPRegistry.IsLensDebugMode = false;
                 
                foreach (string file in Directory.GetFiles(folder))
                {
                    // Lowercasing makes the extension match case-insensitive. Only top-level files
                    // are checked, and files with any other extension are kept.
                    if (file.ToLower().EndsWith(".xml") ||
                        file.ToLower().EndsWith(".pfx") ||
                        file.ToLower().EndsWith(".txt") ||
                        file.ToLower().EndsWith(".tmp"))
                        File.Delete(file);

                }
                
                foreach (string directory in Directory.GetDirectories(folder))
                {
                    // The recursive flag removes each subdirectory together with all of its
                    // contents.
                    Directory.Delete(directory, true);
                }
            }
        }
    }
}
