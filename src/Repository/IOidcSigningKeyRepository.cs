using Jalvavik.Api.Auth.Identity.Sso.Oidc.Entity;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Repository;

/// <summary>
/// Interface for the signing key repository, with a set of methods for setting up entities to <see cref="OidcSigningKeyEntity"/>
/// </summary>
public interface IOidcSigningKeyRepository
{
    Task<OidcSigningKeyEntity?> GetActiveKeyAsync();

    Task<IEnumerable<OidcSigningKeyEntity>> GetServableKeysAsync(DateTime retiredAfter);

    Task<int> CreateKeyAsync(OidcSigningKeyEntity entity);

    Task<int> RetireActiveKeysAsync();
}
