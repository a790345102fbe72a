using System.Collections.Immutable;
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using OpenIddict.Abstractions;
using Dapper.Transaction;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Abstract;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Entity;
using Jalvavik.Api.Data;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Stores;

/// <summary>
/// Provides methods allowing to manage the persistence store for the scopes.
/// </summary>
internal class OidcScopeStore([FromKeyedServices(OidcConsts.UnitOfWorkName)] IUnitOfWork<IDbTransaction> unitOfWork) : IOpenIddictScopeStore<OidcScopeEntity>
{

    /// <summary>
    /// Every filtered lookup in this store (CountAsync and GetAsync with a query, both ListAsync
    /// overloads, FindByNamesAsync, FindByResourceAsync) loads all OidcScope rows through
    /// GetAllAsync and filters them in memory. Query delegates run as LINQ to Objects, not as SQL,
    /// so their cost grows with the number of scopes.
    /// </summary>
    private readonly IUnitOfWork<IDbTransaction> _unitOfWork = unitOfWork;

    /// <summary>
    /// Returns the number of scopes in the database.
    /// </summary>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns> The number of scopes in the database.</returns>
    public ValueTask<long> CountAsync(CancellationToken cancellationToken) 
        => new(_unitOfWork.ReadAsync(
            async transaction => await transaction
                .ExecuteScalarAsync<long>("SELECT COUNT(*) FROM OidcScope")));

    /// <summary>
    /// Returns the number of scopes that match the specified query.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>The number of scopes that match the specified query.</returns>
    public async ValueTask<long> CountAsync<TResult>(Func<IQueryable<OidcScopeEntity>, IQueryable<TResult>> query, CancellationToken cancellationToken) 
        => query((await GetAllAsync()).AsQueryable()).LongCount();

    /// <summary>
    /// Creates a new scope.
    /// </summary>
    /// <param name="scope">The scope to create.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns> A <see cref="ValueTask"/> that represents the asynchronous operation.</returns>
    public async ValueTask CreateAsync(OidcScopeEntity scope, CancellationToken cancellationToken) 
        => await _unitOfWork.WriteAsync(
        async transaction => await transaction.ExecuteAsync(
            """
            INSERT INTO OidcScope (Id, Description, Descriptions, DisplayName, DisplayNames, Name, Properties, Resources, CreatedAt, UpdatedAt)
            VALUES (@Id, @Description, @Descriptions, @DisplayName, @DisplayNames, @Name, @Properties, @Resources, @CreatedAt, @UpdatedAt)
            """, scope));

    /// <summary>
    /// Removes an existing scope.
    /// </summary>
    /// <param name="scope">The scope to delete.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>A <see cref="ValueTask"/> that represents the asynchronous operation.</returns>
    public async ValueTask DeleteAsync(OidcScopeEntity scope, CancellationToken cancellationToken) 
        => await _unitOfWork.WriteAsync(
            async transaction => await transaction.ExecuteAsync(
            """
            DELETE FROM OidcScope WHERE Id = @Id
            """, new { scope.Id }));

    /// <summary>
    /// Retrieves a scope using its unique identifier.
    /// </summary>
    /// <param name="identifier">The unique identifier associated with the scope.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>
    /// A <see cref="ValueTask"/> that represents the asynchronous operation, 
    /// whose result returns the scope corresponding to the specified unique identifier.
    /// </returns>
    public ValueTask<OidcScopeEntity?> FindByIdAsync(string identifier, CancellationToken cancellationToken) 
        => new(_unitOfWork.ReadAsync(
            async transaction => await transaction
                .QueryFirstOrDefaultAsync<OidcScopeEntity>(
                    """
                    SELECT * FROM OidcScope WHERE Id = @identifier
                    """, new { identifier })));

    /// <summary>
    /// Retrieves a scope using its name.
    /// </summary>
    /// <param name="name">The name associated with the scope.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>
    /// A <see cref="ValueTask"/> that represents the asynchronous operation, 
    /// whose result returns the scope corresponding to the specified name.
    /// </returns>
    public ValueTask<OidcScopeEntity?> FindByNameAsync(string name, CancellationToken cancellationToken) 
        => new(_unitOfWork.ReadAsync(
            async transaction => await transaction
                .QueryFirstOrDefaultAsync<OidcScopeEntity>(
                    """
                    SELECT * FROM OidcScope WHERE Name = @name
                    """, new { name })));

    /// <summary>
    /// Retrieves all the scopes corresponding to the specified names.
    /// </summary>
    /// <param name="names">The names associated with the scopes.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns> All the entities associated with the specified names.</returns>
    public async IAsyncEnumerable<OidcScopeEntity> FindByNamesAsync(ImmutableArray<string> names, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The set uses the default ordinal string comparer, so name matching is case-sensitive and
        // duplicate names collapse. An empty array yields nothing. A default ImmutableArray throws
        // when it is spread into the set.
        HashSet<string> set = [.. names];
        // Loads the full table even when only one name is asked for.
        foreach (var item in await GetAllAsync())
        {
            // A scope with a null Name is never returned, even if names contains null.
            if (item.Name != null && set.Contains(item.Name))
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Retrieves all the scopes that contain the specified resource.
    /// </summary>
    /// <param name="resource">The resource associated with the scopes.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>All the entities associated with the specified resource.</returns>
    public async IAsyncEnumerable<OidcScopeEntity> FindByResourceAsync(string resource, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var item in await GetAllAsync())
        {
            // Resources is parsed from its stored JSON on every row. The match is exact and
            // case-sensitive, and a scope with no resources never matches.
            if (OidcStoreJsonHelpers.ReadArray(item.Resources).Contains(resource, StringComparer.Ordinal))
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Executes the specified query and returns the first element.
    /// </summary>
    /// <typeparam name="TState">The state type.</typeparam>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// <param name="state">The optional state.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>The first element returned when executing the query.</returns>
    public async ValueTask<TResult?> GetAsync<TState, TResult>(Func<IQueryable<OidcScopeEntity>, TState, IQueryable<TResult>> query, TState state, CancellationToken cancellationToken) 
        => query((await GetAllAsync()).AsQueryable(), state).FirstOrDefault();

    /// <summary>
    /// Retrieves the description associated with a scope.
    /// </summary>
    /// <param name="scope">The scope.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>
    /// A <see cref="ValueTask"/> that represents the asynchronous operation, 
    /// whose result returns the description associated with the specified scope.
    /// </returns>
    public ValueTask<string?> GetDescriptionAsync(OidcScopeEntity scope, CancellationToken cancellationToken)
    {
        // The getters here only read the passed entity and throw ArgumentNullException for null.
        // None of them touches the database.
        ArgumentNullException.ThrowIfNull(scope);
        return new (scope.Description);
    }

    /// <summary>
    /// Retrieves the description corresponding to a scope in all the supported languages.
    /// </summary>
    /// <param name="scope">The scope.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>All the descriptions associated with the scope, indexed by culture name.</returns>
    public ValueTask<ImmutableDictionary<CultureInfo, string>> GetDescriptionsAsync(OidcScopeEntity scope, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        // The culture dictionary is rebuilt from the serialized Descriptions column on each call.
        return new(OidcStoreJsonHelpers.ReadCultureDictionary(scope.Descriptions));
    }

    /// <summary>
    /// Retrieves the display name associated with a scope.
    /// </summary>
    /// <param name="scope">The scope.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>
    /// A <see cref="ValueTask"/> that represents the asynchronous operation, 
    /// whose result returns the display name associated with the specified scope.
    /// </returns>
    public ValueTask<string?> GetDisplayNameAsync(OidcScopeEntity scope, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        return new (scope.DisplayName);
    }

    /// <summary>
    /// Retrieves the display name corresponding to a scope in all the supported languages.
    /// </summary>
    /// <param name="scope">The scope.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>All the display names associated with the scope, indexed by culture name.</returns>
    public ValueTask<ImmutableDictionary<CultureInfo, string>> GetDisplayNamesAsync(OidcScopeEntity scope, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        // Parsed from the serialized DisplayNames column on each call, the same way as the
        // descriptions.
        return new(OidcStoreJsonHelpers.ReadCultureDictionary(scope.DisplayNames));
    }

    /// <summary>
    /// Retrieves the unique identifier associated with a scope.
    /// </summary>
    /// <param name="scope">The scope.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>
    /// A <see cref="ValueTask"/> that represents the asynchronous operation, 
    /// whose result returns the unique identifier associated with the specified scope.
    /// </returns>
    public ValueTask<string?> GetIdAsync(OidcScopeEntity scope, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        return new (scope.Id);
    }

    /// <summary>
    /// Retrieves the name associated with a scope.
    /// </summary>
    /// <param name="scope">The scope.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>
    /// A <see cref="ValueTask"/> that represents the asynchronous operation, 
    /// whose result returns the name associated with the specified scope.
    /// </returns>
    public ValueTask<string?> GetNameAsync(OidcScopeEntity scope, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        return new (scope.Name);
    }

    /// <summary>
    /// Retrieves the additional properties associated with a scope.
    /// </summary>
    /// <param name="scope">The scope.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>
    /// A <see cref="ValueTask"/> that represents the asynchronous operation, 
    /// whose result returns all the additional properties associated with the specified scope.
    /// </returns>
    public ValueTask<ImmutableDictionary<string, JsonElement>> GetPropertiesAsync(OidcScopeEntity scope, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        // Properties are parsed from their stored JSON on each call. Changing them requires
        // SetPropertiesAsync followed by UpdateAsync.
        return new(OidcStoreJsonHelpers.ReadProperties(scope.Properties));
    }

    /// <summary>
    /// Retrieves the resources associated with a scope.
    /// </summary>
    /// <param name="scope">The scope.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>
    /// A <see cref="ValueTask"/> that represents the asynchronous operation, 
    /// whose result returns the resources associated with the specified scope.
    /// </returns>
    public ValueTask<ImmutableArray<string>> GetResourcesAsync(OidcScopeEntity scope, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        // This is the same parsed Resources list that FindByResourceAsync searches.
        return new (OidcStoreJsonHelpers.ReadArray(scope.Resources));
    }

    /// <summary>
    /// Instantiates a new scope.
    /// </summary>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>
    /// A <see cref="ValueTask"/> that represents the asynchronous operation, 
    /// whose result returns a new ScopeEntity instance.
    /// </returns>
    public ValueTask<OidcScopeEntity?> InstantiateAsync(CancellationToken cancellationToken)
        => new(new OidcScopeEntity
        {
            Id = Guid.NewGuid().ToString(),
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        });

    /// <summary>
    /// Retrieves all the scopes.
    /// </summary>
    /// <param name="count">The number of results to return.</param>
    /// <param name="offset">The number of results to skip.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>The scopes.</returns>
    public async IAsyncEnumerable<OidcScopeEntity> ListAsync(int? count, int? offset, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Rows are sorted by Id with ordinal comparison so that offset/count pages stay consistent
        // between calls. Ids are random GUIDs, so this is not creation order.
        IEnumerable<OidcScopeEntity> scopes = (await GetAllAsync()).OrderBy(scope => scope.Id, StringComparer.Ordinal);
        if (offset.HasValue)
        {
            // The offset is applied before the count. For example, offset 20 and count 10 return
            // the 21st to 30th scopes in Id order. A negative offset skips nothing.
            scopes = scopes.Skip(offset.Value);
        }

        if (count.HasValue)
        {
            // A count of zero or less returns no scopes.
            scopes = scopes.Take(count.Value);
        }

        foreach (var item in scopes)
        {
            yield return item;
        }
    }

    /// <summary>
    /// Executes the specified query and returns the corresponding results.
    /// </summary>
    /// <typeparam name="TState">The state type.</typeparam>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// <param name="state">The optional state.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>The results returned when executing the specified query.</returns>
    public async IAsyncEnumerable<TResult> ListAsync<TState, TResult>(Func<IQueryable<OidcScopeEntity>, TState, IQueryable<TResult>> query, TState state, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The query runs over the loaded list, and its results are streamed to the caller as they
        // are produced.
        foreach (var item in query((await GetAllAsync()).AsQueryable(), state))
        {
            yield return item;
        }
    }

    /// <summary>
    /// Sets the description associated with a scope.
    /// </summary>
    /// <param name="scope">The scope.</param>
    /// <param name="description">The description associated with the scope.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>A <see cref="ValueTask"/> that represents the asynchronous operation.</returns>
    public ValueTask SetDescriptionAsync(OidcScopeEntity scope, string? description, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        // Setters change only the in-memory entity. Nothing is stored until CreateAsync or
        // UpdateAsync runs.
        scope.Description = description;
        // A default ValueTask is already completed, so callers never wait on it.
        return default;
    }

    /// <summary>
    /// Sets the description corresponding to a scope in all the supported languages.
    /// </summary>
    /// <param name="scope">The scope.</param>
    /// <param name="descriptions">The descriptions associated with the scope, indexed by culture name.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>A <see cref="ValueTask"/> that represents the asynchronous operation.</returns>
    public ValueTask SetDescriptionsAsync(OidcScopeEntity scope, ImmutableDictionary<CultureInfo, string> descriptions, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        // The dictionary is serialized to JSON text here, at set time, and GetDescriptionsAsync
        // parses it back.
        scope.Descriptions = OidcStoreJsonHelpers.WriteCultureDictionary(descriptions);
        return default;
    }

    /// <summary>
    /// Sets the display name associated with a scope.
    /// </summary>
    /// <param name="scope">The scope.</param>
    /// <param name="name">The display name associated with the scope.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>A <see cref="ValueTask"/> that represents the asynchronous operation.</returns>
    public ValueTask SetDisplayNameAsync(OidcScopeEntity scope, string? name, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        scope.DisplayName = name;
        return default;
    }

    /// <summary>
    /// Sets the display name corresponding to a scope in all the supported languages.
    /// </summary>
    /// <param name="scope">The scope.</param>
    /// <param name="names">The display names associated with the scope, indexed by culture name.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>A <see cref="ValueTask"/> that represents the asynchronous operation.</returns>
    public ValueTask SetDisplayNamesAsync(OidcScopeEntity scope, ImmutableDictionary<CultureInfo, string> names, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        // Stored as JSON text in DisplayNames, the same way as the descriptions.
        scope.DisplayNames = OidcStoreJsonHelpers.WriteCultureDictionary(names);
        return default;
    }

    /// <summary>
    /// Sets the name associated with a scope.
    /// </summary>
    /// <param name="scope">The scope.</param>
    /// <param name="name">The name associated with the scope.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>A <see cref="ValueTask"/> that represents the asynchronous operation.</returns>
    public ValueTask SetNameAsync(OidcScopeEntity scope, string? name, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        scope.Name = name;
        return default;
    }

    /// <summary>
    /// Sets the additional properties associated with a scope.
    /// </summary>
    /// <param name="scope">The scope.</param>
    /// <param name="properties">All the additional properties associated with the scope.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns> A <see cref="ValueTask"/> that represents the asynchronous operation.</returns>
    public ValueTask SetPropertiesAsync(OidcScopeEntity scope, ImmutableDictionary<string, JsonElement> properties, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        // Properties are serialized now, so later changes to the passed dictionary are not stored.
        scope.Properties = OidcStoreJsonHelpers.WriteProperties(properties);
        return default;
    }

    /// <summary>
    /// Sets the resources associated with a scope.
    /// </summary>
    /// <param name="scope">The scope.</param>
    /// <param name="resources">The scope resources.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>A <see cref="ValueTask"/> that represents the asynchronous operation.</returns>
    public ValueTask SetResourcesAsync(OidcScopeEntity scope, ImmutableArray<string> resources, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        // Serialized as a JSON array. FindByResourceAsync and GetResourcesAsync read this column
        // back.
        scope.Resources = OidcStoreJsonHelpers.WriteArray(resources);
        return default;
    }

    /// <summary>
    /// Updates an existing scope.
    /// </summary>
    /// <param name="scope">The scope to update.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>A <see cref="ValueTask"/> that represents the asynchronous operation.</returns>
    public async ValueTask UpdateAsync(OidcScopeEntity scope, CancellationToken cancellationToken)
    {
        // The timestamp is set on the caller's entity before the write, so the entity matches the
        // stored row. Id and CreatedAt are not in the SET list and never change after insert. The
        // affected-row count is discarded, so an unknown Id completes without an error.
        scope.UpdatedAt = DateTime.UtcNow;
        await _unitOfWork.WriteAsync(
        async transaction => await transaction.ExecuteAsync(
            """
            UPDATE OidcScope
            SET Description = @Description, Descriptions = @Descriptions, DisplayName = @DisplayName, DisplayNames = @DisplayNames,
                Name = @Name, Properties = @Properties, Resources = @Resources, UpdatedAt = @UpdatedAt
            WHERE Id = @Id
            """, scope));
    }

    /// <summary>
    /// Retrieves all the scopes.
    /// </summary>
    /// <returns> A <see cref="Task"/> that represents the asynchronous operation whose result returns all the scopes.</returns>
    private Task<IEnumerable<OidcScopeEntity>> GetAllAsync() 
        => _unitOfWork.ReadAsync(
        async transaction => await transaction
            .QueryAsync<OidcScopeEntity>("SELECT * FROM OidcScope"));
}
