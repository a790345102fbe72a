// Stand-in for the maker's Jalvavik.Api.Data framework (not to be had): a unit of work per DI scope over
// a real MySqlConnector or Npgsql connection, opened with its transaction on first use.
using System.Data;
using System.Data.Common;
using Jalvavik.Api.Data.Provider;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Npgsql;

namespace Jalvavik.Api.Data.Provider
{
    public enum UnitOfWorkDriverType
    {
        MySql,
        PostgreSql
    }

    public class UnitOfWorkOptions
    {
        /// <summary>The keyed-service name the unit of work is registered under.</summary>
        public string Key { get; set; } = string.Empty;

        public UnitOfWorkDriverType DriverType { get; set; }

        public string ConnectionString { get; set; } = string.Empty;
    }
}

namespace Jalvavik.Api.Data
{
    public interface IUnitOfWork<TTransaction>
    {
        Task<T> ReadAsync<T>(Func<TTransaction, Task<T>> action);

        /// <summary>Runs <paramref name="action"/> in the active transaction, then commits it unless told not to.</summary>
        Task<T> WriteAsync<T>(Func<TTransaction, Task<T>> action, bool commit = true);

        TTransaction GetActiveTransaction();

        void CommitActiveTransaction();

        void RollbackActiveTransaction();
    }

    internal sealed class DbUnitOfWork(UnitOfWorkOptions options) : IUnitOfWork<IDbTransaction>, IDisposable
    {
        private DbConnection? _connection;
        private DbTransaction? _transaction;

        static DbUnitOfWork()
        {
            // The stores hand DateTime values of any kind to TIMESTAMP (without time zone) columns.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        }

        public Task<T> ReadAsync<T>(Func<IDbTransaction, Task<T>> action) => action(GetActiveTransaction());

        public async Task<T> WriteAsync<T>(Func<IDbTransaction, Task<T>> action, bool commit = true)
        {
            var result = await action(GetActiveTransaction());
            if (commit)
            {
                CommitActiveTransaction();
            }

            return result;
        }

        public IDbTransaction GetActiveTransaction()
        {
            if (_connection is null)
            {
                _connection = options.DriverType == UnitOfWorkDriverType.MySql
                    ? new MySqlConnection(options.ConnectionString)
                    : new NpgsqlConnection(options.ConnectionString);
                _connection.Open();
            }

            return _transaction ??= _connection.BeginTransaction();
        }

        public void CommitActiveTransaction() => EndTransaction(transaction => transaction.Commit());

        public void RollbackActiveTransaction() => EndTransaction(transaction => transaction.Rollback());

        public void Dispose()
        {
            _transaction?.Dispose();
            _connection?.Dispose();
        }

        private void EndTransaction(Action<DbTransaction> end)
        {
            if (_transaction is null)
            {
                return;
            }

            end(_transaction);
            _transaction.Dispose();
            _transaction = null;
        }
    }
}

namespace Jalvavik.Api.Data.Dependency
{
    public static class UnitOfWorkServiceCollectionExtensions
    {
        /// <summary>Registers a scoped unit of work under the options' <c>Key</c>.</summary>
        public static IServiceCollection AddUnitOfWorkSupport<TTransaction>(this IServiceCollection services,
            Action<UnitOfWorkOptions> configure) where TTransaction : IDbTransaction
        {
            var options = new UnitOfWorkOptions();
            configure(options);
            services.AddKeyedScoped<IUnitOfWork<IDbTransaction>>(options.Key, (_, _) => new DbUnitOfWork(options));
            return services;
        }
    }
}
