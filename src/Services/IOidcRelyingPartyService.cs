using Jalvavik.Api.Auth.Identity.Sso.Oidc.Dto;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Services;

/// <summary>
/// Interface for the OIDC relying-party service (the OIDC analogue of the SAML IdP service).
/// An OIDC "app" is a registered OpenIddict application (<c>client_id</c>) — the relying party —
/// scoped to a tenant project. The OP authenticates users through the workspace credential +
/// two-factor flow and issues tokens/ID tokens to registered relying parties.
/// </summary>
public interface IOidcRelyingPartyService
{
    Task<OidcRelyingPartyResponse> CreateRelyingPartyAsync(string project, OidcRelyingPartyRequest request);

    Task<IReadOnlyCollection<OidcRelyingPartyResponse>> ListRelyingPartiesAsync(string project);

    Task<bool> DeleteRelyingPartyAsync(string project, string clientId);

    /// <summary>
    /// Revokes every authorization/client belonging to an identity's access to a relocated/removed project,
    /// so refresh tokens can't mint new sessions (mirror of SAML <c>RevokeAccountAccessAsync</c>).
    /// </summary>
    Task RevokeAccountAccessAsync(string project, string accountId);

    /// <summary>
    /// Revokes the authorizations/tokens a single subject (<paramref name="accountId"/> = OpenIddict subject)
    /// holds for one relying party, used when a project user is removed so their grant can't be refreshed.
    /// </summary>
    Task RevokeApplicationAccessForSubjectAsync(string? clientId, string accountId);
}
