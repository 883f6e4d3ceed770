using System;

namespace DalroFen.Utils.XmlRepositories.Domains
{
    /// <summary>
    /// One user of an AclDTO: the access user's id (SID or SharePoint group id) and login name.
    /// </summary>
    [Serializable]
    public class AclUserDTO
    {
        public string UserId { get; set; }
        public string UserName { get; set; }
    }
}
