/*
 * Keeps RSA key pairs in a repository: one active key that signs, plus recently retired keys that
 * are still published. Both read paths generate and persist a new key when no active key exists.
 * Rotation retires the active keys and then generates a new one. Each stored key becomes a pair of
 * signing and encryption credentials built on the same RSA key.
 */
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Entity;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Repository;
using Jalvavik.Api.Auth.Tokens;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Services;

/// <summary>
/// Service for managing OIDC signing and encryption keys.
/// </summary>
internal class OidcSigningKeyService : IOidcSigningKeyService
{
    /// <summary>
    /// The repository receives a cutoff of now minus this window; for example, a call at noon on
    /// day 10 passes noon on day 3.
    /// </summary>
    private static readonly TimeSpan GraceWindow = TimeSpan.FromDays(7);

    private readonly IOidcSigningKeyRepository _repository;

    /// <summary>
    /// Initializes a new instance of the <see cref="OidcSigningKeyService"/> class.
    /// </summary>
    /// <param name="repository">The signing key repository.</param>
    public OidcSigningKeyService(IOidcSigningKeyRepository repository)
    {
        _repository = repository;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyCollection<OidcServerCredentials>> GetServableCredentialsAsync()
    {
        var active = await _repository.GetActiveKeyAsync() ?? await GenerateAndPersistKeyAsync();
        var servable = (await _repository.GetServableKeysAsync(DateTime.UtcNow - GraceWindow)).ToList();
        // A freshly generated active key may be missing from the servable list, so it is appended
        // to keep it published.
        if (!servable.Any(x => x.Id == active.Id))
            servable.Add(active);

        // Ordering by IsActive descending puts true before false.
        return servable
            .OrderByDescending(x => x.IsActive) // The active key first: OpenIddict signs with the first signing credential.
            .Select(x => BuildCredentials(x.Kid, x.PrivateKeyPem))
            .ToList();
    }

    /// <inheritdoc />
    public async Task<SigningCredentials> GetActiveSigningCredentialsAsync()
    {
        var active = await _repository.GetActiveKeyAsync() ?? await GenerateAndPersistKeyAsync();
        return BuildCredentials(active.Kid, active.PrivateKeyPem).Signing;
    }

    /// <inheritdoc />
    public async Task RotateKeyAsync()
    {
        // Retiring first leaves the newly generated key as the only active one.
        await _repository.RetireActiveKeysAsync();
        await GenerateAndPersistKeyAsync();
    }

    private async Task<OidcSigningKeyEntity> GenerateAndPersistKeyAsync()
    {
        // Each key is 2048-bit RSA stored as PEM, with a 16-character random kid and RS256 as its
        // algorithm.
        using var rsa = RSA.Create(2048);
        var entity = new OidcSigningKeyEntity
        {
            Id = Guid.NewGuid().ToString(),
            Kid = TokensUtil.GenerateRandomString(16),
            Algorithm = SecurityAlgorithms.RsaSha256,
            PrivateKeyPem = rsa.ExportPkcs8PrivateKeyPem(),
            PublicKeyPem = rsa.ExportSubjectPublicKeyInfoPem(),
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };
        await _repository.CreateKeyAsync(entity);
        return entity;
    }
    private static OidcServerCredentials BuildCredentials(string kid, string privateKeyPem)
    {
        // The RSA instance is not disposed, because the returned security key keeps using it. The
        // same key serves RS256 signing and RSA-OAEP with A256CBC-HS512 encryption.
        var rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem.AsSpan());

        var key = new RsaSecurityKey(rsa) { KeyId = kid };
        var signing = new SigningCredentials(key, SecurityAlgorithms.RsaSha256);
        var encrypting = new EncryptingCredentials(key, SecurityAlgorithms.RsaOAEP, SecurityAlgorithms.Aes256CbcHmacSha512);
        return new OidcServerCredentials(signing, encrypting);
    }
}
