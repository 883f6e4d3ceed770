using System;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace DalroFen.Utils.XmlRepositories.Domains
{
    /// <summary>
    /// Site-layout record for one web; its site collection is read lazily from topo.xml.
    /// </summary>
    public class TopoWeb
    {
        private TopoSite _site;

        /// <summary>
        /// SiteId
        /// </summary>
        public string SiteId { get; set; }

        /// <summary>
        /// Title of Web Application
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Guid
        /// </summary>
        public string Guid { get; set; }

        /// <summary>
        /// Url
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Created date
        /// </summary>
        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// True/False
        /// </summary>
        public bool InUse { get; set; }

        public string SiteUrl { get; set; }
        /// <summary>
        /// SiteCollection
        /// </summary>
        public TopoSite Site
        {
            get
            {
                // A null result is not cached, so a site that is not found makes every later read
                // load the file again.
                if (_site == null)
                {
                    // Maybe at initial installation period that it's not be written yet, so we must be try to get them value five times.
                    bool loop = true;
                    int i = 0;
                    // Makes at most 5 attempts, 500 ms apart, so the worst case waits about 2.5 s.
                    while (loop && i < 5)
                    {
                        i++;
                        try
                        {
                            // The path is relative, so it resolves against the process's current
                            // directory. A match needs the guid equal to SiteId and the title
                            // equal to SiteUrl. Any element missing one of these attributes
                            // throws, and that is then retried like a read failure.
                            _site = (from s in XDocument.Load(XmlFileNames.TOPO).Descendants("siteCollection").Where(s => s.Attribute("guid").Value.ToString() == SiteId && s.Attribute("title").Value == SiteUrl)
                                     select new TopoSite
                                     {
                                         Guid = SiteId,
                                         Title = s.Attribute("title").Value,
                                         Port = s.Attribute("port").Value
                                     }).FirstOrDefault();
                            // A load that succeeds stops the loop even when nothing matched.
                            loop = false;
                        }
                        catch
                        {
                            Thread.Sleep(500);
                        }
                    }
                }

                return _site;
            }
        }
    }
}
