/*
 * Maps an ACL's AccessType to the policy object that enforces it: 0 gives SPNonePolicy, 1
 * SPBlockAdminPolicy, 2 SPIncludeSecurity and 3 SPExcludeSecurity. Each policy receives the ACL
 * and the view-request flag, plus the HttpContext and/or SPWeb its case sets.
 */
using DalroFen.Utils.Log;
using DalroFen.Utils.Security.SharePoint;
using DalroFen.Utils.XmlRepositories.Domains;
using Microsoft.SharePoint;
using System.Web;

namespace DalroFen.Utils.Security.SharePoint
{
    public class SPPolicyFactory
    {
        public static ICPPolicy CreateInstance(HttpContext httpContext, SPWeb spWeb, AclDTO acl, bool isViewRequest)
        {
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPPolicyFactory->CreateInstance", "Begin");
            // acl is used before any null check, so a null acl throws here.
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPPolicyFactory->CreateInstance", "aclType->" + acl.AccessType);
            ICPPolicy policy = null;
            // Any AccessType other than 0 to 3 matches no case and leaves policy null, which is
            // returned to the caller.
            switch (acl.AccessType)
            {
                case 0:
                    // SPNonePolicy gets no SPWeb and SPBlockAdminPolicy gets no HttpContext; those
                    // properties keep their defaults.
                    policy = new SPNonePolicy
                    {
                         HttpContext = httpContext,
                         Acl = acl,
                         IsViewRequest = isViewRequest
                    };
                    break;
                case 1:
                    policy = new SPBlockAdminPolicy
                    {
                        SPWeb = spWeb,
                        Acl = acl,
                        IsViewRequest = isViewRequest
                    };
                    break;
                case 2:
                    policy = new SPIncludeSecurity
                    {
                        HttpContext = httpContext,
                        SPWeb = spWeb,
                        Acl = acl,
                        IsViewRequest = isViewRequest
                    };
                    break;
                case 3:
                    policy = new SPExcludeSecurity
                    {
                        HttpContext = httpContext,
                        SPWeb = spWeb,
                        Acl = acl,
                        IsViewRequest = isViewRequest
                    };
                    break;
            }

            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPPolicyFactory->CreateInstance", "End");
            return policy;
        }
    }
}
