using Microsoft.IdentityModel.Tokens;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Services;

/// <summary>
/// The signing and encryption credentials of the OpenID Connect server identity.
/// </summary>
public sealed record OidcServerCredentials(SigningCredentials Signing, EncryptingCredentials Encryption);
