using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using DalroFen.Utils.Log;

namespace DalroFen.Utils.CPServer
{
    /// <summary>
    /// An IIS web site and its web.config, into which the Lens module is installed. The pipeline
    /// mode decides which section the subclasses edit.
    /// </summary>
    public abstract class CPWebApplicationBase
    {
        private XDocument _xConfig;

        public string Title { get; set; }

        public List<string> Ports { get; set; }

        public string FolderPath { get; set; }

        public WebApplicationStatus Status { get; set; }

        public IISVersion IISVersion { get; set; }

        /// <summary>
        /// The type name of the Lens module with its assembly, as web.config names it.
        /// </summary>
        public string LensAssemblyFullName
        {
            get { return "DalroFen.EvraZo, EvraZo, Version=" + Constants.BuildNumber + ", Culture=neutral, PublicKeyToken=null"; }
        }

        /// <summary>
        /// The Lens assembly's own full name (LensAssemblyFullName without the type name), as
        /// compilation/assemblies names it: ASP.NET loads each entry there as an assembly.
        /// </summary>
        public string LensAssemblyName
        {
            get { return LensAssemblyFullName.Substring(LensAssemblyFullName.IndexOf(',') + 1).Trim(); }
        }

        public string ConfigPath
        {
            get { return Path.Combine(FolderPath, "web.config"); }
        }

        /// <summary>
        /// The site's web.config, loaded on first use.
        /// </summary>
        protected XDocument XConfig
        {
            get { return _xConfig ?? (_xConfig = XDocument.Load(ConfigPath)); }
        }

        protected void SaveConfig()
        {
            XConfig.Save(ConfigPath);
        }

        protected abstract bool ExistedLens();
        protected abstract bool ExistedOldLens();
        protected abstract bool ExistedAssembly();
        protected abstract bool ExistedOldAssembly();
        protected abstract void InsertLens();
        protected abstract void InsertAssembly();
        protected abstract void RemoveLens();
        protected abstract void RemoveAssembly();
        public abstract void InstallRemovalOutputCache();
        public abstract void UninstallRemovalOutputCache();

        /// <summary>
        /// Registers the Lens of this build, replacing the entries of an older build.
        /// </summary>
        public void InstallLens()
        {
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPWebApplicationBase->InstallLens", ConfigPath);
            while (ExistedOldLens())
            {
                RemoveLens();
            }
            while (ExistedOldAssembly())
            {
                RemoveAssembly();
            }
            if (!ExistedLens())
            {
                InsertLens();
            }
            if (!ExistedAssembly())
            {
                InsertAssembly();
            }
            SaveConfig();
        }

        /// <summary>
        /// Removes every Lens entry, of this build or an older one.
        /// </summary>
        public void UninstallLens()
        {
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPWebApplicationBase->UninstallLens", ConfigPath);
            while (ExistedLens() || ExistedOldLens())
            {
                RemoveLens();
            }
            while (ExistedAssembly() || ExistedOldAssembly())
            {
                RemoveAssembly();
            }
            SaveConfig();
        }
    }
}
