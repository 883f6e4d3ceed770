using System.Security.Principal;
using System.Threading;

namespace VelsaLin.Security
{
    /// <summary>
    /// The console's current admin: the identity of the principal that LoginForm attached, or null
    /// before login and after logout (CustomPrincipal.Detach puts the earlier principal back).
    /// </summary>
    public class KMContext
    {
        private static readonly KMContext _current = new KMContext();

        public static KMContext Current
        {
            get { return _current; }
        }

        public IIdentity CurrentUser
        {
            get
            {
                CustomPrincipal principal = Thread.CurrentPrincipal as CustomPrincipal;
                return principal == null ? null : principal.Identity;
            }
        }
    }
}
