using System;
using System.Collections;
using System.ComponentModel;

using DalroFen.Utils;

namespace ValdeRel
{
    [RunInstaller(true)]
    public partial class Installer : System.Configuration.Install.Installer
    {
        public Installer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Registers the service, then creates the product's registry key and keeps the install
        /// folder (TARGETDIR) in it.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            try
            {
                base.Install(stateSaver);
            }
            catch (Exception ex)
            {
                Context.LogMessage(ex.ToString());
            }
            string installedPath = Context.Parameters["TARGETDIR"].Replace("\\\\", "\\");
            CPRegistry.CreateDalroFenKey();
            CPRegistry.InstalledDirPath = installedPath;
        }
    }
}
