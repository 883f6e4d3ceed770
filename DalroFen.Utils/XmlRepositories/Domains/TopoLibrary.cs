/*
 * Describes a library within a web and builds its absolute URL. Web lazily loads the parent web's
 * entry from the XML file at XmlFileNames.TOPO, matching on WebId and WebUrl, and caches it.
 * FullUrl chooses a default-port test from the scheme and passes it to GetFullUrl, which splits
 * WebUrl and appends RelativePath, inserting the site port when it is not the default.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Threading;
using DalroFen.Utils;

namespace DalroFen.Utils.XmlRepositories.Domains
{
    public class TopoLibrary
    {
        TopoWeb _web = null;

        public string Title { get; set; }
        public string Guid { get; set; }
        public string RelativePath { get; set; }
        public DateTime CreatedDate { get; set; }
        public String WebId { get; set; }
        public string WebUrl { get; set; }


        public TopoWeb Web
        {
            get
            {
                if (this._web == null)
                {
                    bool continueLoop = true;
                    int exceptionCount = 0;

                    // The loop makes at most five attempts. If all of them throw, _web stays null
                    // and the next read of Web starts over.
                    while(continueLoop && exceptionCount <5)
                    {
                        exceptionCount++;
                        try
                        {
                            XDocument doc = XDocument.Load(XmlFileNames.TOPO);


                            // When no element matches, FirstOrDefault leaves _web null and the
                            // loop still ends, so later reads load the file again.
                            this._web = (from s in doc.Descendants("web")
                                        where s.Attribute("id").Value.ToString() == this.WebId &&
                                        s.Attribute("url").Value == WebUrl
                                        select new TopoWeb
                                        {
                                            Guid = this.WebId,
                                            Title = s.Attribute("title").Value,
                                            Url = s.Attribute("url").Value,
                                            SiteId = s.Parent.Attribute("guid").Value,
                                            SiteUrl = s.Parent.Attribute("title").Value,

                                        }).FirstOrDefault();

                            continueLoop = false;

                        }
                        catch
                        {
                            // Any failure, such as an unreadable file or a missing attribute,
                            // waits 500 ms before the next attempt.
                            System.Threading.Thread.Sleep(500);
                        }

                    }
                }
                
                return this._web;
            }
        }

        public string FullUrl
        {
            get
            {
                
                    string fullUrl = string.Empty;
                    int startIndex = this.WebUrl.IndexOf("://") + 3;

                    // The scheme check ignores case. A web or site missing from topo.xml keeps
                    // the web url as it is.
                    if (this.WebUrl.ToLower().StartsWith("https://"))
                    {
                        fullUrl = this.GetFullUrl(startIndex, Web?.Site == null || Web.Site.Port == "443");
                    }
                    else if (this.WebUrl.ToLower().StartsWith("http://"))
                    {
                        fullUrl = this.GetFullUrl(startIndex, Web?.Site == null || Web.Site.Port == "80");
                    }

                    // A scheme other than http or https yields an empty string.
                    return fullUrl;
               

            }
        }

        private string GetFullUrl(int startIndex, bool isDefaultPort)
        {
            
            string rootUrl;
            string child;
            string fullUrl;

            if (isDefaultPort)
            {
                rootUrl = this.WebUrl.IndexOf('/', startIndex) == -1 ?
                    this.WebUrl :
                    this.WebUrl.Substring(0, this.WebUrl.IndexOf('/', startIndex));

                child = this.WebUrl.IndexOf('/', startIndex) == -1 ? "" :
                    this.WebUrl.Substring(this.WebUrl.IndexOf('/', startIndex));
                    
                fullUrl = rootUrl + child+ this.RelativePath;
            }
            else
            {
                rootUrl = this.WebUrl.Substring(0, this.WebUrl.IndexOf(':', startIndex));

                 child = this.WebUrl.IndexOf('/', startIndex) == -1 ? "" :
                    this.WebUrl.Substring(this.WebUrl.IndexOf('/', startIndex));

                 fullUrl = rootUrl + ":" + this.Web.Site.Port + child + this.RelativePath;
            }

            return fullUrl;
        }

    }
}
