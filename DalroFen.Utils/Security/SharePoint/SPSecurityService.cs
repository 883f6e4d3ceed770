/*
 * Holds the request's context, web, ACL and view flag, and on Authenticate asks SPPolicyFactory
 * for a policy built from those current values and returns that policy's verdict.
 */
using System.Web;
using DalroFen.Utils.XmlRepositories.Domains;
using Microsoft.SharePoint;

namespace DalroFen.Utils.Security.SharePoint
{
    public class SPSecurityService : ICPSecurityService
    {
        public HttpContext HttpContext { get; set; }
        public SPWeb SPWeb { get; set; }
        public bool IsViewRequest { get; set; }
        public AclDTO Acl { get; set; }

        public bool Authenticate()
        {
            return SPPolicyFactory.CreateInstance(
                        HttpContext,
                        SPWeb,
                        Acl,
                        IsViewRequest).Authenticate();
        }
    }
}
