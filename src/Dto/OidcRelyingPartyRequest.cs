using System.ComponentModel.DataAnnotations;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Dto
{
    /// <summary>Administrative request to register an attached OAuth/OIDC client for a project.</summary>
    public class OidcRelyingPartyRequest
    {
        /// <summary>The OAuth client_id the attached application presents.</summary>
        [Required]
        public string ClientId { get; set; }

        /// <summary>
        /// Optional confidential secret. Omit for a public client (SPA/mobile) which must rely on
        /// PKCE instead.
        /// </summary>
        public string? ClientSecret { get; set; }

        /// <summary>Human-readable name shown on the consent screen.</summary>
        [Required]
        public string DisplayName { get; set; }

        /// <summary>Exact-match redirect URIs the attached application may receive tokens/codes on.</summary>
        [Required, MinLength(1)]
        public string[] RedirectUris { get; set; } = [];

        /// <summary>Exact-match post-logout redirect URIs allowed on /account/oidc/logout.</summary>
        public string[] PostLogoutRedirectUris { get; set; } = [];

        /// <summary>
        /// When true an explicit consent screen is shown after each login. When false the login
        /// doubles as consent (suited to first-party apps).
        /// </summary>
        public bool RequiresConsent { get; set; } = true;

        /// <summary>
        /// Optional URI to which back-channel logout tokens are POSTed.
        /// </summary>
        public string? BackChannelLogoutUri { get; set; }

        /// <summary>
        /// Optional custom claims attached to the relying party.
        /// </summary>
        public Dictionary<string, string>? CustomClaims { get; set; }
    }

    /// <summary>Administrative view of a registered relying party.
    /// The client secret is never returned.</summary>
    public class OidcRelyingPartyResponse : Jalvavik.Api.Core.Abstract.BaseApiResponseDto
    {
        public required string Id { get; set; }
        public required string Project { get; set; }
        public required string ClientId { get; set; }
        public required string DisplayName { get; set; }
        public required string[] RedirectUris { get; set; }
        public required string[] PostLogoutRedirectUris { get; set; }
        public required bool RequiresConsent { get; set; }
        public string? BackChannelLogoutUri { get; set; }
        public Dictionary<string, string> CustomClaims { get; set; } = [];
    }
}
