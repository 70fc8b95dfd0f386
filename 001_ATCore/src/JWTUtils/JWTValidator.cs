using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using ATCore.Components.Licensing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

namespace JWTUtils
{
    /// <summary>
    /// Checks a token's signature against the signing keys that the authentication server publishes
    /// in its OpenID Connect metadata (under Licensing:NSL:Url), and its lifetime. The metadata and
    /// keys are fetched on first use and cached by the configuration manager; a token signed with a
    /// key that is not in the cached set makes it fetch the keys again once before giving up.
    /// </summary>
    public class JWTValidator : IJWTValidator
    {
        private const string METADATA_PATH = "sso/oidc1/.well-known/openid-configuration";

        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<JWTValidator> _logger;
        private readonly object _lock = new();
        private ConfigurationManager<OpenIdConnectConfiguration> _configurationManager;

        public JWTValidator(IServiceProvider serviceProvider, ILogger<JWTValidator> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        private ConfigurationManager<OpenIdConnectConfiguration> ConfigurationManager
        {
            get
            {
                lock (_lock)
                {
                    if (_configurationManager == null)
                    {
                        var nslSettings = _serviceProvider.GetRequiredService<IOptions<NSLSettings>>().Value;
                        var metadataAddress = new UriBuilder(nslSettings.Url) { Path = METADATA_PATH }.Uri.AbsoluteUri;
                        // The retriever keeps its default of https only.
                        var retriever = new HttpDocumentRetriever(_serviceProvider.GetRequiredService<HttpClient>());
                        _configurationManager = new ConfigurationManager<OpenIdConnectConfiguration>(
                            metadataAddress, new OpenIdConnectConfigurationRetriever(), retriever);
                    }
                    return _configurationManager;
                }
            }
        }

        private async Task<TokenValidationResult> ValidateAsync(string jwtToken)
        {
            var configuration = await ConfigurationManager.GetConfigurationAsync(CancellationToken.None);
            var result = await ValidateWithKeysAsync(jwtToken, configuration.SigningKeys);

            if (!result.IsValid && result.Exception is SecurityTokenSignatureKeyNotFoundException)
            {
                // The server may have rotated its keys since they were fetched.
                ConfigurationManager.RequestRefresh();
                configuration = await ConfigurationManager.GetConfigurationAsync(CancellationToken.None);
                result = await ValidateWithKeysAsync(jwtToken, configuration.SigningKeys);
            }
            return result;
        }

        private static Task<TokenValidationResult> ValidateWithKeysAsync(string jwtToken, ICollection<SecurityKey> keys)
        {
            var parameters = new TokenValidationParameters
            {
                IssuerSigningKeys = keys,
                ValidateIssuerSigningKey = true,
                RequireSignedTokens = true,
                ValidateLifetime = true,
                ValidateIssuer = false,
                ValidateAudience = false,
            };
            return new JsonWebTokenHandler().ValidateTokenAsync(jwtToken, parameters);
        }

        /// <summary>
        /// Null when the token is invalid or the keys can't be had.
        /// </summary>
        private ClaimsIdentity GetValidIdentity(string jwtToken)
        {
            try
            {
                // Run off the caller's context, since the interface is synchronous.
                var result = Task.Run(() => ValidateAsync(jwtToken)).GetAwaiter().GetResult();
                if (result.IsValid)
                    return result.ClaimsIdentity;

                _logger.LogWarning(result.Exception, "JWT validation failed");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "JWT validation failed");
            }
            return null;
        }

        public bool ValidateToken(string jwtToken)
        {
            return GetValidIdentity(jwtToken) != null;
        }

        public ClaimsPrincipal ValidateAndExtractClaims(string jwtToken)
        {
            var identity = GetValidIdentity(jwtToken);
            return identity != null ? new ClaimsPrincipal(identity) : new ClaimsPrincipal();
        }

        public IEnumerable<Claim> ExtractClaims(string jwtToken)
        {
            return GetValidIdentity(jwtToken)?.Claims ?? Enumerable.Empty<Claim>();
        }
    }
}
