// Stand-in for Windows Identity Foundation's Microsoft.IdentityModel.Claims (not served here):
// the claims principal and identity that a claims-based login puts on HttpContext.User, and
// their claims.
using System.Collections.Generic;
using System.Security.Principal;

namespace Microsoft.IdentityModel.Claims
{
    public interface IClaimsPrincipal : IPrincipal
    {
        IList<IClaimsIdentity> Identities { get; }
    }

    public interface IClaimsIdentity : IIdentity
    {
        IList<Claim> Claims { get; }
    }

    public class Claim
    {
        public Claim(string claimType, string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }
}
