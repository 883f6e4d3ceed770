// Stand-in for SharePoint's SPSite (a site collection): a <site id url> of the farm file that
// SP_FARM_FILE names (FarmFile.cs), under a <webApplication>.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPSite : IDisposable
    {
        internal readonly FarmFile Farm;
        internal readonly XElement X;
        internal readonly XElement WebApp;
        private readonly string _requested;

        internal SPSite(FarmFile farm, XElement site, string requestedPath)
        {
            Farm = farm;
            X = site;
            WebApp = site.Parent;
            _requested = requestedPath;
        }

        /// <summary>The site collection holding an absolute URL (web application found by the URL's port).</summary>
        public SPSite(string requestUrl)
        {
            Farm = FarmFile.Require();
            var uri = new Uri(requestUrl);
            WebApp = Farm.WebApplication(uri.Port);
            _requested = FarmFile.Norm(uri.AbsolutePath);
            X = WebApp == null ? null : FarmFile.SiteAt(WebApp, _requested);
            if (X == null)
            {
                throw new FileNotFoundException("No site collection at " + requestUrl + " in the farm file.");
            }
        }

        public SPSite(Guid id)
        {
            Farm = FarmFile.Require();
            X = Farm.Root.Descendants("site").FirstOrDefault(s => FarmFile.Id(s) == id);
            if (X == null)
            {
                throw new FileNotFoundException("No site collection " + id + " in the farm file.");
            }
            WebApp = X.Parent;
            _requested = FarmFile.SiteUrl(X);
        }

        public Guid ID
        {
            get { return FarmFile.Id(X); }
        }

        public string Url
        {
            get { return FarmFile.Absolute(WebApp, FarmFile.SiteUrl(X)); }
        }

        public int Port
        {
            get { return FarmFile.Port(WebApp); }
        }

        public SPWebCollection AllWebs
        {
            get { return new SPWebCollection(X.Descendants("web").Select(w => new SPWeb(this, w))); }
        }

        /// <summary>The web at the URL this site was opened with (the deepest web holding it).</summary>
        public SPWeb OpenWeb()
        {
            return OpenWeb(_requested, false);
        }

        public SPWeb OpenWeb(Guid gWebId)
        {
            XElement web = X.Descendants("web").FirstOrDefault(w => FarmFile.Id(w) == gWebId);
            if (web == null)
            {
                throw new FileNotFoundException("No web " + gWebId + " in site collection " + Url + ".");
            }
            return new SPWeb(this, web);
        }

        /// <summary>A server-relative or site-relative URL; without requireExactUrl, the deepest web holding it.</summary>
        public SPWeb OpenWeb(string strUrl, bool requireExactUrl)
        {
            string path = strUrl.StartsWith("/") ? FarmFile.Norm(strUrl) : FarmFile.Join(FarmFile.SiteUrl(X), strUrl);
            XElement web = FarmFile.WebAt(X, path);
            if (web == null || (requireExactUrl && !FarmFile.WebUrl(web).Equals(path, StringComparison.OrdinalIgnoreCase)))
            {
                throw new FileNotFoundException("No web at " + strUrl + " in site collection " + Url + ".");
            }
            return new SPWeb(this, web);
        }

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            // Nothing is held open: the farm file is read whole, and documents are read and written per call.
        }
    }
}
