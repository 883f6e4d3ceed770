// Stand-in for SharePoint's Microsoft.SharePoint.Administration (the farm, its servers, services,
// web services and web applications), read from the farm file that SP_FARM_FILE names (FarmFile.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    public enum SPServerRole
    {
        Invalid,
        WebFrontEnd,
        Application,
        SingleServer
    }

    public enum SPUrlZone
    {
        /// <summary>
        /// This stub defines only the Default zone, while SharePoint's SPUrlZone also has Intranet,
        /// Internet, Custom and Extranet.
        /// </summary>
        Default
    }

    /// <summary>The farm of the farm file: its &lt;server&gt;, &lt;service&gt; and &lt;webService&gt; elements.</summary>
    public sealed class SPFarm
    {
        private readonly FarmFile _farm;

        private SPFarm(FarmFile farm)
        {
            _farm = farm;
        }

        /// <summary>Null when SP_FARM_FILE names no farm file (no SharePoint to talk to).</summary>
        public static SPFarm Local
        {
            get
            {
                FarmFile farm = FarmFile.Load();
                return farm == null ? null : new SPFarm(farm);
            }
        }

        public IEnumerable<SPServer> Servers
        {
            get { return _farm.Root.Elements("server").Select(x => new SPServer(x)).ToList(); }
        }

        public IEnumerable<SPService> Services
        {
            get
            {
                return _farm.Root.Elements().Where(x => x.Name == "service" || x.Name == "webService")
                            .Select(x => x.Name == "webService" ? new SPWebService(_farm, x) : new SPService(x)).ToList();
            }
        }
    }

    public class SPServer
    {
        private readonly XElement _x;

        internal SPServer(XElement x)
        {
            _x = x;
        }

        /// <summary>The "role" attribute (WebFrontEnd, Application, SingleServer; else Invalid).</summary>
        public SPServerRole Role
        {
            get
            {
                SPServerRole role;
                return Enum.TryParse((string)_x.Attribute("role"), true, out role) ? role : SPServerRole.Invalid;
            }
        }
    }

    public class SPService
    {
        internal readonly XElement X;

        internal SPService(XElement x)
        {
            X = x;
        }

        public string Name
        {
            get { return (string)X.Attribute("name") ?? ""; }
        }

        public Guid Id
        {
            get { return FarmFile.Id(X); }
        }
    }

    public class SPWebService : SPService
    {
        private readonly FarmFile _farm;

        internal SPWebService(FarmFile farm, XElement x) : base(x)
        {
            _farm = farm;
        }

        /// <summary>The first &lt;webService&gt; not named WSS_Administration; null without a farm file.</summary>
        public static SPWebService ContentService
        {
            get
            {
                FarmFile farm = FarmFile.Load();
                XElement x = farm == null ? null : farm.Root.Elements("webService").FirstOrDefault(w => (string)w.Attribute("name") != "WSS_Administration");
                return x == null ? null : new SPWebService(farm, x);
            }
        }

        public IEnumerable<SPWebApplication> WebApplications
        {
            get { return X.Elements("webApplication").Select(x => new SPWebApplication(_farm, x)).ToList(); }
        }
    }

    /// <summary>A &lt;webApplication name url admin&gt;: its site collections and its one IIS binding (the url's port).</summary>
    public class SPWebApplication
    {
        private readonly FarmFile _farm;
        private readonly XElement _x;

        internal SPWebApplication(FarmFile farm, XElement x)
        {
            _farm = farm;
            _x = x;
        }

        public string Name
        {
            get { return (string)_x.Attribute("name") ?? ""; }
        }

        public string DisplayName
        {
            get { return Name; }
        }

        public bool IsAdministrationWebApplication
        {
            get { return FarmFile.Flag(_x, "admin") || (string)_x.Parent.Attribute("name") == "WSS_Administration"; }
        }

        public IEnumerable<SPSite> Sites
        {
            get { return _x.Elements("site").Select(s => new SPSite(_farm, s, FarmFile.SiteUrl(s))).ToList(); }
        }

        public Dictionary<SPUrlZone, SPIisSettings> IisSettings
        {
            get
            {
                // This stub builds a new dictionary on every read, with one Default entry holding
                // one binding. In SharePoint the dictionary holds one entry for each zone the web
                // application is extended to.
                return new Dictionary<SPUrlZone, SPIisSettings>
                {
                    { SPUrlZone.Default, new SPIisSettings(new List<SPServerBinding> { new SPServerBinding(FarmFile.Port(_x)) }, new DirectoryInfo(_farm.DiskPath(_x, ""))) }
                };
            }
        }

        public override string ToString()
        {
            return Name + " (" + FarmFile.BaseUrl(_x) + ")";
        }
    }

    public class SPIisSettings
    {
        internal SPIisSettings(List<SPServerBinding> bindings, DirectoryInfo path)
        {
            ServerBindings = bindings;
            Path = path;
        }

        public List<SPServerBinding> ServerBindings { get; private set; }

        /// <summary>The site's home folder: the web application's documents folder (&lt;documents&gt;/&lt;port&gt;).</summary>
        public DirectoryInfo Path { get; private set; }
    }

    public class SPServerBinding
    {
        internal SPServerBinding(int port)
        {
            Port = port;
        }

        public int Port { get; private set; }
    }
}
