/*
 * Persists OpenIddict application records in the OidcApplication table, using Dapper over
 * transactions handed out by a keyed unit of work. Reads go through _unitOfWork.ReadAsync and
 * inserts, updates and deletes through WriteAsync. The Get and Set accessors only touch the
 * in-memory entity, converting between stored string columns and the immutable collections
 * OpenIddict expects through OidcStoreJsonHelpers. Changes made by the setters reach the database
 * only when the caller then passes the entity to CreateAsync or UpdateAsync. Every query-based and
 * URI lookup loads the whole table through GetAllAsync and filters it in memory with LINQ.
 */
using System.Collections.Immutable;
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Dapper.Transaction;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using OpenIddict.Abstractions;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Abstract;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Entity;
using Jalvavik.Api.Data;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Stores;

internal class OidcApplicationStore : IOpenIddictApplicationStore<OidcApplicationEntity>
{
    /// <summary>
    /// Shared by every database-touching method here; each call wraps its single SQL statement in a
    /// ReadAsync or WriteAsync delegate that receives the transaction.
    /// </summary>
    private readonly IUnitOfWork<IDbTransaction> _unitOfWork;

    /// <summary>
    /// Resolves the unit of work registered under OidcConsts.UnitOfWorkName, so this store uses
    /// that keyed registration rather than an unkeyed IUnitOfWork.
    /// </summary>
    public OidcApplicationStore(
        [FromKeyedServices(OidcConsts.UnitOfWorkName)] IUnitOfWork<IDbTransaction> unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// Counts rows in SQL, unlike the query overload below, which materialises every application
    /// first.
    /// </summary>
    public ValueTask<long> CountAsync(CancellationToken cancellationToken)
        => new(_unitOfWork.ReadAsync(
            async transaction => await transaction.ExecuteScalarAsync<long>(
                @"SELECT COUNT(*) FROM OidcApplication")));

    /// <summary>
    /// The caller's query runs as LINQ-to-objects over the full row set, so filters and projections
    /// are evaluated in memory and LongCount counts whatever the query yields.
    /// </summary>
    public async ValueTask<long> CountAsync<TResult>(Func<IQueryable<OidcApplicationEntity>, IQueryable<TResult>> query, CancellationToken cancellationToken)
    {
        var all = await GetAllAsync();
        return query(all.AsQueryable()).LongCount();
    }

    public async ValueTask CreateAsync(OidcApplicationEntity application, CancellationToken cancellationToken)
    {
        await _unitOfWork.WriteAsync(
            async transaction => await transaction.ExecuteAsync(
                @"
INSERT INTO OidcApplication (Id, ApplicationType, ClientId, ClientSecret, ClientType, ConsentType, DisplayName, DisplayNames, JsonWebKeySet, Permissions, PostLogoutRedirectUris, Properties, RedirectUris, Requirements, Settings, CreatedAt, UpdatedAt)
VALUES (@Id, @ApplicationType, @ClientId, @ClientSecret, @ClientType, @ConsentType, @DisplayName, @DisplayNames, @JsonWebKeySet, @Permissions, @PostLogoutRedirectUris, @Properties, @RedirectUris, @Requirements, @Settings, @CreatedAt, @UpdatedAt)",
                application),
            true);
    }

    /// <summary>
    /// Only the Id is sent as a parameter; if no row has that Id the DELETE affects nothing and no
    /// error is raised here.
    /// </summary>
    public async ValueTask DeleteAsync(OidcApplicationEntity application, CancellationToken cancellationToken)
    {
        await _unitOfWork.WriteAsync(
            async transaction => await transaction.ExecuteAsync(
                @"DELETE FROM OidcApplication WHERE Id = @Id",
                new { application.Id }),
            true);
    }

    /// <summary>
    /// QueryFirstOrDefaultAsync yields null when no row matches, which this method returns as-is.
    /// </summary>
    public ValueTask<OidcApplicationEntity?> FindByIdAsync(string identifier, CancellationToken cancellationToken)
        => new(_unitOfWork.ReadAsync(
            async transaction => await transaction.QueryFirstOrDefaultAsync<OidcApplicationEntity>(
                "SELECT * FROM OidcApplication WHERE Id = @identifier",
                new { identifier })));

    /// <summary>
    /// Matches ClientId exactly as stored; a miss returns null, and if several rows shared a
    /// ClientId only the first one the database returns would be used.
    /// </summary>
    public ValueTask<OidcApplicationEntity?> FindByClientIdAsync(string identifier, CancellationToken cancellationToken)
        => new(_unitOfWork.ReadAsync(
            async transaction => await transaction.QueryFirstOrDefaultAsync<OidcApplicationEntity>(
                "SELECT * FROM OidcApplication WHERE ClientId = @identifier",
                new { identifier })));

    public async IAsyncEnumerable<OidcApplicationEntity> FindByPostLogoutRedirectUriAsync(string uri, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var all = await GetAllAsync();
        foreach (var entity in all)
        {
            var uris = OidcStoreJsonHelpers.ReadArray(entity.PostLogoutRedirectUris);
            if (uris.Contains(uri, StringComparer.Ordinal))
            {
                yield return entity;
            }
        }
    }

    /// <summary>
    /// Same in-memory, ordinal scan as the post-logout lookup, over the RedirectUris column; more
    /// than one application can be yielded for the same URI.
    /// </summary>
    public async IAsyncEnumerable<OidcApplicationEntity> FindByRedirectUriAsync(string uri, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var all = await GetAllAsync();
        foreach (var entity in all)
        {
            var uris = OidcStoreJsonHelpers.ReadArray(entity.RedirectUris);
            if (uris.Contains(uri, StringComparer.Ordinal))
            {
                yield return entity;
            }
        }
    }

    /// <summary>
    /// Like the other simple getters, this returns the entity property without a database call and
    /// throws ArgumentNullException for a null application.
    /// </summary>
    public ValueTask<string?> GetApplicationTypeAsync(OidcApplicationEntity application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        return new(application.ApplicationType);
    }

    /// <summary>
    /// Runs the caller's query over all rows in memory; FirstOrDefault gives the default of
    /// TResult, such as null, when the query yields nothing.
    /// </summary>
    public async ValueTask<TResult?> GetAsync<TState, TResult>(
        Func<IQueryable<OidcApplicationEntity>, TState, IQueryable<TResult>> query,
        TState state,
        CancellationToken cancellationToken)
    {
        var all = await GetAllAsync();
        return query(all.AsQueryable(), state).FirstOrDefault();
    }

    public ValueTask<string?> GetClientIdAsync(OidcApplicationEntity application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        return new(application.ClientId);
    }

    public ValueTask<string?> GetClientSecretAsync(OidcApplicationEntity application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        return new(application.ClientSecret);
    }

    public ValueTask<string?> GetClientTypeAsync(OidcApplicationEntity application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        return new(application.ClientType);
    }

    public ValueTask<string?> GetConsentTypeAsync(OidcApplicationEntity application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        return new(application.ConsentType);
    }

    public ValueTask<string?> GetDisplayNameAsync(OidcApplicationEntity application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        return new(application.DisplayName);
    }

    /// <summary>
    /// The DisplayNames column holds serialized text; ReadCultureDictionary turns it into the
    /// culture-keyed dictionary, and SetDisplayNamesAsync writes it back with the matching
    /// WriteCultureDictionary.
    /// </summary>
    public ValueTask<ImmutableDictionary<CultureInfo, string>> GetDisplayNamesAsync(OidcApplicationEntity application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        return new(OidcStoreJsonHelpers.ReadCultureDictionary(application.DisplayNames));
    }

    public ValueTask<string?> GetIdAsync(OidcApplicationEntity application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        return new(application.Id);
    }

    /// <summary>
    /// A null or empty column means no key set and returns null; otherwise the stored JSON text is
    /// given to the JsonWebKeySet constructor.
    /// </summary>
    public ValueTask<JsonWebKeySet?> GetJsonWebKeySetAsync(OidcApplicationEntity application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        return new(string.IsNullOrEmpty(application.JsonWebKeySet) ? null : new JsonWebKeySet(application.JsonWebKeySet));
    }

    /// <summary>
    /// Permissions, PostLogoutRedirectUris, RedirectUris and Requirements share one storage form,
    /// read by ReadArray here and written by WriteArray in the matching setters.
    /// </summary>
    public ValueTask<ImmutableArray<string>> GetPermissionsAsync(OidcApplicationEntity application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        return new(OidcStoreJsonHelpers.ReadArray(application.Permissions));
    }

    public ValueTask<ImmutableArray<string>> GetPostLogoutRedirectUrisAsync(OidcApplicationEntity application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        return new(OidcStoreJsonHelpers.ReadArray(application.PostLogoutRedirectUris));
    }

    /// <summary>
    /// Properties keep their JsonElement values, so arbitrary JSON extras stored by OpenIddict
    /// survive the round trip through WriteProperties and ReadProperties.
    /// </summary>
    public ValueTask<ImmutableDictionary<string, JsonElement>> GetPropertiesAsync(OidcApplicationEntity application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        return new(OidcStoreJsonHelpers.ReadProperties(application.Properties));
    }

    public ValueTask<ImmutableArray<string>> GetRedirectUrisAsync(OidcApplicationEntity application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        return new(OidcStoreJsonHelpers.ReadArray(application.RedirectUris));
    }

    public ValueTask<ImmutableArray<string>> GetRequirementsAsync(OidcApplicationEntity application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        return new(OidcStoreJsonHelpers.ReadArray(application.Requirements));
    }

    public ValueTask<ImmutableDictionary<string, string>> GetSettingsAsync(OidcApplicationEntity application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        return new(OidcStoreJsonHelpers.ReadStringDictionary(application.Settings));
    }

    /// <summary>
    /// Builds a new entity without saving it. The Id is a new GUID in string form, and both
    /// timestamps take UTC now; CreateAsync later inserts these values unchanged.
    /// </summary>
    public ValueTask<OidcApplicationEntity> InstantiateAsync(CancellationToken cancellationToken)
        => new(new OidcApplicationEntity
        {
            Id = Guid.NewGuid().ToString(),
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
        });

    /// <summary>
    /// Loads every row, then pages in memory.
    /// </summary>
    public async IAsyncEnumerable<OidcApplicationEntity> ListAsync(int? count, int? offset, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var all = await GetAllAsync();
        // Ordinal ordering by Id gives offset and count a stable meaning between calls: with Ids
        // "a","b","c","d","e", offset 1 and count 2 yield "b" and "c".
        IEnumerable<OidcApplicationEntity> results = all.OrderBy(entity => entity.Id, StringComparer.Ordinal);
        // Skip is applied before Take so the offset counts from the start of the ordered list; an
        // offset past the end leaves nothing to yield.
        if (offset.HasValue)
        {
            results = results.Skip(offset.Value);
        }

        // A null count returns every remaining row; Take with zero or a negative count yields
        // nothing.
        if (count.HasValue)
        {
            results = results.Take(count.Value);
        }

        foreach (var entity in results)
        {
            yield return entity;
        }
    }

    /// <summary>
    /// Query results stream one by one, but only after the whole table has been read, since
    /// GetAllAsync completes before enumeration starts.
    /// </summary>
    public async IAsyncEnumerable<TResult> ListAsync<TState, TResult>(
        Func<IQueryable<OidcApplicationEntity>, TState, IQueryable<TResult>> query,
        TState state,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var all = await GetAllAsync();
        foreach (var entity in query(all.AsQueryable(), state))
        {
            yield return entity;
        }
    }

    /// <summary>
    /// Setters change only the passed entity and return at once; the new value is written to the
    /// table only when UpdateAsync or CreateAsync is called with this entity.
    /// </summary>
    public ValueTask SetApplicationTypeAsync(OidcApplicationEntity application, string? type, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        application.ApplicationType = type;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetClientIdAsync(OidcApplicationEntity application, string? identifier, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        application.ClientId = identifier;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetClientSecretAsync(OidcApplicationEntity application, string? secret, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        application.ClientSecret = secret;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetClientTypeAsync(OidcApplicationEntity application, string? type, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        application.ClientType = type;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetConsentTypeAsync(OidcApplicationEntity application, string? type, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        application.ConsentType = type;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetDisplayNameAsync(OidcApplicationEntity application, string? name, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        application.DisplayName = name;
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// The dictionary is serialized into a single DisplayNames string column rather than stored in
    /// separate rows.
    /// </summary>
    public ValueTask SetDisplayNamesAsync(OidcApplicationEntity application, ImmutableDictionary<CultureInfo, string> names, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        application.DisplayNames = OidcStoreJsonHelpers.WriteCultureDictionary(names);
        return ValueTask.CompletedTask;
    }

    public ValueTask SetJsonWebKeySetAsync(OidcApplicationEntity application, JsonWebKeySet? set, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        // A null set clears the column, which GetJsonWebKeySetAsync then reads back as null;
        // otherwise the set is stored as System.Text.Json output.
        application.JsonWebKeySet = set is null ? null : JsonSerializer.Serialize(set);
        return ValueTask.CompletedTask;
    }

    public ValueTask SetPermissionsAsync(OidcApplicationEntity application, ImmutableArray<string> permissions, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        application.Permissions = OidcStoreJsonHelpers.WriteArray(permissions);
        return ValueTask.CompletedTask;
    }

    public ValueTask SetPostLogoutRedirectUrisAsync(OidcApplicationEntity application, ImmutableArray<string> uris, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        application.PostLogoutRedirectUris = OidcStoreJsonHelpers.WriteArray(uris);
        return ValueTask.CompletedTask;
    }

    public ValueTask SetPropertiesAsync(OidcApplicationEntity application, ImmutableDictionary<string, JsonElement> properties, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        application.Properties = OidcStoreJsonHelpers.WriteProperties(properties);
        return ValueTask.CompletedTask;
    }

    public ValueTask SetRedirectUrisAsync(OidcApplicationEntity application, ImmutableArray<string> uris, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        application.RedirectUris = OidcStoreJsonHelpers.WriteArray(uris);
        return ValueTask.CompletedTask;
    }

    public ValueTask SetRequirementsAsync(OidcApplicationEntity application, ImmutableArray<string> requirements, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        application.Requirements = OidcStoreJsonHelpers.WriteArray(requirements);
        return ValueTask.CompletedTask;
    }

    public ValueTask SetSettingsAsync(OidcApplicationEntity application, ImmutableDictionary<string, string> settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        application.Settings = OidcStoreJsonHelpers.WriteStringDictionary(settings);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Writes every mutable column back for the row with the entity's Id; CreatedAt is absent from
    /// the SET list, so it keeps its inserted value.
    /// </summary>
    public async ValueTask UpdateAsync(OidcApplicationEntity application, CancellationToken cancellationToken)
    {
        // UpdatedAt is set on the entity before the statement runs, so the caller's instance and
        // the stored row carry the same timestamp.
        application.UpdatedAt = DateTime.UtcNow;
        await _unitOfWork.WriteAsync(
            async transaction => await transaction.ExecuteAsync(
                @"
UPDATE OidcApplication
SET ApplicationType = @ApplicationType, ClientId = @ClientId, ClientSecret = @ClientSecret, ClientType = @ClientType,
    ConsentType = @ConsentType, DisplayName = @DisplayName, DisplayNames = @DisplayNames, JsonWebKeySet = @JsonWebKeySet,
    Permissions = @Permissions, PostLogoutRedirectUris = @PostLogoutRedirectUris, Properties = @Properties,
    RedirectUris = @RedirectUris, Requirements = @Requirements, Settings = @Settings, UpdatedAt = @UpdatedAt
WHERE Id = @Id",
                application),
            true);
    }

    /// <summary>
    /// Backs every query-based, listing and URI lookup above; it reads all columns of all rows in
    /// one call, so the cost of those methods grows with the table size.
    /// </summary>
    private Task<IEnumerable<OidcApplicationEntity>> GetAllAsync()
        => _unitOfWork.ReadAsync(
            async transaction => await transaction.QueryAsync<OidcApplicationEntity>(
                "SELECT * FROM OidcApplication"));
}
