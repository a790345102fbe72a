/*
 * Persistence shape for a registered client application. Every descriptive field is a nullable
 * string, so multi-valued data such as redirect URIs fits in single string columns; the class does
 * no parsing or validation.
 */
namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Entity
{
    public class OidcApplicationEntity
    {
        public string Id { get; set; }

        public string? ApplicationType { get; set; }

        public string? ClientId { get; set; }

        public string? ClientSecret { get; set; }

        public string? ClientType { get; set; }

        public string? ConsentType { get; set; }

        public string? DisplayName { get; set; }

        public string? DisplayNames { get; set; }

        public string? JsonWebKeySet { get; set; }

        public string? Permissions { get; set; }

        public string? PostLogoutRedirectUris { get; set; }

        public string? Properties { get; set; }

        public string? RedirectUris { get; set; }

        public string? Requirements { get; set; }

        public string? Settings { get; set; }

        /// <summary>
        /// CreatedAt and UpdatedAt are non-nullable, so they hold DateTime.MinValue until a caller
        /// assigns them.
        /// </summary>
        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }
    }
}
