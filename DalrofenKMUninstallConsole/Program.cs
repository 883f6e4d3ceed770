/*
 * Asks the user to confirm uninstalling and, only on Yes, switches off the debug-mode flags held
 * in CPRegistry, deletes matching files in the installed directory's top level and removes all of
 * its subdirectories.
 */
using System;
using System.IO;
using System.Windows.Forms;
using DalroFen.Utils;
using DalroFen.Utils.Resources;

namespace Dalrofen.KMUninstallConsole
{
    public class Program
    {
        static void Main(string[] args)
        {
            // A 1x1 topmost form is shown and used as the message box owner so the dialog can
            // appear in front of other windows.
            Form form = new Form();
            form.Size = new System.Drawing.Size(1, 1);
            form.StartPosition = FormStartPosition.Manual;
            System.Drawing.Rectangle rect = SystemInformation.VirtualScreen;
            form.Location = new System.Drawing.Point(rect.Bottom + 10, rect.Right + 10);
            form.Show();
            form.Focus();
            form.BringToFront();
            form.TopMost = true;
            // Button2 makes No the default, so pressing Enter does nothing.
            DialogResult result = MessageBox.Show(form, KMResource.UninstallConfirmationMessage, "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (result == DialogResult.Yes)
            {
                string dirPath = CPRegistry.InstalledDirPath;
                CPRegistry.IsAgentServiceDebugMode = false;
                CPRegistry.IsCommonDebugMode = false;
                CPRegistry.IsConsoleDebugMode = false;
                CPRegistry.IsConsoleServiceDebugMode = false;
                CPRegistry.IsLensDebugMode = false;

                foreach (string file in Directory.GetFiles(dirPath))
                {
                    // Case-insensitive extension check; files with other extensions in the root
                    // stay.
                    if (file.ToLower().EndsWith(".xml") || file.ToLower().EndsWith(".pfx") || file.ToLower().EndsWith(".txt") || file.ToLower().EndsWith(".tmp"))
                        File.Delete(file);
                }
                // Each subdirectory is deleted recursively, with everything inside it.
                foreach (string dir in Directory.GetDirectories(dirPath))
                {
                    Directory.Delete(dir, true);
                }
            }
        }
    }
}
