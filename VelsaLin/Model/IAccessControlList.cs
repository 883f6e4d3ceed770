using System;
using DalroFen.Utils;
using DalroFen.Utils.XmlRepositories.Domains;

namespace VelsaLin.Model
{
    /// <summary>
    /// Basic ACL functionality - load, delete, persist changes
    /// </summary>
    public interface IAccessControlList
    {
        /// <summary>
        /// Delete takes no id, so it acts on the list this instance holds.
        /// </summary>
        int ID { get; set; }
        string Name { get; set; }
		bool InUse { get; set; }
        DateTime CreatedDate { get; set; }
        DateTime DeletedDate { get; set; }
        /// <summary>
        /// Type has no setter, so each implementation fixes its own list type.
        /// </summary>
        AccessControlListType Type { get; }
        AccessControlPolicyType PolicyType { get; set; }

        /// <summary>
        /// load the ACL from the datbase
        /// </summary>
        /// <param name="id">ID of the ACL to load</param>
        void Load(int id);

        /// <summary>
        /// delete the ACL from the datbase
        /// </summary>
        void Delete();

        /// <summary>
        /// save all changes to the Access List Policy to the 
        /// database
        /// </summary>
		AccessList PersistChanges();
    }
}
