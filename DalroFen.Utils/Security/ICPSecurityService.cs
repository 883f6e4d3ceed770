/*
 * Contract exposing a settable AclDTO and an Authenticate check.
 */
using System.Security.Principal;
using DalroFen.Utils.XmlRepositories.Domains;

namespace DalroFen.Utils.Security
{
    public interface ICPSecurityService
    {
        AclDTO Acl { get; set; }
        bool Authenticate();
    }
}
