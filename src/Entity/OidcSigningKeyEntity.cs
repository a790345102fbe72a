namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Entity
{
    /// <summary>
    /// Persisted signing key. Retiring a key keeps it in the table (with RetiredAt set) so it
    /// can continue verifying tokens already in flight.
    /// </summary>
    public class OidcSigningKeyEntity
    {
        public string Id { get; set; }
        public string Kid { get; set; }
        public string Algorithm { get; set; }
        public string PrivateKeyPem { get; set; }
        public string PublicKeyPem { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? RetiredAt { get; set; }
    }
}
