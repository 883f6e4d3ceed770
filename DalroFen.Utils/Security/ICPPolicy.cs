/*
 * Contract combining an AclDTO, an Authenticate check and a view-request flag.
 */
using DalroFen.Utils.XmlRepositories.Domains;

namespace DalroFen.Utils.Security
{
    public interface ICPPolicy
    {
        bool Authenticate();

        AclDTO Acl { get; set; }
        bool IsViewRequest { get; set; }
    }
}
