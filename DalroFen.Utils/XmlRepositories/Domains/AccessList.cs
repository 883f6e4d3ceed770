using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DalroFen.Utils.Extension;
using DalroFen.Utils.XmlServices;
namespace DalroFen.Utils.XmlRepositories.Domains
{
    /// <summary>
    /// AccessList Model
    /// </summary>
    public class AccessList : XmlServiceBase
    {
        #region Properties

        /// <summary>
        /// Get, Set Id
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// InUse for AccessList
        /// </summary>
        public bool InUse { get; set; }

        /// <summary>
        /// Name of AccessList
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Type of AccessList
        /// </summary>
        public AccessControlListType Type { get; set; }

        /// <summary>
        /// DeletedDate of AccessList
        /// </summary>
        public DateTime DeletedDate { get; set; }

        /// <summary>
        /// CreatedDate of AccessList
        /// </summary>
        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// initialization of AccessList
        /// </summary>
        public AccessControlPolicyType Inclusion { get; set; }

        /// <summary>
        /// UserSourceType
        /// </summary>
        public DataSourceType UserSourceType { get; set; }

        /// <summary>
        /// AccessType based on AccessControlListType and AccessControlPolicyType
        /// </summary>
        public int AccessType
        {
            get
            {
                // For SpecifyUsers, Include gives 2 and any other Inclusion gives 3. Every other
                // type returns the numeric value of Type.
                if (Type == AccessControlListType.SpecifyUsers)
                {
                    if (Inclusion == AccessControlPolicyType.InclusionPolicy)
                        return 2;
                    return 3;
                }
                return (int)Type;
            }
        }

        /// <summary>
        /// Get collection of AccessUser
        /// </summary>
        public List<AccessUser> Users
        {
            get
            {
                // None and BlockAdmins lists never have users. For other types, the result holds AccessUser
                // entries whose AccessListId equals Id and whose DeletedDate is DateTime.MinValue.
                // Each read queries the repository again and builds a new list, so editing the
                // list stores nothing.
                return Type == AccessControlListType.None || Type == AccessControlListType.BlockAdmins
                           ? new List<AccessUser>()
                                                                                               : UnitOfWork.AccessUserRepository.
                                                                                                     GetAll(
                                                                                                         e =>
                                                                                                         e.Attribute(
                                                                                                             XName.Get(
                                                                                                                 "AccessListId")).ToInt() == Id
                                                                                                         &&
                                                                                                         e.Attribute(
                                                                                                             XName.Get(
                                                                                                                 "DeletedDate")).ToDateTime()
                                                                                                         ==
                                                                                                         DateTime.MinValue).ToList();
                                    
            }
        }
        #endregion
    }
}
