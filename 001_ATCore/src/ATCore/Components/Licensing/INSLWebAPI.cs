/*
 * Token web API: exchanges a one-time token for an auto-login and a refresh token plus redirect
 * URI for a new identity, both asynchronously returning strings. It also reads a JWT's expiration
 * date or whether it has expired.
 */
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ATTray.Components;

namespace ATCore.Components.Licensing
{
    public interface INSLWebAPI
    {
        Task<string> AutoLoginAsync(string otToken, CancellationToken ct); 

        Task<string> RefreshIdentity(string refreshToken, string redirectUri, CancellationToken ct);

        DateTime GetTokenExpirationDate(string jwtToken);

        bool HasTokenExpired(string jwtToken);
    }
}
