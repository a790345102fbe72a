/*
 * Storage shape for an issued token, tied to an application and optionally an authorization
 * through nullable string ids, with its payload and status as plain strings.
 */
namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Entity
{
    public class OidcTokenEntity
    {
        public string Id { get; set; }

        public string? ApplicationId { get; set; }

        public string? AuthorizationId { get; set; }

        /// <summary>
        /// The three lifecycle dates are nullable, so null means unset; nothing here enforces
        /// creation before redemption or expiry.
        /// </summary>
        public DateTime? CreationDate { get; set; }

        public DateTime? ExpirationDate { get; set; }

        public string? Payload { get; set; }

        public string? Properties { get; set; }

        public DateTime? RedemptionDate { get; set; }

        public string? ReferenceId { get; set; }

        public string? Status { get; set; }

        public string? Subject { get; set; }

        public string? Type { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }
    }
}
