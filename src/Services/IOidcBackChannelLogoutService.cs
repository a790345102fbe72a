namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Services;

/// <summary>
/// Delivers an OIDC back-channel logout token to an application when an identity's access to that
/// application is revoked (e.g. deprovisioning).
/// </summary>
public interface IOidcBackChannelLogoutService
{
    Task NotifyLogoutAsync(string? clientId, string? backChannelLogoutUri, string? subject);
}
