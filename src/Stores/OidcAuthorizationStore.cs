/*
 * Keeps OpenIddict authorizations in the OidcAuthorization table through Dapper calls on a keyed
 * unit of work, with ReadAsync for selects and WriteAsync for changes. The getters and setters
 * only read or change the entity in memory; nothing is stored until CreateAsync or UpdateAsync
 * writes the entity's columns. Scopes and properties are kept as JSON text through
 * OidcStoreJsonHelpers. Lookups by id, subject and application, plain counting, pruning and
 * revoking by subject run as SQL. Filtered finds, the LINQ query methods and paging load the whole
 * table and work in memory.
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

internal class OidcAuthorizationStore(
    [FromKeyedServices(OidcConsts.UnitOfWorkName)] IUnitOfWork<IDbTransaction> unitOfWork)
    : IOpenIddictAuthorizationStore<OidcAuthorizationEntity>
{
    private readonly IUnitOfWork<IDbTransaction> _unitOfWork = unitOfWork;

    public ValueTask<long> CountAsync(CancellationToken cancellationToken)
        => new(_unitOfWork.ReadAsync(async transaction =>
        {
            return await transaction.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM OidcAuthorization");
        }));

    /// <summary>
    /// The caller's query runs in memory over every stored authorization, so its cost grows with
    /// the table.
    /// </summary>
    public async ValueTask<long> CountAsync<TResult>(Func<IQueryable<OidcAuthorizationEntity>, IQueryable<TResult>> query, CancellationToken cancellationToken)
        => query((await GetAllAsync()).AsQueryable()).LongCount();

    /// <summary>
    /// Takes every value from the entity, so the Id and timestamps from InstantiateAsync and the
    /// values the setters placed must already be on it.
    /// </summary>
    public async ValueTask CreateAsync(OidcAuthorizationEntity authorization, CancellationToken cancellationToken)
    {
        await _unitOfWork.WriteAsync(async transaction =>
        {
            return await transaction.ExecuteAsync(@"
INSERT INTO OidcAuthorization (Id, ApplicationId, CreationDate, Properties, Scopes, Status, Subject, Type, CreatedAt, UpdatedAt)
VALUES (@Id, @ApplicationId, @CreationDate, @Properties, @Scopes, @Status, @Subject, @Type, @CreatedAt, @UpdatedAt)", authorization);
        });
    }

    public async ValueTask DeleteAsync(OidcAuthorizationEntity authorization, CancellationToken cancellationToken)
    {
        await _unitOfWork.WriteAsync(async transaction =>
        {
            // Tokens go first, in the same WriteAsync call, so no OidcToken row keeps the id of a
            // removed authorization.
            await transaction.ExecuteAsync("DELETE FROM OidcToken WHERE AuthorizationId = @Id", new { authorization.Id });
            return await transaction.ExecuteAsync("DELETE FROM OidcAuthorization WHERE Id = @Id", new { authorization.Id });
        });
    }

    /// <summary>
    /// Each non-null filter must match: subject and client exactly, status and type ignoring case.
    /// The stored scopes must include every requested one, so stored openid, email and profile
    /// match a request for openid and email but not one for openid and offline_access.
    /// </summary>
    public async IAsyncEnumerable<OidcAuthorizationEntity> FindAsync(string? subject, string? client, string? status, string? type,
        ImmutableArray<string>? scopes, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var authorization in await GetAllAsync())
        {
            if (subject is not null && !string.Equals(authorization.Subject, subject, StringComparison.Ordinal))
            {
                continue;
            }

            if (client is not null && !string.Equals(authorization.ApplicationId, client, StringComparison.Ordinal))
            {
                continue;
            }

            if (status is not null && !string.Equals(authorization.Status, status, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (type is not null && !string.Equals(authorization.Type, type, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // IsDefaultOrEmpty also covers a default ImmutableArray, which would throw if used,
            // and skips the scope test when no scopes are asked for.
            if (scopes is { IsDefaultOrEmpty: false } &&
                !OidcStoreJsonHelpers.ReadArray(authorization.Scopes).ToHashSet(StringComparer.Ordinal).IsSupersetOf(scopes.Value))
            {
                continue;
            }

            yield return authorization;
        }
    }

    /// <summary>
    /// The query result is awaited whole before the first yield, so callers iterate an in-memory
    /// list.
    /// </summary>
    public async IAsyncEnumerable<OidcAuthorizationEntity> FindByApplicationIdAsync(string identifier,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var authorization in await _unitOfWork.ReadAsync(async transaction =>
        {
            return await transaction.QueryAsync<OidcAuthorizationEntity>(@"SELECT * FROM OidcAuthorization WHERE ApplicationId = @identifier", new { identifier });
        }))
        {
            yield return authorization;
        }
    }

    /// <summary>
    /// Null when no row has this id.
    /// </summary>
    public ValueTask<OidcAuthorizationEntity?> FindByIdAsync(string identifier, CancellationToken cancellationToken)
        => new(_unitOfWork.ReadAsync(async transaction =>
        {
            return await transaction.QueryFirstOrDefaultAsync<OidcAuthorizationEntity>(@"SELECT * FROM OidcAuthorization WHERE Id = @identifier", new { identifier });
        }));

    public async IAsyncEnumerable<OidcAuthorizationEntity> FindBySubjectAsync(string subject,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var authorization in await _unitOfWork.ReadAsync(async transaction =>
        {
            return await transaction.QueryAsync<OidcAuthorizationEntity>(@"SELECT * FROM OidcAuthorization WHERE Subject = @subject", new { subject });
        }))
        {
            yield return authorization;
        }
    }

    public ValueTask<string?> GetApplicationIdAsync(OidcAuthorizationEntity authorization, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authorization);

        return new(authorization.ApplicationId);
    }

    /// <summary>
    /// Only the first result of the caller's query is returned, or the default when it yields
    /// nothing.
    /// </summary>
    public async ValueTask<TResult?> GetAsync<TState, TResult>(Func<IQueryable<OidcAuthorizationEntity>, TState, IQueryable<TResult>> query,
        TState state, CancellationToken cancellationToken)
        => query((await GetAllAsync()).AsQueryable(), state).FirstOrDefault();

    public ValueTask<DateTimeOffset?> GetCreationDateAsync(OidcAuthorizationEntity authorization, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authorization);

        // The stored value is read as UTC, matching SetCreationDateAsync: a date set as 10:00 at
        // +02:00 is stored as 08:00 and read back as 08:00 at +00:00, the same instant.
        return new(authorization.CreationDate.HasValue ? new DateTimeOffset(authorization.CreationDate.Value, TimeSpan.Zero) : null);
    }

    public ValueTask<string?> GetIdAsync(OidcAuthorizationEntity authorization, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authorization);

        return new(authorization.Id);
    }

    public ValueTask<ImmutableDictionary<string, JsonElement>> GetPropertiesAsync(OidcAuthorizationEntity authorization, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authorization);

        return new(OidcStoreJsonHelpers.ReadProperties(authorization.Properties));
    }

    public ValueTask<ImmutableArray<string>> GetScopesAsync(OidcAuthorizationEntity authorization, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authorization);

        return new(OidcStoreJsonHelpers.ReadArray(authorization.Scopes));
    }

    public ValueTask<string?> GetStatusAsync(OidcAuthorizationEntity authorization, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authorization);

        return new(authorization.Status);
    }

    public ValueTask<string?> GetSubjectAsync(OidcAuthorizationEntity authorization, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authorization);

        return new(authorization.Subject);
    }

    public ValueTask<string?> GetTypeAsync(OidcAuthorizationEntity authorization, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authorization);

        return new(authorization.Type);
    }

    /// <summary>
    /// A fresh entity with a new Guid id and both timestamps at the current UTC time; it is not
    /// stored until CreateAsync runs.
    /// </summary>
    public ValueTask<OidcAuthorizationEntity> InstantiateAsync(CancellationToken cancellationToken)
        => new(new OidcAuthorizationEntity
        {
            Id = Guid.NewGuid().ToString(),
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        });

    public async IAsyncEnumerable<OidcAuthorizationEntity> ListAsync(int? count, int? offset,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Sorting by Id keeps paging stable between calls, though with Guid ids the order is not
        // creation order; offset 20 and count 10 give the 21st to 30th entries.
        IEnumerable<OidcAuthorizationEntity> authorizations = (await GetAllAsync()).OrderBy(authorization => authorization.Id, StringComparer.Ordinal);

        // Offset is applied before count, so count limits the entries after the skipped ones.
        if (offset.HasValue)
        {
            authorizations = authorizations.Skip(offset.Value);
        }

        if (count.HasValue)
        {
            authorizations = authorizations.Take(count.Value);
        }

        foreach (var authorization in authorizations)
        {
            yield return authorization;
        }
    }

    /// <summary>
    /// Runs the caller's query over the whole table in memory and yields its results.
    /// </summary>
    public async IAsyncEnumerable<TResult> ListAsync<TState, TResult>(Func<IQueryable<OidcAuthorizationEntity>, TState, IQueryable<TResult>> query,
        TState state, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var element in query((await GetAllAsync()).AsQueryable(), state))
        {
            yield return element;
        }
    }

    /// <summary>
    /// Deletes only authorizations created before the threshold, and of those the ones not valid
    /// plus the ad-hoc ones with no valid token left; a valid authorization of another type stays
    /// however old. A row with a null CreationDate never matches, since comparing null gives
    /// unknown in SQL, and the threshold is passed as UTC to match the stored dates.
    /// </summary>
    public async ValueTask<long> PruneAsync(DateTimeOffset threshold, CancellationToken cancellationToken)
        => await _unitOfWork.WriteAsync(async transaction =>
    {
        // Status != "valid", or an ad-hoc authorization without a valid token left.
        return await transaction.ExecuteAsync(@"
DELETE FROM OidcAuthorization
WHERE CreationDate < @threshold
  AND (Status <> 'valid' OR (Type = 'ad-hoc' AND NOT EXISTS (
      SELECT 1 FROM OidcToken WHERE OidcToken.AuthorizationId = OidcAuthorization.Id AND OidcToken.Status = 'valid')))",
            new { threshold = threshold.UtcDateTime });
    });

    /// <summary>
    /// Finds matches through FindAsync without a scope filter and collects them all before the
    /// first update; the result counts only those not already revoked.
    /// </summary>
    public async ValueTask<long> RevokeAsync(string? subject, string? client, string? status, string? type, CancellationToken cancellationToken)
    {
        var authorizations = await OidcStoreAsyncHelpers.MaterializeAsync(FindAsync(subject, client, status, type, null, cancellationToken), cancellationToken);

        return await RevokeManyAsync(authorizations);
    }

    public async ValueTask<long> RevokeByApplicationIdAsync(string identifier, CancellationToken cancellationToken = default)
    {
        var authorizations = await OidcStoreAsyncHelpers.MaterializeAsync(FindByApplicationIdAsync(identifier, cancellationToken), cancellationToken);

        return await RevokeManyAsync(authorizations);
    }

    /// <summary>
    /// One UPDATE revokes all of the subject's authorizations. Already revoked rows are excluded,
    /// so the returned count, like RevokeManyAsync's, holds only new revocations. A null status is
    /// named on its own because null compared with revoked is not true in SQL.
    /// </summary>
    public async ValueTask<long> RevokeBySubjectAsync(string subject, CancellationToken cancellationToken = default)
        => await _unitOfWork.WriteAsync(async transaction =>
    {
        return await transaction.ExecuteAsync(@"
UPDATE OidcAuthorization SET Status = @revoked, UpdatedAt = @now
WHERE Subject = @subject AND (Status IS NULL OR Status <> @revoked)",
        new { subject, revoked = OpenIddictConstants.Statuses.Revoked, now = DateTime.UtcNow });
    });

    /// <summary>
    /// This and the other setters only change the entity; the database sees the change when
    /// UpdateAsync or CreateAsync runs.
    /// </summary>
    public ValueTask SetApplicationIdAsync(OidcAuthorizationEntity authorization, string? identifier, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authorization);

        authorization.ApplicationId = identifier;

        return ValueTask.CompletedTask;
    }

    public ValueTask SetCreationDateAsync(OidcAuthorizationEntity authorization, DateTimeOffset? date, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authorization);

        // Stored as UTC, and a null date clears it.
        authorization.CreationDate = date?.UtcDateTime;

        return ValueTask.CompletedTask;
    }

    public ValueTask SetPropertiesAsync(OidcAuthorizationEntity authorization, ImmutableDictionary<string, JsonElement> properties,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authorization);

        authorization.Properties = OidcStoreJsonHelpers.WriteProperties(properties);

        return ValueTask.CompletedTask;
    }

    public ValueTask SetScopesAsync(OidcAuthorizationEntity authorization, ImmutableArray<string> scopes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authorization);

        authorization.Scopes = OidcStoreJsonHelpers.WriteArray(scopes);

        return ValueTask.CompletedTask;
    }

    public ValueTask SetStatusAsync(OidcAuthorizationEntity authorization, string? status, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authorization);

        authorization.Status = status;

        return ValueTask.CompletedTask;
    }

    public ValueTask SetSubjectAsync(OidcAuthorizationEntity authorization, string? subject, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authorization);

        authorization.Subject = subject;

        return ValueTask.CompletedTask;
    }

    public ValueTask SetTypeAsync(OidcAuthorizationEntity authorization, string? type, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authorization);

        authorization.Type = type;

        return ValueTask.CompletedTask;
    }

    public async ValueTask UpdateAsync(OidcAuthorizationEntity authorization, CancellationToken cancellationToken)
    {
        // UpdatedAt is stamped before the write, and CreatedAt is left out of the SET list so it
        // keeps its inserted value. An Id with no row updates nothing and raises no error.
        authorization.UpdatedAt = DateTime.UtcNow;

        await _unitOfWork.WriteAsync(async transaction =>
        {
            return await transaction.ExecuteAsync(@"
UPDATE OidcAuthorization
SET ApplicationId = @ApplicationId, CreationDate = @CreationDate, Properties = @Properties, Scopes = @Scopes,
    Status = @Status, Subject = @Subject, Type = @Type, UpdatedAt = @UpdatedAt
WHERE Id = @Id", authorization);
        });
    }

    // Revokes a materialized snapshot (used by the set-based Revoke helpers) one authorization at a time,
    // skipping authorizations that are already revoked.
    private async ValueTask<long> RevokeManyAsync(IReadOnlyCollection<OidcAuthorizationEntity> authorizations)
    {
        long revoked = 0;

        foreach (var authorization in authorizations)
        {
            // Already revoked entries, in any letter case, are skipped and not counted.
            if (string.Equals(authorization.Status, OpenIddictConstants.Statuses.Revoked, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            authorization.Status = OpenIddictConstants.Statuses.Revoked;
            // Each revocation is its own UpdateAsync and WriteAsync call, writing the whole
            // entity; with five matches of which two are already revoked, three updates run and 3
            // is returned.
            await UpdateAsync(authorization, CancellationToken.None);
            revoked++;
        }

        return revoked;
    }

    /// <summary>
    /// Loads every authorization; the in-memory finds, counts, queries and listing all start from
    /// this.
    /// </summary>
    private Task<IEnumerable<OidcAuthorizationEntity>> GetAllAsync()
        => _unitOfWork.ReadAsync(async transaction
            => await transaction.QueryAsync<OidcAuthorizationEntity>("SELECT * FROM OidcAuthorization"));
}
