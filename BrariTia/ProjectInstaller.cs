using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

using DalroFen.Utils;
using DalroFen.Utils.Resources;

namespace BrariTia
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
            //initilize recovery properites
            Committed += ProjectInstaller_Committed;
            serviceInstaller1.Description = KMResource.ServiceDescription;




        }

        public override void Install(IDictionary stateSaver)
        {
            try
            {
                base.Install(stateSaver);
            }
            catch (Exception ex)
            {
                writeDebug("Install", ex.ToString());
                throw;
            }
            string installedPath = Context.Parameters["TARGETDIR"].Replace("\\\\", "\\");
            CPRegistry.CreateDalroFenKey();
            CPRegistry.InstalledDirPath = installedPath;
        }

        public override void Uninstall(IDictionary savedState)
        {
            // Mono starts a program from a backslash path without its folder as the app base, and
            // reads a closing backslash in the arguments as an escape: name the folder natively.
            string installedDir = CPRegistry.InstalledDirPath.Replace('\\', Path.DirectorySeparatorChar);
            Process process = new Process();
            process.StartInfo.FileName = installedDir + "Encrypt Console Uninstall.exe";
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.Arguments = installedDir;
            process.Start();
            while (!process.HasExited)
            {
                Thread.Sleep(1000);
            }
            base.Uninstall(savedState);
        }

        /// <summary>
        /// Writes the debug.
        /// </summary>
        /// <param name="source">Where the message comes from.</param>
        /// <param name="message">The message.</param>
        private void writeDebug(string source, string message)
        {
            try
            {
                var writer = File.AppendText(@"C:\logUninstall.txt");
                writer.WriteLine(message);
                writer.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handles the Committed event of the ProjectInstaller control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Configuration.Install.InstallEventArgs"/> instance containing the event data.</param>
        private void ProjectInstaller_Committed(object sender, InstallEventArgs e)
        {
            var recoveryList = new List<SC_ACTION>();
            recoveryList.Add(new SC_ACTION { Type = (int)SC_ACTION_TYPE.RestartService, Delay = 5000 });
            try
            {
                ServiceRecoveryProperty.ChangeRecoveryProperty(CommonResource.KMServiceName, recoveryList, 345600,
                                                               String.Empty, true, "Reboot " + CommonResource.KMServiceName);
            }
            catch (Exception ex)
            {
                writeDebug(String.Empty, ex.ToString());
            }

            var sc = new ServiceController(CommonResource.KMServiceName);
            if (sc.Status != ServiceControllerStatus.Running)
            {
                sc.Start();
            }
        }
    }
}
