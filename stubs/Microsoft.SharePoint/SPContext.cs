// Stand-in for SharePoint's SPContext: the site collection, web and list of the current ASP.NET
// request, found by matching HttpContext.Current's request URL (port, then path) against the farm
// file that SP_FARM_FILE names (FarmFile.cs); kept for the rest of the request.
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public sealed class SPContext
    {
        private SPContext(SPSite site, SPWeb web, SPList list)
        {
            Site = site;
            Web = web;
            List = list;
        }

        /// <summary>Null outside a request, or when the request's URL is in no site collection of the farm.</summary>
        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null)
                {
                    return null;
                }
                var context = http.Items[typeof(SPContext)] as SPContext;
                FarmFile farm = context == null ? FarmFile.Load() : null;
                if (farm != null)
                {
                    string path = FarmFile.Norm(http.Request.Url.AbsolutePath);
                    XElement webApp = farm.WebApplication(http.Request.Url.Port);
                    XElement site = webApp == null ? null : FarmFile.SiteAt(webApp, path);
                    if (site != null)
                    {
                        SPWeb web = new SPSite(farm, site, path).OpenWeb();
                        context = new SPContext(web.Site, web, web.FindList(path));
                        http.Items[typeof(SPContext)] = context;
                    }
                }
                return context;
            }
        }

        public SPSite Site { get; private set; }

        public SPWeb Web { get; private set; }

        /// <summary>The list whose folder holds the request's path; null if none.</summary>
        public SPList List { get; private set; }
    }
}
