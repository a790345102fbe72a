/*
 * Storage shape for an authorization record, linked to an application by ApplicationId, with its
 * scopes, status and subject kept as plain nullable strings.
 */
namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Entity
{
    public class OidcAuthorizationEntity
    {
        public string Id { get; set; }

        public string? ApplicationId { get; set; }

        /// <summary>
        /// CreationDate may be null and is a separate column from the always-present CreatedAt.
        /// </summary>
        public DateTime? CreationDate { get; set; }

        public string? Properties { get; set; }

        public string? Scopes { get; set; }

        public string? Status { get; set; }

        public string? Subject { get; set; }

        public string? Type { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }
    }
}
