/*
 * Stores OpenIddict token entities in an OidcToken table with Dapper, and every query runs inside
 * a read or write callback of a keyed unit of work that supplies the transaction. Lookups by id,
 * reference id, application, authorization or subject filter in SQL. Counting with a query, the
 * filtered FindAsync, both ListAsync overloads and GetAsync instead load every row through
 * GetAllAsync and filter with LINQ in memory. The getters and setters only read or change the
 * entity object, and CreateAsync or UpdateAsync writes it to the table. Dates are held as UTC
 * DateTime and returned as DateTimeOffset with zero offset. Revocation either loads the matching
 * tokens and saves each one, or, for a subject, runs one bulk UPDATE.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Dapper.Transaction;
using Microsoft.Extensions.DependencyInjection;
using OpenIddict.Abstractions;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Abstract;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Entity;
using Jalvavik.Api.Data;
using System.Data;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Stores;

/// <summary>
/// The unit of work is resolved from dependency injection under the key OidcConsts.UnitOfWorkName,
/// not through the unkeyed registration, so the transaction comes from the unit of work registered
/// under that key.
/// </summary>
internal class OidcTokenStore(
    [FromKeyedServices(OidcConsts.UnitOfWorkName)] IUnitOfWork<IDbTransaction> unitOfWork)
    : IOpenIddictTokenStore<OidcTokenEntity>
{
    private readonly IUnitOfWork<IDbTransaction> _unitOfWork = unitOfWork;

    /// <summary>
    /// The database does the counting with COUNT(*), so no rows are loaded, unlike the query
    /// overload below.
    /// </summary>
    public ValueTask<long> CountAsync(CancellationToken cancellationToken)
        => new(_unitOfWork.ReadAsync(async transaction =>
        {
            return await transaction.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM OidcToken");
        }));

    /// <summary>
    /// Every row is read into memory and the caller's LINQ runs over it through AsQueryable, so the
    /// whole table is fetched on each call whatever the query filters.
    /// </summary>
    public async ValueTask<long> CountAsync<TResult>(Func<IQueryable<OidcTokenEntity>, IQueryable<TResult>> query, CancellationToken cancellationToken)
        => query((await GetAllAsync()).AsQueryable()).LongCount();

    /// <summary>
    /// Dapper binds each @-parameter to the token property of the same name, so each column listed
    /// needs a matching property on the entity. Id, CreatedAt and UpdatedAt are normally already
    /// set by InstantiateAsync.
    /// </summary>
    public async ValueTask CreateAsync(OidcTokenEntity token, CancellationToken cancellationToken)
    {
        await _unitOfWork.WriteAsync(async transaction =>
        {
            return await transaction.ExecuteAsync(@"
INSERT INTO OidcToken (Id, ApplicationId, AuthorizationId, CreationDate, ExpirationDate, Payload, Properties, RedemptionDate, ReferenceId, Status, Subject, Type, CreatedAt, UpdatedAt)
VALUES (@Id, @ApplicationId, @AuthorizationId, @CreationDate, @ExpirationDate, @Payload, @Properties, @RedemptionDate, @ReferenceId, @Status, @Subject, @Type, @CreatedAt, @UpdatedAt)", token);
        });
    }

    /// <summary>
    /// Only Id is bound. The affected-row count is discarded, so deleting a token that has no row
    /// finishes without an error.
    /// </summary>
    public async ValueTask DeleteAsync(OidcTokenEntity token, CancellationToken cancellationToken)
    {
        await _unitOfWork.WriteAsync(async transaction =>
        {
            return await transaction.ExecuteAsync("DELETE FROM OidcToken WHERE Id = @Id", new { token.Id });
        });
    }

    /// <summary>
    /// A null argument means that field is not filtered. Subject and client compare
    /// case-sensitively, but status and type ignore case. For example, status "Valid" matches a
    /// stored "valid", while subject "ABC" does not match a stored "abc".
    /// </summary>
    public async IAsyncEnumerable<OidcTokenEntity> FindAsync(string? subject, string? client, string? status, string? type,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var token in await GetAllAsync())
        {
            if (subject is not null && !string.Equals(token.Subject, subject, StringComparison.Ordinal))
            {
                continue;
            }

            if (client is not null && !string.Equals(token.ApplicationId, client, StringComparison.Ordinal))
            {
                continue;
            }

            if (status is not null && !string.Equals(token.Status, status, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (type is not null && !string.Equals(token.Type, type, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            yield return token;
        }
    }

    public async IAsyncEnumerable<OidcTokenEntity> FindByApplicationIdAsync(string identifier,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The whole result is fetched and returned from ReadAsync before the first token is
        // yielded, so enumeration happens after the read callback has finished.
        foreach (var token in await _unitOfWork.ReadAsync(async transaction =>
        {
            return await transaction.QueryAsync<OidcTokenEntity>(@"SELECT * FROM OidcToken WHERE ApplicationId = @identifier", new { identifier });
        }))

        {
            yield return token;
        }
    }

    public async IAsyncEnumerable<OidcTokenEntity> FindByAuthorizationIdAsync(string identifier,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var token in await _unitOfWork.ReadAsync(async transaction =>
        {
            return await transaction.QueryAsync<OidcTokenEntity>(@"SELECT * FROM OidcToken WHERE AuthorizationId = @identifier", new { identifier });
        }))

        {
            yield return token;
        }
    }

    /// <summary>
    /// QueryFirstOrDefaultAsync gives null when no row has this Id, and that null is what the
    /// caller receives for an unknown token.
    /// </summary>
    public ValueTask<OidcTokenEntity?> FindByIdAsync(string identifier, CancellationToken cancellationToken)
        => new(_unitOfWork.ReadAsync(async transaction =>
        {
            return await transaction.QueryFirstOrDefaultAsync<OidcTokenEntity>(@"SELECT * FROM OidcToken WHERE Id = @identifier", new { identifier });
        }));

    /// <summary>
    /// If several rows share a ReferenceId, the token returned is whichever row the database
    /// returns first, since the query has no ORDER BY.
    /// </summary>
    public ValueTask<OidcTokenEntity?> FindByReferenceIdAsync(string identifier, CancellationToken cancellationToken)
        => new(_unitOfWork.ReadAsync(async transaction =>
        {
            return await transaction.QueryFirstOrDefaultAsync<OidcTokenEntity>(@"SELECT * FROM OidcToken WHERE ReferenceId = @identifier", new { identifier });
        }));

    public async IAsyncEnumerable<OidcTokenEntity> FindBySubjectAsync(string subject,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var token in await _unitOfWork.ReadAsync(async transaction =>
        {
            return await transaction.QueryAsync<OidcTokenEntity>(@"SELECT * FROM OidcToken WHERE Subject = @subject", new { subject });
        }))

        {
            yield return token;
        }
    }

    public ValueTask<string?> GetApplicationIdAsync(OidcTokenEntity token, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);

        return new(token.ApplicationId);
    }

    /// <summary>
    /// Like the counting overload, this applies the query to the full in-memory table and returns
    /// its first element, or default when the query yields nothing.
    /// </summary>
    public async ValueTask<TResult?> GetAsync<TState, TResult>(Func<IQueryable<OidcTokenEntity>, TState, IQueryable<TResult>> query,
        TState state, CancellationToken cancellationToken)
        => query((await GetAllAsync()).AsQueryable(), state).FirstOrDefault();

    public ValueTask<string?> GetAuthorizationIdAsync(OidcTokenEntity token, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);

        return new(token.AuthorizationId);
    }

    /// <summary>
    /// The stored DateTime is treated as UTC by attaching a zero offset. The DateTimeOffset
    /// constructor throws if the value's Kind is Local and the local offset is not zero. A stored
    /// 10:00 comes back as 10:00 +00:00.
    /// </summary>
    public ValueTask<DateTimeOffset?> GetCreationDateAsync(OidcTokenEntity token, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);

        return new(token.CreationDate.HasValue ? new DateTimeOffset(token.CreationDate.Value, TimeSpan.Zero) : null);
    }

    public ValueTask<DateTimeOffset?> GetExpirationDateAsync(OidcTokenEntity token, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);

        return new(token.ExpirationDate.HasValue ? new DateTimeOffset(token.ExpirationDate.Value, TimeSpan.Zero) : null);
    }

    public ValueTask<string?> GetIdAsync(OidcTokenEntity token, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);

        return new(token.Id);
    }

    public ValueTask<string?> GetPayloadAsync(OidcTokenEntity token, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);

        return new(token.Payload);
    }

    /// <summary>
    /// The entity keeps properties as a serialized string, and the helper turns that string into
    /// the immutable dictionary the interface returns.
    /// </summary>
    public ValueTask<ImmutableDictionary<string, JsonElement>> GetPropertiesAsync(OidcTokenEntity token, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);

        return new(OidcStoreJsonHelpers.ReadProperties(token.Properties));
    }

    public ValueTask<DateTimeOffset?> GetRedemptionDateAsync(OidcTokenEntity token, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);

        return new(token.RedemptionDate.HasValue ? new DateTimeOffset(token.RedemptionDate.Value, TimeSpan.Zero) : null);
    }

    public ValueTask<string?> GetReferenceIdAsync(OidcTokenEntity token, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);

        return new(token.ReferenceId);
    }

    public ValueTask<string?> GetStatusAsync(OidcTokenEntity token, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);

        return new(token.Status);
    }

    public ValueTask<string?> GetSubjectAsync(OidcTokenEntity token, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);

        return new(token.Subject);
    }

    public ValueTask<string?> GetTypeAsync(OidcTokenEntity token, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);

        return new(token.Type);
    }

    /// <summary>
    /// The Id is a new GUID string. CreatedAt and UpdatedAt each read the clock separately, so they
    /// can differ by a few ticks.
    /// </summary>
    public ValueTask<OidcTokenEntity> InstantiateAsync(CancellationToken cancellationToken)
        => new(new OidcTokenEntity()
        {
            Id = Guid.NewGuid().ToString(),
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        });

    public async IAsyncEnumerable<OidcTokenEntity> ListAsync(int? count, int? offset,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Ordering by Id with an ordinal comparer gives a stable sequence for paging. Skip runs
        // before Take, so offset 20 with count 10 returns the 21st to 30th tokens by Id.
        IEnumerable<OidcTokenEntity> tokens = (await GetAllAsync()).OrderBy(token => token.Id, StringComparer.Ordinal);

        if (offset.HasValue)
        {
            tokens = tokens.Skip(offset.Value);
        }

        if (count.HasValue)
        {
            tokens = tokens.Take(count.Value);
        }

        foreach (var token in tokens)
        {
            yield return token;
        }
    }

    public async IAsyncEnumerable<TResult> ListAsync<TState, TResult>(Func<IQueryable<OidcTokenEntity>, TState, IQueryable<TResult>> query,
        TState state, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The caller's query runs in memory over every row, and results are yielded only after the
        // full table has been read.
        foreach (var element in query((await GetAllAsync()).AsQueryable(), state))
        {
            yield return element;
        }
    }

    /// <summary>
    /// A row is deleted only if it was created before the threshold and is either not valid or
    /// already past its expiration. A valid token with no ExpirationDate is kept however old it is.
    /// A NULL Status makes Status &lt;&gt; 'valid' unknown in SQL, so such a token is deleted only
    /// when it has expired. The affected-row count is the result.
    /// </summary>
    public async ValueTask<long> PruneAsync(DateTimeOffset threshold, CancellationToken cancellationToken)
        => await _unitOfWork.WriteAsync(async transaction =>
    {
        // Status != "valid" or past ExpirationDate
        return await transaction.ExecuteAsync(@"
DELETE FROM OidcToken
WHERE CreationDate < @threshold
  AND (Status <> 'valid' OR (ExpirationDate IS NOT NULL AND ExpirationDate < @now))", new
        {
            threshold = threshold.UtcDateTime,
            now = DateTime.UtcNow
        });
    });

    public async ValueTask<long> RevokeAsync(string? subject, string? client, string? status, string? type, CancellationToken cancellationToken)
    {
        // All matching tokens are collected into a list before any of them is updated. The result
        // counts only tokens whose status actually changed.
        var tokens = await OidcStoreAsyncHelpers.MaterializeAsync(FindAsync(subject, client, status, type, cancellationToken), cancellationToken);

        return await RevokeManyAsync(tokens);
    }

    public async ValueTask<long> RevokeByApplicationIdAsync(string identifier, CancellationToken cancellationToken = default)
    {
        var tokens = await OidcStoreAsyncHelpers.MaterializeAsync(FindByApplicationIdAsync(identifier, cancellationToken), cancellationToken);

        return await RevokeManyAsync(tokens);
    }

    public async ValueTask<long> RevokeByAuthorizationIdAsync(string identifier, CancellationToken cancellationToken)
    {
        var tokens = await OidcStoreAsyncHelpers.MaterializeAsync(FindByAuthorizationIdAsync(identifier, cancellationToken), cancellationToken);

        return await RevokeManyAsync(tokens);
    }

    public async ValueTask<long> RevokeBySubjectAsync(string subject, CancellationToken cancellationToken = default)
        => await _unitOfWork.WriteAsync(async transaction =>
    {
        return await transaction.ExecuteAsync(@"
UPDATE OidcToken SET Status = @revoked, UpdatedAt = @now
WHERE Subject = @subject AND (Status IS NULL OR Status <> @revoked)",
        new { subject, revoked = OpenIddictConstants.Statuses.Revoked, now = DateTime.UtcNow });
    });

    /// <summary>
    /// The setters only change the object in memory; the new values reach the table when
    /// UpdateAsync or CreateAsync runs.
    /// </summary>
    public ValueTask SetApplicationIdAsync(OidcTokenEntity token, string? identifier, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);

        token.ApplicationId = identifier;

        return ValueTask.CompletedTask;
    }

    public ValueTask SetAuthorizationIdAsync(OidcTokenEntity token, string? identifier, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);

        token.AuthorizationId = identifier;

        return ValueTask.CompletedTask;
    }

    public ValueTask SetCreationDateAsync(OidcTokenEntity token, DateTimeOffset? date, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);

        // The value is converted to UTC before it is stored, so 10:00 +02:00 is saved as 08:00.
        // This matches the getters, which add a zero offset when reading.
        token.CreationDate = date?.UtcDateTime;

        return ValueTask.CompletedTask;
    }

    public ValueTask SetExpirationDateAsync(OidcTokenEntity token, DateTimeOffset? date, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);

        token.ExpirationDate = date?.UtcDateTime;

        return ValueTask.CompletedTask;
    }

    public ValueTask SetPayloadAsync(OidcTokenEntity token, string? payload, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);

        token.Payload = payload;

        return ValueTask.CompletedTask;
    }

    public ValueTask SetPropertiesAsync(OidcTokenEntity token, ImmutableDictionary<string, JsonElement> properties,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);

        // The dictionary is serialized back into the entity's string property, which is the form
        // the INSERT and UPDATE statements bind.
        token.Properties = OidcStoreJsonHelpers.WriteProperties(properties);

        return ValueTask.CompletedTask;
    }

    public ValueTask SetRedemptionDateAsync(OidcTokenEntity token, DateTimeOffset? date, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);

        token.RedemptionDate = date?.UtcDateTime;

        return ValueTask.CompletedTask;
    }

    public ValueTask SetReferenceIdAsync(OidcTokenEntity token, string? identifier, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);

        token.ReferenceId = identifier;

        return ValueTask.CompletedTask;
    }

    public ValueTask SetStatusAsync(OidcTokenEntity token, string? status, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);

        token.Status = status;

        return ValueTask.CompletedTask;
    }

    public ValueTask SetSubjectAsync(OidcTokenEntity token, string? subject, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);

        token.Subject = subject;

        return ValueTask.CompletedTask;
    }

    public ValueTask SetTypeAsync(OidcTokenEntity token, string? type, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);

        token.Type = type;

        return ValueTask.CompletedTask;
    }

    public async ValueTask UpdateAsync(OidcTokenEntity token, CancellationToken cancellationToken)
    {
        // UpdatedAt is stamped before the write so that the statement carries the new time. The
        // entity keeps this stamp even if the write then fails.
        token.UpdatedAt = DateTime.UtcNow;

        await _unitOfWork.WriteAsync(async transaction =>
        {
            // CreatedAt is not in the SET list, so it keeps its inserted value. Id is used only in
            // WHERE, so a token whose Id has no row updates nothing.
            return await transaction.ExecuteAsync(@"
UPDATE OidcToken
SET ApplicationId = @ApplicationId, AuthorizationId = @AuthorizationId, CreationDate = @CreationDate, ExpirationDate = @ExpirationDate,
    Payload = @Payload, Properties = @Properties, RedemptionDate = @RedemptionDate, ReferenceId = @ReferenceId,
    Status = @Status, Subject = @Subject, Type = @Type, UpdatedAt = @UpdatedAt
WHERE Id = @Id", token);
        });
    }

    // Revokes a materialized snapshot (used by the set-based Revoke helpers) one token at a time,
    // skipping tokens that are already revoked.
    private async ValueTask<long> RevokeManyAsync(IReadOnlyCollection<OidcTokenEntity> tokens)
    {
        // The counter counts only tokens this call changes. A token already revoked, in any letter
        // case, is skipped and not counted.
        long revoked = 0;

        foreach (var token in tokens)
        {
            if (string.Equals(token.Status, OpenIddictConstants.Statuses.Revoked, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            token.Status = OpenIddictConstants.Statuses.Revoked;
            // Each token is saved by its own UpdateAsync call, which also refreshes UpdatedAt. The
            // caller's cancellation token is not passed along, so CancellationToken.None is used.
            await UpdateAsync(token, CancellationToken.None);
            revoked++;
        }

        return revoked;
    }

    /// <summary>
    /// This reads every row in OidcToken. The in-memory paths, which are counting with a query,
    /// FindAsync, GetAsync and ListAsync, all rely on it.
    /// </summary>
    private Task<IEnumerable<OidcTokenEntity>> GetAllAsync()
        => _unitOfWork.ReadAsync(async transaction
            => await transaction.QueryAsync<OidcTokenEntity>("SELECT * FROM OidcToken"));
}
