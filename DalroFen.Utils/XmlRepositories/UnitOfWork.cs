using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.XmlRepositories.Repositories;
using DalroFen.Utils.XmlRepositories.Repositories.Provider;
using DalroFen.Utils.XmlRepositories.Repositories.XmlImplements;

namespace DalroFen.Utils.XmlRepositories
{
    using Log = DalroFen.Utils.XmlRepositories.Domains.Log;

    /// <summary>
    /// Represent database accessing.
    /// </summary>
    public class UnitOfWork
    {
        #region Repository

        /// <summary>
        /// Get AccessListRepository
        /// </summary>
        public IRepository<AccessList> AccessListRepository
        {
            // Every get builds a new repository and provider over its own XML file, so separate
            // calls never share an instance. Keep one reference when several operations must use
            // the same repository.
            get { return
                      new XmlAccessListRepository(new XDocumentProvider("accessList.xml"));
            }
        }

        /// <summary>
        /// Get AccessUserRepository
        /// </summary>
        public IRepository<AccessUser> AccessUserRepository
        {
            get
            {
                // AccessList.Users reads through this repository, so access users live in
                // accessUser.xml, apart from the lists in accessList.xml.
                return
                    new XmlAccessUserRepository(new XDocumentProvider("accessUser.xml"));
            }
        }

        /// <summary>
        /// Get KeyRepository
        /// </summary>
        public IRepository<Key> KeyRepository
        {
            get
            {
                return
                    new XmlKeyRepository(new XDocumentProvider("key.xml"));
            }
        }

        /// <summary>
        /// Get KMLoginRepository
        /// </summary>
        public IRepository<KMLogin> KMLoginRepository
        {
            get { return new XmlKMLoginRepository(new XDocumentProvider("kmLogin.xml")); }
        }

        /// <summary>
        /// Get LogRepository
        /// </summary>
        public IRepository<Log> LogRepository
        {
            get { return new XmlLogRepository(new XDocumentProvider("log.xml")); }
        }

        /// <summary>
        /// Get PolicyRepository
        /// </summary>
        public IRepository<Policy> PolicyRepository
        {
            get { return new XmlPolicyRepository(new XDocumentProvider("policy.xml")); }
        }

        /// <summary>
        /// Gets PortalRepository
        /// </summary>
        public IRepository<Portal> PortalRepository
        {
            get
            { return
                    new XmlPortalRepository(new XDocumentProvider("portals.xml"));
            }
        }

        /// <summary>
        /// Gets SPContactRepository
        /// </summary>
        public IRepository<SPContact> SPContactRepository
        {
            get
            {
                return
                    new XmlSPContactRepository(new XDocumentProvider("spContact.xml"));
            }
        }
        #endregion
    }
}
