namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Abstract;

/// <summary>
/// Marks the host's permission set as holding the <c>OidcRelyingParties</c> permission of the admin API.
/// </summary>
public interface IHasOidcRelyingPartyPermissions;
