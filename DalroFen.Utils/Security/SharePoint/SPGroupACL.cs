/*
 * Grants access when the current SharePoint user belongs to the group with id AclSPGroupId in the
 * SPWeb set on this instance, logging the check to FileLog.
 */
using Microsoft.SharePoint;
using DalroFen.Utils.Log;
using DalroFen.Utils.XmlRepositories.Domains;
namespace DalroFen.Utils.Security.SharePoint
{
    /// <summary>
    /// Most common ACL
    /// </summary>
    public class SPGroupACL : SPACLBase
    {
        #region Public Properties
        /// <summary>
        /// Target SPWeb
        /// </summary>
        public SPWeb SPWeb { get; set; }
        #endregion
        #region Public Method
        public override bool IsValid()
        {
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPGroupACL->IsValid", "Begin");
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPGroupACL->IsValid", "CurrentACLSPGroupId->" + AclSPGroupId);
            // SPWeb must be assigned before IsValid is called.
            return SPWeb.IsCurrentUserMemberOfGroup(AclSPGroupId);
        }
        #endregion
    }
}
