using System.Linq;
using DalroFen.Utils.XmlRepositories.Domains;
namespace DalroFen.Utils.XmlServices
{
    /// <summary>
    /// Provides operations for SPContact
    /// </summary>
    public class SPContactService : XmlServiceBase
    {
        /// <summary>
        /// Gets the first SPContact.
        /// </summary>
        /// <returns>The first SPContact.</returns>
        public SPContact GetTheFirstSPContact()
        {
            // This returns null when no contact is stored.
            return UnitOfWork.SPContactRepository.GetAll().FirstOrDefault();
        }

        /// <summary>
        /// Checks whether exist any SPContact.
        /// </summary>
        /// <returns>True if any SPContact exist; otherwise false</returns>
        public bool ExistAnySPContact()
        {
            // The predicate accepts every element, so this is true as soon as one contact exists.
            return UnitOfWork.SPContactRepository.Any(e => true);
        }

        public void Insert(string address, int port)
        {
            // Id is not set here.
            SPContact spContact = new SPContact()
            {
                Address = address,
                Port = port
            };
            UnitOfWork.SPContactRepository.Insert(spContact, true);
        }


    }
}
