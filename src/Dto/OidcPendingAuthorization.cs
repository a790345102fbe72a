namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Dto
{
    /// <summary>
    /// Everything needed to continue a paused /authorize flow once the user has proven their identity.
    /// A pending token (carried by the form field jalvavik_pending_token) keys this in the in-memory cache.
    /// </summary>
    public class OidcPendingAuthorization
    {
        /// <summary>The authenticated identity account.</summary>
        public required Jalvavik.Api.Auth.Identity.Dto.ApiAuthResponse Account { get; init; }
    }
}
