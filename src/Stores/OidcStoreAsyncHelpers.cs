using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Stores;

/// <summary>
/// Asynchronous helpers shared by the OpenIddict stores.
/// </summary>
internal static class OidcStoreAsyncHelpers
{
    /// <summary>
    /// Materializes an <see cref="IAsyncEnumerable{T}"/> into a list,
    /// honouring the given cancellation token.
    /// </summary>
    public static async ValueTask<List<T>> MaterializeAsync<T>(
        IAsyncEnumerable<T> source,
        CancellationToken cancellationToken)
    {
        var list = new List<T>();
        // Passing the token through WithCancellation hands it to the source's enumerator. Items
        // keep source order, and a cancelled loop throws, so no partial list comes back.
        await foreach (var item in source.WithCancellation(cancellationToken))
        {
            list.Add(item);
        }

        return list;
    }
}
