namespace DalroFen.Utils.XmlRepositories.Domains
{
    /// <summary>
    /// A SharePoint user or group of one web, kept in topo.xml under the web's "users" element.
    /// </summary>
    public class TopoUser
    {
        public string DisplayName { get; set; }
        public string Uid { get; set; }
        public string LoginName { get; set; }
        public string WebId { get; set; }
        public bool IsDomainGroup { get; set; }
    }
}
