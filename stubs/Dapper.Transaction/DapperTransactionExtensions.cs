// Stand-in for the Dapper.Transaction package (not served here): Dapper's calls on an IDbTransaction,
// handed on to Dapper on the transaction's own connection.
using System.Data;

namespace Dapper.Transaction;

/// <summary>
/// Each method here takes only sql and param, unlike Dapper.Transaction, whose methods also accept
/// commandTimeout and commandType.
/// </summary>
public static class DapperTransactionExtensions
{
    public static int Execute(this IDbTransaction transaction, string sql, object? param = null)
        => transaction.Connection!.Execute(sql, param, transaction);

    public static Task<int> ExecuteAsync(this IDbTransaction transaction, string sql, object? param = null)
        => transaction.Connection!.ExecuteAsync(sql, param, transaction);

    public static Task<T?> ExecuteScalarAsync<T>(this IDbTransaction transaction, string sql, object? param = null)
        => transaction.Connection!.ExecuteScalarAsync<T>(sql, param, transaction);

    public static Task<IEnumerable<T>> QueryAsync<T>(this IDbTransaction transaction, string sql, object? param = null)
        => transaction.Connection!.QueryAsync<T>(sql, param, transaction);

    public static Task<T?> QueryFirstOrDefaultAsync<T>(this IDbTransaction transaction, string sql, object? param = null)
        => transaction.Connection!.QueryFirstOrDefaultAsync<T>(sql, param, transaction);
}
