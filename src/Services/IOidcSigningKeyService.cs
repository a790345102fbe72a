using Microsoft.IdentityModel.Tokens;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Services;

/// <summary>
/// Manages the OP's server signing keys: ensures an active signing key exists, hands out the
/// resulting <see cref="SigningCredentials"/> to the OpenIddict server (token/ID-token signing)
/// and the current public key set to <c>/.well-known/jwks.json</c>. Keys are persisted encrypted
/// and rotate independently of the SAM's JWT signing keys.
/// </summary>
public interface IOidcSigningKeyService
{
    /// <summary>
    /// Every non-expired signing/encryption key, as OpenIddict server credentials. Feeds BOTH the live
    /// <c>/jwks</c> set and OpenIddict's own validation (issue + refresh-token processing), so a token
    /// signed by ANY served key — including one retired by a rotation but still inside its JWKS cache
    /// TTL — stays honoured by introspection; otherwise an RP refresh right after a rotation 400s.
    /// </summary>
    Task<IReadOnlyCollection<OidcServerCredentials>> GetServableCredentialsAsync();

    Task<SigningCredentials> GetActiveSigningCredentialsAsync();

    Task RotateKeyAsync();
}
