/*
 * Decides whether the current SharePoint user matches the login name stored on this ACL. IsValid
 * takes the user's login name, swaps in the HTTP identity name for the "system\acount" login, and
 * strips any prefix up to the last '|'. It then compares the names case-insensitively, or compares
 * SIDs instead when the stored name is "UserID". SpWeb and its CurrentUser must be set, since they
 * are read without null checks.
 */
using Microsoft.SharePoint;
using DalroFen.Utils.Log;
using System.Web;

namespace DalroFen.Utils.Security.SharePoint
{
    /// <summary>
    /// This ACL is for test whether current user's login name is valid or not, if this ACL is invalid then we ignore unable to create request.
    /// No specific user.
    /// </summary>
    public class SPSpecialUserACL : SPACLBase
    {
        /// <summary>
        /// SPWeb
        /// </summary>
        public SPWeb SpWeb { get; set; }

        /// <summary>
        /// Read only when the SharePoint login is "system\acount"; otherwise it may stay unset.
        /// </summary>
        public HttpContext HttpContext { get; set; }

        /// <summary>
        /// Return Encrypt(true) or Not Encrypt(false)
        /// </summary>
        /// <returns></returns>
        public override bool IsValid()
        {
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPSpecialUserACL->IsValid", "Begin");
            string currentLoginName = SpWeb.CurrentUser.LoginName;
            if (currentLoginName.ToLower() == "system\\acount")
            {
                currentLoginName = HttpContext.User.Identity.Name;
            }
            // Keeps only the text after the last '|'. For example, "a|b|c" gives "c", and a name
            // without '|' is kept whole.
            currentLoginName = currentLoginName.IndexOf("|") == -1 ? currentLoginName : currentLoginName.Substring(currentLoginName.LastIndexOf("|") + 1);
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPSpecialUserACL->IsValid", "currentLoginName->" + currentLoginName);
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPSpecialUserACL->IsValid", "CurrentACLLoginName->" + AclLoginName);
            if (AclLoginName == "UserID")
            {
                // This tests the name after substitution and stripping, so it holds only if the
                // HTTP identity name also reduces to "system\acount". In that case only the SID
                // "s-1-0-0" matches.
                if (currentLoginName.ToLower() == "system\\acount")
                {
                    FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPSpecialUserACL->IsValid", "(currentLoginName.ToLower() == CurrentACLLoginName.ToLower())->" + (SpWeb.CurrentUser.Sid.ToLower() == "s-1-0-0"));
                    return SpWeb.CurrentUser.Sid.ToLower() == "s-1-0-0";
                }
                else
                {
                    FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPSpecialUserACL->IsValid", "(currentLoginName.ToLower() == CurrentACLLoginName.ToLower())->" + (SpWeb.CurrentUser.Sid.ToLower() == AclSid.ToLower()));
                    return SpWeb.CurrentUser.Sid.ToLower() == AclSid.ToLower();
                }
            }
            else
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPSpecialUserACL->IsValid", "(currentLoginName.ToLower() == CurrentACLLoginName.ToLower())->" + (currentLoginName.ToLower() == AclLoginName.ToLower()));
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPSpecialUserACL->IsValid", "End");
                return currentLoginName.ToLower() == AclLoginName.ToLower();
            }
        }
    }
}
