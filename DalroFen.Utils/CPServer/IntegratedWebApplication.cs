/*
 * Edits system.webServer/modules in a site's web.config for the integrated pipeline, keeping the
 * assembly handling of ClassicWebApplication. Entries are found by lower-cased name: EvraZo for
 * the Lens, OutputCache for the cache module. InstallLens and UninstallLens in the base class call
 * these overrides in loops and save once at the end.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DalroFen.Utils.CPServer
{
    /// <summary>
    /// The integrated pipeline: the request filter is registered under system.webServer/modules;
    /// its assembly stays under system.web's compilation/assemblies, as in the classic pipeline.
    /// </summary>
    public class IntegratedWebApplication : ClassicWebApplication
    {
        /// <summary>
        /// Element returns null when the root has no system.webServer or that has no modules, and
        /// the chained call then throws.
        /// </summary>
        private XElement ModulesSection
        {
            get { return XConfig.Root.Element("system.webServer").Element("modules"); }
        }

        /// <summary>
        /// Callers pass the name lower-cased. An add entry with no name attribute throws here.
        /// </summary>
        private IEnumerable<XElement> Modules(string name)
        {
            return XConfig.Descendants("system.webServer").Elements("modules").Elements("add")
                .Where(e => e.Attribute("name").Value.ToLower() == name);
        }

        protected override bool ExistedLens()
        {
            return Modules("evrazo").Any(e => e.Attribute("type").Value.ToLower() == LensAssemblyFullName.ToLower());
        }

        protected override bool ExistedOldLens()
        {
            // Any EvraZo entry whose type differs from this build's, ignoring case, counts as old.
            return Modules("evrazo").Any(e => e.Attribute("type").Value.ToLower() != LensAssemblyFullName.ToLower());
        }

        protected override void InsertLens()
        {
            ModulesSection.Add(new XElement("add", new XAttribute("name", "EvraZo"), new XAttribute("type", LensAssemblyFullName)));
        }

        protected override void RemoveLens()
        {
            // Removes the first EvraZo entry, current or old. Each call removes one, so the base
            // class's loops end.
            Modules("evrazo").First().Remove();
        }

        /// <summary>
        /// As in the classic pipeline, the registry flag records that this code removed the module.
        /// </summary>
        public override void InstallRemovalOutputCache()
        {
            if (Modules("outputcache").Any())
            {
                Modules("outputcache").First().Remove();
                CPRegistry.DisableOutputCache = "true";
                SaveConfig();
            }
        }

        public override void UninstallRemovalOutputCache()
        {
            // The flag check leaves alone a site whose OutputCache entry this code never removed.
            if (!Modules("outputcache").Any() && CPRegistry.DisableOutputCache == "true")
            {
                ModulesSection.Add(new XElement("add", new XAttribute("name", "OutputCache"),
                    new XAttribute("type", "System.Web.Caching.OutputCacheModule")));
                CPRegistry.DisableOutputCache = "false";
                SaveConfig();
            }
        }
    }
}
