/*
 * Derives the identities a SharePoint ACL check needs from AclUser, which must be set before any
 * property is read. AclLoginName prefers the account name resolved from the SID in UserId and
 * drops any prefix up to the last '|'. AclSid returns UserId itself, and AclSPGroupId reads the
 * same UserId as a group number.
 */
using System;
using System.Security.Principal;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.Log;

namespace DalroFen.Utils.Security.SharePoint
{
    public abstract class SPACLBase: IACL
    {
        public AclUserDTO AclUser { get; set; }

        public String AclLoginName
        {
            get
            {
                String aclLoginName = AclUser.UserName;
                if (string.IsNullOrEmpty(aclLoginName))
                {
                    throw new ArgumentNullException("UserName");
                }

                if (!string.IsNullOrEmpty(AclUser.UserId))
                {
                    aclLoginName = new SecurityIdentifier(AclUser.UserId).Translate(typeof (NTAccount)).Value;                    
                }

                if (AclUser.UserName.IndexOf('|') > -1)
                {
                    aclLoginName = aclLoginName.Substring(aclLoginName.LastIndexOf('|') + 1);
                }
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPACLBase->CurrentACLLoginName", "AclLoginName->"+aclLoginName);
                return aclLoginName;                
            }
        }

        public String AclSid
        {
            get
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPACLBase->CurrentACLSid", "Begin");
                if (string.IsNullOrEmpty(AclUser.UserId))
                {
                    throw new ArgumentNullException("UserId");
                }
                return AclUser.UserId;
            }
        }

        public int AclSPGroupId
        {
            get
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPACLBase->CurrentACLSPGroupId", "Begin");

                int groupId = -1;

                FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPACLBase->CurrentACLSPGroupId", "We are about to parse " + AclUser.UserId + " as an int.");
                try
                {
                    // Any parse failure is caught and leaves -1, including a SID string or a null
                    // UserId. So '42' gives 42 and a SID gives -1.
                    groupId = Int32.Parse(AclUser.UserId);
                }
                catch (Exception ex)
                {
                    FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPACLBase->CurrentACLSPGroupId", AclUser.UserId + " is not an int.");
                    FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPACLBase->CurrentACLSPGroupId", ex.Message);
                }
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPACLBase->CurrentACLSPGroupId", "groupId->" + groupId);
                return groupId;
            }
        }

        public abstract bool IsValid();     
    }
}
