/*
 * Decides whether the current SharePoint request may proceed under an include-style ACL. Access is
 * granted when the ACL allows viewing and the request is a view, or when any listed ACL user is
 * matched. For each user it tries three checks in a fixed order: a special-user check using the
 * web and HTTP context, a SharePoint group check using the web, and an AD group check using the
 * HTTP context. The first success grants access. HttpContext, SPWeb, Acl and IsViewRequest are
 * read from inherited members.
 */
using System;
using DalroFen.Utils.Log;
using DalroFen.Utils.Resources;

namespace DalroFen.Utils.Security.SharePoint
{
    public class SPIncludeSecurity : SPSpecialPolicyBase
    {
        public override bool Authenticate()
        {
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
            // A view request under a view-allowing ACL returns before any user is checked, so the
            // per-user lookups run only for other requests or when AllowView is false.
            if (Acl.AllowView && IsViewRequest)
            {
                return true;
            }


            // An empty Users list falls through to false.
            foreach (var user in Acl.Users)
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries,
                                   "SPExcludeSecurity->Authenticate",
                                   "userID->"+user.UserId);

                FileLog.WriteDebug(DebugLocation.CommonLibraries,
                                   "SPExcludeSecurity->Authenticate",
                                   "userLoginName->" + user.UserName);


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
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from a check ends the whole method with false, skipping the
                    // remaining checks and users. A failure to load the Microsoft.IdentityModel
                    // 3.5 assembly is also reported to KMLog at Severity.Two with the
                    // NoWifPackError message.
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

                // Reached only when the special-user check returned false without throwing.
                IACL groupAcl = new SPGroupACL
                {
                    AclUser = user,
                    SPWeb = SPWeb
                };
                try
                {
                    if (groupAcl.IsValid())
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // Same handling as the special-user check: log the exception, report a missing
                    // identity assembly, and deny.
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
                // Last check for this user; if it also returns false, the loop moves to the next
                // ACL user.
                IACL adGroupAcl = new SPADGroupACL
                {
                    AclUser = user,
                    HttpContext = HttpContext
                };
                try
                {
                    if (adGroupAcl.IsValid())
                    {
                        return true;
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
            return false;
        }
    }
}
