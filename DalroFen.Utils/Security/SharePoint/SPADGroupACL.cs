/*
 * Decides whether the current request's user satisfies a group access entry. It first asks
 * IsInRole with AclLoginName. If that fails and the user is a claims principal, it looks for any
 * claim whose value equals AclUser.UserId or AclLoginName, ignoring case. It reads the static
 * HttpContext.Current, not its own HttpContext property.
 */
using DalroFen.Utils.Log;
using System;
using System.Security.Principal;
using System.Web;

namespace DalroFen.Utils.Security.SharePoint
{
    public class SPADGroupACL : SPACLBase
    {
        public HttpContext HttpContext { get; set; }

        public override bool IsValid()
        {
            // HttpContext.Current is null outside a request, so calling this without a current
            // request throws here.
            bool authenticated = HttpContext.Current.User.IsInRole(AclLoginName);
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPADGroupACL->IsValid", "AclLoginName->" + AclLoginName);
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPADGroupACL->IsValid", "authenticated->" + authenticated);
            if (authenticated == false)
            {
                // Any exception while walking claims is logged and leaves authenticated false.
                try
                {
                    if (HttpContext.Current.User is Microsoft.IdentityModel.Claims.IClaimsPrincipal)
                    {
                        var identityCollection = ((Microsoft.IdentityModel.Claims.IClaimsPrincipal)HttpContext.Current.User).Identities;
                        foreach (Microsoft.IdentityModel.Claims.IClaimsIdentity ident in identityCollection)
                        {
                            // Identities without a claims collection are skipped.
                            if (ident.Claims == null) continue;
                            foreach (Microsoft.IdentityModel.Claims.Claim claim in ident.Claims)
                            {
                                FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPADGroupACL->claim.Value", claim.Value);
                                FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPADGroupACL->AclUser.UserId", AclUser.UserId);
                                // For example, a claim value of "DOMAIN\Sales" matches an
                                // AclLoginName of "domain\sales".
                                if (StringComparer.OrdinalIgnoreCase.Equals(claim.Value, this.AclUser.UserId) ||
                                    StringComparer.OrdinalIgnoreCase.Equals(claim.Value, this.AclLoginName))
                                {
                                    authenticated = true;
                                    // break leaves only the inner claim loop. The outer loop goes
                                    // on over the remaining identities but never sets the result
                                    // back to false.
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPADGroupACL->IsValid", "This server does not support claims base authentication");
                }
            }

            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPADGroupACL->IsValid", "authenticated->" + authenticated);
            return authenticated;
        }
    }
}
