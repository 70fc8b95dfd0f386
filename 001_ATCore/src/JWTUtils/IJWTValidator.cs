using System.Collections.Generic;
using System.Security.Claims;

namespace JWTUtils
{
    /// <summary>
    /// Performs JWT validation against Selsarex Authentication Server's.
    /// <remarks>Supports all Selsarex's: NPD, NAV, NCL and NSP for centrally managed products.</remarks>
    /// </summary>
    public interface IJWTValidator
    {
        /// <summary>
        /// To be used by login clients to verify the NSLSTToken obtained from NAM is valid before use.
        /// </summary>
        /// <param name="jwtToken">A NAM issued NSLSTToken.</param>
        /// <returns>True, if token signature check and token validation by claims succeeded.</returns>
        bool ValidateToken(string jwtToken);

        /// <summary>
        /// To be used by the new login framework once a NAM issued NSLSTToken is obtained.
        /// </summary>
        /// <param name="jwtToken">A NAM issued NSLSTToken.</param>
        /// <returns>The claims iff the token is valid, or empty collection otherwise.</returns>
        ClaimsPrincipal ValidateAndExtractClaims(string jwtToken);

        /// <summary>
        /// To be used by the new login framework once a NAM issued NSLSTToken is obtained.
        /// </summary>
        /// <param name="jwtToken">A NAM issued NSLSTToken.</param>
        /// <returns>The claims iff the token is valid, or empty collection otherwise.</returns>
        IEnumerable<Claim> ExtractClaims(string jwtToken);
    }
}
