/*
 * Edits the classic ASP.NET web.config held in XConfig. It checks for, adds and removes an
 * httpModules entry named EvraZo and a compilation assembly entry for the same library, and it can
 * take out or restore the built-in OutputCache module. Each pair of Existed checks tells a current
 * entry, whose value equals LensAssemblyFullName or LensAssemblyName, apart from an old one that
 * has the same name but another value. The Insert and Remove methods only change XConfig. The two
 * OutputCache methods call SaveConfig themselves and use CPRegistry.DisableOutputCache to remember
 * that the module was removed here.
 */
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using DalroFen.Utils.Log;
namespace DalroFen.Utils.CPServer
{
    public class ClassicWebApplication : CPWebApplicationBase
    {

        protected override bool ExistedLens()
        {
            // Both sides are lowercased, so a name of "EvraZo" and one of "evrazo" both match.
            return XConfig.Descendants("system.web")
                .Elements("httpModules")
                .Elements("add")
                .Any(e => e.Attribute("name").Value.ToLower() == "evrazo" &&
                          e.Attribute("type").Value.ToLower() == LensAssemblyFullName.ToLower());
        }

        protected override bool ExistedOldLens()
        {
            return XConfig.Descendants("system.web")
                .Elements("httpModules")
                .Elements("add")
                .Any(e => e.Attribute("name").Value.ToLower() == "evrazo" &&
                          e.Attribute("type").Value.ToLower() != LensAssemblyFullName.ToLower());
        }

        protected override bool ExistedAssembly()
        {
            return XConfig.Descendants("system.web")
                .Elements("compilation")
                .Elements("assemblies")
                .Elements("add")
                .Any(e => e.Attribute("assembly").Value.ToLower().Contains("evrazo") &&
                          e.Attribute("assembly").Value.ToLower() == LensAssemblyName.ToLower());
        }

        protected override bool ExistedOldAssembly()
        {
            // Any assembly entry that mentions evrazo but differs from LensAssemblyName counts as
            // old. Here the Contains test is what keeps unrelated assemblies out.
            return XConfig.Descendants("system.web")
                .Elements("compilation")
                .Elements("assemblies")
                .Elements("add")
                .Any(e => e.Attribute("assembly").Value.ToLower().Contains("evrazo") &&
                          e.Attribute("assembly").Value.ToLower() != LensAssemblyName.ToLower());
        }

        protected override void InsertLens()
        {
            // The chain expects system.web and httpModules to exist already; if either is missing,
            // Element returns null and the Add call throws.
            XConfig.Root.Element("system.web")
                .Element("httpModules")
                .Add(new XElement("add", new XAttribute("name", "EvraZo"),
                    new XAttribute("type", LensAssemblyFullName)));
        }

        protected override void InsertAssembly()
        {
            XConfig.Root.Element("system.web")
                .Element("compilation")
                .Element("assemblies")
                .Add(new XElement("add", 
                    new XAttribute("assembly", LensAssemblyName)));
        }

        protected override void RemoveLens()
        {
            // XPath comparison is case-sensitive, so only a name spelled exactly "EvraZo" is
            // found, unlike the lowercased checks. With no match, XPathSelectElement returns null
            // and Remove throws.
            XConfig.XPathSelectElement("configuration/system.web/httpModules/add[@name = 'EvraZo']").Remove();
        }

        protected override void RemoveAssembly()
        {
            // contains() is case-sensitive as well, and only the first matching assembly entry is
            // removed.
            XConfig.XPathSelectElement(
                "configuration/system.web/compilation/assemblies/add[contains(@assembly, 'EvraZo')]").Remove();
        }

        public override void InstallRemovalOutputCache()
        {
            // The removal and the flag change happen only when an OutputCache entry exists, so a
            // second call does nothing.
            if (XConfig.Descendants("system.web")
                .Elements("httpModules")
                .Elements("add")
                .Any(e => e.Attribute("name").Value.ToLower() == "outputcache"))
            {
                XConfig.XPathSelectElement("configuration/system.web/httpModules/add[@name = 'OutputCache']").Remove();
                // The flag is what UninstallRemovalOutputCache checks before adding the module
                // back.
                CPRegistry.DisableOutputCache = "true";
                SaveConfig();
            }
        }

        public override void UninstallRemovalOutputCache()
        {
            // The module is restored only when no OutputCache entry is present and the flag shows
            // it was removed here, so a module that was absent for other reasons is not added.
            if (
                XConfig.Descendants("system.web")
                       .Elements("httpModules")
                       .Elements("add")
                       .All(e => e.Attribute("name").Value.ToLower() != "outputcache")
                && CPRegistry.DisableOutputCache == "true")
            {
                XConfig.Root.Element("system.web")
                  .Element("httpModules")
                  .Add(new XElement("add", new XAttribute("name", "OutputCache"),
                      new XAttribute("type", "System.Web.Caching.OutputCacheModule")));

                // Resetting the flag makes a repeated uninstall do nothing.
                CPRegistry.DisableOutputCache = "false";
                SaveConfig();
            }
        }
    }
}
