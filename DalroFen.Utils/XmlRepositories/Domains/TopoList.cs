/*
 * Describes one list from the topology XML and derives two things from it. Web lazily reads the
 * file named by XmlFileNames.TOPO, takes the first web element whose id and url attributes equal
 * WebId and WebUrl, and builds a TopoWeb whose site fields come from that element's parent.
 * FullUrl joins WebUrl and RelativePath and inserts the site's port only when it is not the
 * scheme's default. Because FullUrl reads Web, its first call may load the file.
 */
using System;
using System.Xml.Linq;
using System.Linq;
using System.Threading;

namespace DalroFen.Utils.XmlRepositories.Domains
{
    public class TopoList
    {
        private TopoWeb _web;
        public string Title { get; set; }
        public string Guid { get; set; }
        public string RelativePath { get; set; }
        public DateTime CreatedDate { get; set; }
        public bool InUse { get; set; }
        public string SiteUrl { get; set; }
        public string WebId { get; set; }
        public string WebUrl { get; set; }
        public TopoWeb Web
        {
            get
            {
                // A null result is not cached, so while no element matches, every access reloads
                // and searches the file again.
                if (_web == null)
                {
                    //Try 5 times to compensate for a busy time
                    bool isError = true;
                    int count = 0;
                    // Makes up to five attempts, 500 ms apart; any exception, such as a locked
                    // file or a web element without an id or url attribute, triggers a retry.
                    // After five failures the property returns null.
                    while (isError && count < 5)
                    {
                        count++;
                        try
                        {
                            _web = XDocument.Load(XmlFileNames.TOPO)
                               .Descendants("web")
                               .Where(s => s.Attribute("id").Value == WebId
                                   &&
                                   s.Attribute("url").Value == WebUrl)
                               .Select(s => new TopoWeb()
                               {
                                   Guid = WebId,
                                   Title = s.Attribute("title").Value,
                                   Url = s.Attribute("url").Value,
                                    // new site data
                                   SiteId = s.Parent.Attribute("guid").Value,
                                   SiteUrl = s.Parent.Attribute("title").Value,
                               }).FirstOrDefault();
                            isError = false;
                        }
                        catch
                        {
                            Thread.Sleep(500);
                        }
                    }
                }
                return _web;
            }
        }

        public string FullUrl
        {
            get
            {
                string url = string.Empty;
                int startIndex = (this.WebUrl.IndexOf("://") + 3);
                // A web or site missing from topo.xml keeps the web url as it is.
                if (this.WebUrl.ToLower().StartsWith("https://"))
                {
                    // The default-port branch is taken when the site is unknown or its port is 443
                    // (80 for http); a WebUrl with any other scheme leaves the result empty.
                    url = GetFullUrl(startIndex, (Web?.Site == null || Web.Site.Port == "443"));
                }
                else if(this.WebUrl.ToLower().StartsWith("http://"))
                {
                    url = GetFullUrl(startIndex, (Web?.Site == null || Web.Site.Port == "80"));
                }
                return url;
            }
        }

        private string GetFullUrl(int startIndex, bool isDefaultPort)
        {
            //scheme is http or https, 443 is the default port for https, 80 is for http.
            string fullUrl, webServerName, subPath;
            if (isDefaultPort)
            {
                if (this.WebUrl.IndexOf('/', startIndex) == -1)
                {
                    webServerName = this.WebUrl;
                }
                else
                {
                    webServerName = this.WebUrl.Substring(0, this.WebUrl.IndexOf('/', startIndex));
                }
                subPath = this.WebUrl.IndexOf('/', startIndex) == -1 ? "" : this.WebUrl.Substring(this.WebUrl.IndexOf('/', startIndex));
                fullUrl = webServerName + subPath + this.RelativePath;
            }
            else
            {
                // Cuts at the first colon after the scheme, so here WebUrl must carry an explicit
                // port; without one IndexOf returns -1 and Substring throws
                // ArgumentOutOfRangeException. The port written into the result comes from
                // Web.Site.Port, not from the URL.
                webServerName = this.WebUrl.Substring(0, this.WebUrl.IndexOf(':', startIndex));
                subPath = this.WebUrl.IndexOf('/', startIndex) == -1 ? "" : this.WebUrl.Substring(this.WebUrl.IndexOf('/', startIndex));
                fullUrl = webServerName + ":" + Web.Site.Port + subPath + this.RelativePath;
            }
            return fullUrl;
        }
    }
}
