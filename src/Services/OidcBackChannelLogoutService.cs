/*
 * Builds a signed logout token for one relying party and POSTs it as a form field to that party's
 * back-channel logout URL. NotifyLogoutAsync skips empty URLs and calls BuildLogoutTokenAsync,
 * which combines the active signing credentials and the configured issuer into a short-lived JWT
 * carrying sub, jti and events claims. Non-success responses are logged as warnings and exceptions
 * are logged, so a notification never fails its caller.
 */
using System.Net.Http;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Abstract;
using Jalvavik.Api.Auth.Tokens;
using Jalvavik.Monitoring.Abstract;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Services;

/// <summary>
/// Notifies the back-channel logout endpoint of relying parties.
/// </summary>
internal class OidcBackChannelLogoutService : IOidcBackChannelLogoutService
{
    /// <summary>
    /// Each token expires two minutes after it is issued, because Expires is computed as the
    /// current UTC time plus this span.
    /// </summary>
    private static readonly TimeSpan LogoutTokenLifetime = TimeSpan.FromMinutes(2);

    private readonly IOidcSigningKeyService _signingKeyService;
    private readonly ISupportOidcIdPConfigurator _configurator;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IMonitoringService<OidcBackChannelLogoutService> _monitoring;

    public OidcBackChannelLogoutService(
        IOidcSigningKeyService signingKeyService,
        ISupportOidcIdPConfigurator configurator,
        IHttpClientFactory httpClientFactory,
        IMonitoringService<OidcBackChannelLogoutService> monitoring)
    {
        _signingKeyService = signingKeyService;
        _configurator = configurator;
        _httpClientFactory = httpClientFactory;
        _monitoring = monitoring;
    }

    public async Task NotifyLogoutAsync(string clientId, string backChannelLogoutUri, string subject)
    {
        // A party with no URL is skipped without building a token or writing any log entry.
        if (string.IsNullOrEmpty(backChannelLogoutUri))
        {
            return;
        }

        try
        {
            var logoutToken = await BuildLogoutTokenAsync(clientId, subject);

            // The named client takes its settings, such as timeouts and handlers, from whatever
            // was registered under this name.
            var httpClient = _httpClientFactory.CreateClient(OidcConsts.BackChannelLogoutHttpClientName);
            using var response = await httpClient.PostAsync(
                backChannelLogoutUri,
                new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["logout_token"] = logoutToken,
                }));

            // A non-success status is only logged as a warning, and the method still completes
            // normally.
            if (!response.IsSuccessStatusCode)
            {
                _monitoring.LogWarning("Back-channel logout to {0} for client {1} returned status {2}.",
                    backChannelLogoutUri, clientId, (int)response.StatusCode);
            }
        }
        catch (Exception exception)
        {
            // A failed notification of one relying party must not stop the others.
            _monitoring.LogException($"Back-channel logout to {backChannelLogoutUri} for client {clientId} failed.", exception);
        }
    }

    private async Task<string> BuildLogoutTokenAsync(string clientId, string subject)
    {
        // The credentials are fetched on every call, so each token is signed with whichever key is
        // active at that moment.
        var credentials = await _signingKeyService.GetActiveSigningCredentialsAsync();

        // The audience is the client id, so the token targets exactly one relying party. The jti
        // of 32 random characters makes each token distinct. IssuedAt and Expires come from two
        // separate UtcNow reads, which makes them about two minutes apart.
        var descriptor = new SecurityTokenDescriptor
        {
            Issuer = _configurator.GetOidcIssuer(),
            Audience = clientId,
            IssuedAt = DateTime.UtcNow,
            Expires = DateTime.UtcNow.Add(LogoutTokenLifetime),
            SigningCredentials = credentials,
            Claims = new Dictionary<string, object>
            {
                ["sub"] = subject,
                ["jti"] = TokensUtil.GenerateRandomString(32),
                ["events"] = new Dictionary<string, object>
                {
                    // The event member must be present; its value is an empty object.
                    ["http://schemas.openid.net/event/backchannel-logout"] = new Dictionary<string, object>(),
                },
            },
        };

        // CreateToken signs the token with the descriptor's credentials, and WriteToken serializes
        // it to the compact header.payload.signature form.
        var handler = new JwtSecurityTokenHandler();
        var token = handler.CreateToken(descriptor);

        return handler.WriteToken(token);
    }
}
