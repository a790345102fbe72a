// Stand-in for the maker's Jalvavik.Api.Data.Migration framework (not to be had): Dapper migrators that
// keep their history in MigrationTableName, run the init script once on an empty database, then each
// case not yet recorded.
using System.Data;
using Dapper.Transaction;
using Jalvavik.Monitoring.Abstract;

namespace Jalvavik.Api.Data.Migration;

public interface IApiDataMigrator<in TTransaction>
{
    void ApplyMigrations(IServiceProvider serviceProvider, TTransaction transaction);
}

public interface IApiDataMigrationCase<in TTransaction>
{
    string Key { get; }

    void ExecuteMigration(TTransaction transaction);
}

public abstract class BaseDapperDataMigrator(IMonitoringService monitoring) : IApiDataMigrator<IDbTransaction>
{
    private const string InitScriptKey = "init";

    private readonly List<IApiDataMigrationCase<IDbTransaction>> _cases = [];

    public abstract string MigrationTableName { get; }

    protected abstract string CreateHistoryTableSql { get; }

    protected void AddCase(IApiDataMigrationCase<IDbTransaction> migrationCase) => _cases.Add(migrationCase);

    protected abstract void ApplyInitScript(IDbTransaction transaction);

    public void ApplyMigrations(IServiceProvider serviceProvider, IDbTransaction transaction)
    {
        transaction.Execute(string.Format(CreateHistoryTableSql, MigrationTableName));
        var applied = transaction.QueryAsync<string>($"SELECT MigrationKey FROM {MigrationTableName}")
            .GetAwaiter().GetResult().ToHashSet(StringComparer.Ordinal);

        if (applied.Count == 0)
        {
            ApplyInitScript(transaction);
            Record(transaction, InitScriptKey);
        }

        foreach (var migrationCase in _cases.Where(x => !applied.Contains(x.Key)))
        {
            monitoring.LogWarning("Applying migration {0} to {1}.", migrationCase.Key, MigrationTableName);
            migrationCase.ExecuteMigration(transaction);
            Record(transaction, migrationCase.Key);
        }
    }

    private void Record(IDbTransaction transaction, string key) => transaction.Execute(
        $"INSERT INTO {MigrationTableName} (MigrationKey, AppliedAt) VALUES (@key, @now)",
        new { key, now = DateTime.UtcNow });
}

public abstract class BaseDapperMySqlDataMigrator(IMonitoringService monitoring) : BaseDapperDataMigrator(monitoring)
{
    protected override string CreateHistoryTableSql =>
        "CREATE TABLE IF NOT EXISTS {0} (MigrationKey VARCHAR(255) PRIMARY KEY, AppliedAt DATETIME NOT NULL)";
}

public abstract class BaseDapperPostgreSqlDataMigrator(IMonitoringService monitoring) : BaseDapperDataMigrator(monitoring)
{
    protected override string CreateHistoryTableSql =>
        "CREATE TABLE IF NOT EXISTS {0} (MigrationKey VARCHAR(255) PRIMARY KEY, AppliedAt TIMESTAMP NOT NULL)";
}
