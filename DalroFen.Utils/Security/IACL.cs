/*
 * Contract for an ACL entry: its AclUserDTO, login name, SID, group id and validity check.
 */
using DalroFen.Utils.XmlRepositories.Domains;

namespace DalroFen.Utils.Security
{
    public interface IACL
    {
        AclUserDTO AclUser { get; set; }
        string AclLoginName { get; }
        string AclSid { get; }
        int AclSPGroupId { get; }
        bool IsValid();
    }
}
