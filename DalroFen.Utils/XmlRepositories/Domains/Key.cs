using System;

namespace DalroFen.Utils.XmlRepositories.Domains
{
    /// <summary>
    /// A data key of one portal (TopoId is the portal's Id), kept in key.xml. The intervals are in
    /// years: the key is Active for ExpirationInterval years, then Expired for
    /// DeactivationInterval years, then Deactivated.
    /// </summary>
    public class Key
    {
        public int Id { get; set; }
        public int TopoId { get; set; }
        public string KeyGuid { get; set; }
        public string Hash { get; set; }
        public string ActualKey { get; set; }
        public KeyState State { get; set; }
        public int DeactivationInterval { get; set; }
        public int ExpirationInterval { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime DeletedDate { get; set; }
    }
}
