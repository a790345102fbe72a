using Dapper.Transaction;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Abstract;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Entity;
using Jalvavik.Api.Data;
using System.Data;
using Microsoft.Extensions.DependencyInjection;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Repository
{
    /// <summary>
    /// Every query uses the OIDC-keyed unit of work, so signing keys live with the OIDC tables and
    /// not in the main API database.
    /// </summary>
    internal class OidcSigningKeyRepository(
        [FromKeyedServices(OidcConsts.UnitOfWorkName)] IUnitOfWork<IDbTransaction> unitOfWork
    ) : IOidcSigningKeyRepository
    {
        /// <summary>
        /// Returns the current active signing key, or null when none has been provisioned yet.
        /// The newest active row is returned first so the controlled overlap during rotation resolves
        /// to the freshly promoted key.
        /// </summary>
        public Task<OidcSigningKeyEntity?> GetActiveKeyAsync() => unitOfWork.ReadAsync(async transaction =>
            await transaction.QueryFirstOrDefaultAsync<OidcSigningKeyEntity>(
                "SELECT * FROM OidcSigningKey WHERE IsActive = TRUE ORDER BY CreatedAt DESC"));

        /// <summary>
        /// Returns the active key plus any previous keys retired after the specified cutoff. This is
        /// the key-ring that has to stay available so an outgoing key keeps verifying tokens already in flight.
        /// </summary>
        public Task<IEnumerable<OidcSigningKeyEntity>> GetServableKeysAsync(DateTime retiredAfter) =>
            unitOfWork.ReadAsync(async transaction => await transaction.QueryAsync<OidcSigningKeyEntity>(
                "SELECT * FROM OidcSigningKey WHERE IsActive = TRUE OR RetiredAt > @retiredAfter",
                new { retiredAfter }));

        /// <summary>
        /// Dapper binds each @ parameter to the entity property of the same name, so renaming a
        /// property breaks this insert.
        /// </summary>
        public Task<int> CreateKeyAsync(OidcSigningKeyEntity entity) => unitOfWork.WriteAsync(async transaction =>
            await transaction.ExecuteAsync(@"
INSERT INTO OidcSigningKey (Id, Kid, Algorithm, PrivateKeyPem, PublicKeyPem, IsActive, CreatedAt, RetiredAt)
VALUES (@Id, @Kid, @Algorithm, @PrivateKeyPem, @PublicKeyPem, @IsActive, @CreatedAt, @RetiredAt)",
                entity), true);

        /// <summary>
        /// Every active row gets the same UTC timestamp, and 0 is returned when none were active.
        /// Callers of GetServableKeysAsync must pass a UTC cutoff, and a key retired exactly at the
        /// cutoff is excluded because the comparison is strict.
        /// </summary>
        public Task<int> RetireActiveKeysAsync() => unitOfWork.WriteAsync(async transaction =>
            await transaction.ExecuteAsync(
                "UPDATE OidcSigningKey SET IsActive = FALSE, RetiredAt = @now WHERE IsActive = TRUE",
                new { now = DateTime.UtcNow }), true);
    }
}
