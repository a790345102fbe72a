/*
 * Storage shape for a scope definition, with every descriptive field held as a nullable string and
 * no validation.
 */
namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Entity
{
    public class OidcScopeEntity
    {
        public string Id { get; set; }

        public string? Description { get; set; }

        /// <summary>
        /// Description/Descriptions and DisplayName/DisplayNames are independent columns; nothing
        /// here keeps each pair consistent.
        /// </summary>
        public string? Descriptions { get; set; }

        public string? DisplayName { get; set; }

        public string? DisplayNames { get; set; }

        public string? Name { get; set; }

        public string? Properties { get; set; }

        public string? Resources { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }
    }
}
