using DalroFen.Utils.XmlRepositories.Domains;

namespace DalroFen.Utils.Security.SharePoint
{
    /// <summary>
    /// Base class for creating specify policy
    /// </summary>
    public abstract class SPPolicyBase :ICPPolicy
    {
        /// <summary>
        /// Gets, Sets policy
        /// </summary>
        public AclDTO Acl { get; set; }

        /// <summary>
        /// Gets, Sets is view request
        /// </summary>
        public bool IsViewRequest { get; set; }

        /// <summary>
        /// Checks the current request against the policy.
        /// </summary>
        /// <returns>True if success, otherwise false.</returns>
        public abstract bool Authenticate();
    }
}
