/*
 * Holds one list's site, web and list identifiers and paths, its encryption settings, its access
 * users, and the current key's GUID, hash, value and state as plain serializable properties with
 * no behaviour of their own.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;
using DalroFen.Utils.XmlRepositories;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.XmlRepositories.Repositories;
using DalroFen.Utils.XmlRepositories.Repositories.XmlImplements;
using DalroFen.Utils.XmlRepositories.Repositories.Provider;
using DalroFen.Utils.XmlServices;
using System.Xml.Serialization;

namespace DalroFen.Utils.XmlRepositories.Domains
{
    [Serializable]
    public class AclDTO
    {
        public string SiteId { get; set; }
        public string WebId { get; set; }
        public string ListId { get; set; }
        public string ListRelativePath { get; set; }
        public string ListAbsolutePath { get; set; }
        public string Algorithm { get; set; }
        public string KeyLength { get; set; }
        /// <summary>
        /// ChangeEvery and KeepOldKeys are ints and Algorithm and KeyLength are strings, the same
        /// types that XmlPolicyRepository reads into Policy.
        /// </summary>
        public int ChangeEvery { get; set; }
        public int KeepOldKeys { get; set; }
        public int AccessType { get; set; }
        public List<AclUserDTO> Users { get; set; }

        public string KeyGuid { get; set; }
        public string KeyHash { get; set; }
        public string ActualKey { get; set; }
        public string KeyState { get; set; }
        public bool AllowView { get; set; }
    }
}
