using Microsoft.SharePoint;
using DalroFen.Utils.Log;

namespace DalroFen.Utils.Security.SharePoint
{
    /// <summary>
    /// This policy will block people who are site administrators.  It takes advantage of how SharePoint handles user names.  If it's a Forms Authentication
    /// applied to a SharePoint site, then prefix can be "0#.f|", so we need to take into account the '|' when doing the comparison.
    /// If the request is blocked, then too bad.  Return an Access Denied error.
    /// If the request is not view then we are clear to protect the document.
    /// If the request is a anonymous view.
    /// If the current user is a Super Admin of the Farm or a Site Administrator, then block their access. This is valid for only Site Collection Administrator.
    /// </summary>
    public class SPBlockAdminPolicy : SPPolicyBase
    {
        /// <summary>
        /// SPWeb
        /// </summary>
        public SPWeb SPWeb { get; set; }

        /// <summary>
        /// This policy will block people who are site administrators.  It takes advantage of how SharePoint handles user names.  If it's a Forms Authentication
        /// applied to a SharePoint site, then prefix can be "0#.f|", so we need to take into account the '|' when doing the comparison.
        /// If the request is blocked, then too bad.  Return an Access Denied error.
        /// If the request is not view then we are clear to protect the document.
        /// If the request is a anonymous view.
        /// If the current user is a Super Admin of the Farm or a Site Administrator, then block their access. This is valid for only Site Collection Administrator.
        /// </summary>
        /// <returns></returns>
        public override bool Authenticate()
        {
            // An anonymous visitor has no CurrentUser.
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPBlockAdminPolicy->Authenticate", "SPWeb.CurrentUser.Sid.ToUpper()->" + SPWeb.CurrentUser?.Sid.ToUpper());
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPBlockAdminPolicy->Authenticate", "SPWeb.CurrentUser.IsSiteAdmin->" + SPWeb.CurrentUser?.IsSiteAdmin);
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPIncludeSecurity->Authenticate", "SPWeb.CurrentUser.AllowView->" + Acl.AllowView);
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPIncludeSecurity->Authenticate", "SPWeb.CurrentUser.IsViewRequest->" + IsViewRequest);

            // The user counts as blocked when the SID is "S-1-0-0" or the user is a site
            // administrator; the comparison is upper-case. An anonymous visitor passes only on a
            // permitted view.
            bool isBlockedUser = SPWeb.CurrentUser == null || SPWeb.CurrentUser.Sid.ToUpper() == "S-1-0-0" || SPWeb.CurrentUser.IsSiteAdmin;
            // The request passes when the ACL allows view on a view request. Otherwise it passes
            // only for users who are not blocked, so a blocked user gets through on a permitted
            // view and nowhere else.
            return (Acl.AllowView && IsViewRequest) || (!isBlockedUser);
        }
    }
}
