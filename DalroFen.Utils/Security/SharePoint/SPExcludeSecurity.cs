/*
 * Decides whether the current request may proceed under an exclude-style ACL by walking the ACL's
 * user entries and, for each, running three checks in turn: special user, portal group, then
 * directory group. Each check receives the entry plus the web and/or HTTP context inherited from
 * the base policy. A match on any check, or an exception from one, denies access, and only a full
 * pass with no match grants it. The view bypass is tested again at the start of each iteration, so
 * it only takes effect when the list has at least one entry.
 */
using System;
using DalroFen.Utils.Log;
using DalroFen.Utils.Resources;

namespace DalroFen.Utils.Security.SharePoint
{
    /// <summary>
    /// Exclude policy: access is denied when any listed entry matches the current user and granted
    /// when none match.
    /// </summary>
    public class SPExcludeSecurity : SPSpecialPolicyBase
    {
        /// <summary>
        /// Returns true to allow access. It reads the inherited Acl, SPWeb, HttpContext and
        /// IsViewRequest, so these must be set before the call; HttpContext.User is dereferenced
        /// without a null check in the logging below.
        /// </summary>
        public override bool Authenticate()
        {
            FileLog.WriteDebug(DebugLocation.CommonLibraries,
                                "SPExcludeSecurity->Authenticate",
                                "Begin");
            // Entries are tried in list order, and the first entry that matches or throws decides
            // the result. For example, with entries A then B, if A's portal group check throws, B
            // is never examined and access is denied.
            foreach (var user in Acl.Users)
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries,
                                   "SPExcludeSecurity->Authenticate",
                                    "userID->" + user.UserId);
                FileLog.WriteDebug(DebugLocation.CommonLibraries,
                                   "SPExcludeSecurity->Authenticate",
                                    "userLoginName->" + user.UserName);

                FileLog.WriteDebug(DebugLocation.CommonLibraries,
                                   "SPIncludeSecurity->Authenticate",
                                   "HttpContext.User.Identity.Name->" + HttpContext.User.Identity.Name);
                FileLog.WriteDebug(DebugLocation.CommonLibraries,
                                   "SPIncludeSecurity->Authenticate",
                                   "SPWeb.CurrentUser.LoginName->" + SPWeb.CurrentUser?.LoginName);
                FileLog.WriteDebug(DebugLocation.CommonLibraries,
                                   "SPIncludeSecurity->Authenticate",
                                   "SPWeb.CurrentUser.AllowView->" + Acl.AllowView);
                FileLog.WriteDebug(DebugLocation.CommonLibraries,
                                   "SPIncludeSecurity->Authenticate",
                                   "SPWeb.CurrentUser.IsViewRequest->" + IsViewRequest);
               

                // This check sits inside the loop, so with an empty user list it never runs and
                // the final return grants access regardless of the view flag.
                if (Acl.AllowView && IsViewRequest)
                {
                    return true;
                }


                // The special-user check gets both the web and the HTTP context, the portal group
                // check only the web, and the directory-group check only the HTTP context.
                IACL specialUserAcl = new SPSpecialUserACL
                {
                    AclUser = user,
                    SpWeb = SPWeb,
                    HttpContext = HttpContext
                };
                try
                {
                    if (specialUserAcl.IsValid())
                    {
                        // A match here means the user is excluded, so true from the check becomes
                        // false for access.
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // The product-log entry depends on a substring of the exception message, so it
                    // is written only when the assembly load failure uses this wording; every
                    // exception still goes to the debug log below.
                    if (ex.Message.Contains(
                        "Could not load file or assembly 'Microsoft.IdentityModel, Version=3.5"))
                    {
                        KMLog.Write(SPResource.ProductName, Severity.Two, SPResource.NoWifPackError);
                    }
                    FileLog.WriteDebug(DebugLocation.CommonLibraries,
                                       "SPIncludeSecurity->Authenticate",
                                       "ex->" + ex);
                    // An exception also yields false, which is the same result as a matched
                    // exclusion.
                    return false;
                }

                // Reached only when the special-user check did not match this entry.
                IACL groupAcl = new SPGroupACL
                {
                    AclUser = user,
                    SPWeb = SPWeb
                };
                try
                {
                    if (groupAcl.IsValid())
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains(
                        "Could not load file or assembly 'Microsoft.IdentityModel, Version=3.5"))
                    {
                        KMLog.Write(SPResource.ProductName, Severity.Two, SPResource.NoWifPackError);
                    }
                    FileLog.WriteDebug(DebugLocation.CommonLibraries,
                                       "SPIncludeSecurity->Authenticate",
                                       "ex->" + ex);
                    return false;
                }
                // Reached only when neither earlier check matched this entry; a miss here moves on
                // to the next entry.
                IACL adGroupAcl = new SPADGroupACL
                {
                    AclUser = user,
                    HttpContext = HttpContext
                };
                try
                {
                    if (adGroupAcl.IsValid())
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains(
                        "Could not load file or assembly 'Microsoft.IdentityModel, Version=3.5"))
                    {
                        KMLog.Write(SPResource.ProductName, Severity.Two, SPResource.NoWifPackError);
                    }
                    FileLog.WriteDebug(DebugLocation.CommonLibraries,
                                       "SPIncludeSecurity->Authenticate",
                                       "ex->" + ex);
                    return false;
                }

            }
            // Reached only when no entry matched and no check threw, including when the list is
            // empty.
            return true;
        }
    }
}
