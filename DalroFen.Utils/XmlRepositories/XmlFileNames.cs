namespace DalroFen.Utils.XmlRepositories
{
    /// <summary>
    /// Provide the constance for xml file names
    /// </summary>
    public class XmlFileNames
    {
        /// <summary>
        /// Contain the informations about Portal.
        /// </summary>
        public const string PORTAL = "portals.xml";

        /// <summary>
        /// Contain the informations about Access Control List Security.
        /// </summary>
        public const string ACCESS_LIST = "accessList.xml";

        /// <summary>
        /// Contain the informations about Access Control List users.
        /// </summary>
        public const string ACCESS_USER = "accessUser.xml";

        /// <summary>
        /// Contain the informations about Policy.
        /// </summary>
        public const string POLICY = "policy.xml";

        /// <summary>
        /// Contain the informations about KM logins.
        /// </summary>
        public const string KMLOGIN = "kmLogin.xml";

        /// <summary>
        /// Contain the informations about SpContacts.
        /// </summary>
        public const string SPCONTACT = "spContact.xml";

        /// <summary>
        /// Contain the informations about Topo.
        /// </summary>
        public const string TOPO = "topo.xml";

        /// <summary>
        /// Contain the informations about keys.
        /// </summary>
        public const string KEY = "key.xml";

        /// <summary>
        /// Contain the informations about logs.
        /// </summary>
        public const string LOG = "log.xml";
    }
}
