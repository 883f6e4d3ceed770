/*
 * Hands out one repository per entity type, each bound to its own XML file through XmlFileNames.
 * Every property read constructs a new repository and a new XDocumentProvider, so nothing is
 * cached or shared between reads, and two reads of the same property return distinct objects. A
 * caller that runs several operations against one repository should keep the returned reference
 * rather than reading the property each time. The Log alias makes Log here refer to the domain
 * entity type.
 */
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
            get { return
                      new XmlAccessListRepository(new XDocumentProvider(XmlFileNames.ACCESS_LIST));
            }
        }

        /// <summary>
        /// Get AccessUserRepository
        /// </summary>
        public IRepository<AccessUser> AccessUserRepository
        {
            get
            {
                // AccessList.Users reads this property on every access, so each read of Users
                // builds a fresh repository.
                return
                    new XmlAccessUserRepository(new XDocumentProvider(XmlFileNames.ACCESS_USER));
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
                    new XmlKeyRepository(new XDocumentProvider(XmlFileNames.KEY));
            }
        }

        /// <summary>
        /// Get KMLoginRepository
        /// </summary>
        public IRepository<KMLogin> KMLoginRepository
        {
            get { return new XmlKMLoginRepository(new XDocumentProvider(XmlFileNames.KMLOGIN)); }
        }

        /// <summary>
        /// Get LogRepository
        /// </summary>
        public IRepository<Log> LogRepository
        {
            get { return new XmlLogRepository(new XDocumentProvider(XmlFileNames.LOG)); }
        }

        /// <summary>
        /// Get PolicyRepository
        /// </summary>
        public IRepository<Policy> PolicyRepository
        {
            get { return new XmlPolicyRepository(new XDocumentProvider(XmlFileNames.POLICY)); }
        }

        /// <summary>
        /// Gets PortalRepository
        /// </summary>
        public IRepository<Portal> PortalRepository
        {
            get
            { return
                    new XmlPortalRepository(new XDocumentProvider(XmlFileNames.PORTAL));
            }
        }

        /// <summary>
        /// Gets SPContactRepository
        /// </summary>
        public IRepository<SPContact> SPContactRepository
        {
            get
            {
                // Each SPContactService method reads this property again, so each operation works
                // through its own repository and provider.
                return
                    new XmlSPContactRepository(new XDocumentProvider(XmlFileNames.SPCONTACT));
            }
        }
        #endregion
    }
}
