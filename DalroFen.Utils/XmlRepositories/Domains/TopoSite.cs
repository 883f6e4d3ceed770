/*
 * Data holder for a site; port and guid are strings, with title, creation date and in-use flag.
 */
using System;

namespace DalroFen.Utils.XmlRepositories.Domains
{
    public class TopoSite
    {
        public string Port { get; set; }
        public string Title { get; set; }
        public string Guid { get; set; }
        public DateTime CreatedDate { get; set; }
        public bool InUse { get; set; }
    }
}
