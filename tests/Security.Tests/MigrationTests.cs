/*
 * Starts the example host twice per database driver, first on a freshly recreated database and
 * then on the one it left, and checks that the second start found the schema complete: tables
 * empty, the single signing key kept, the history holding only the init key and one case, and no
 * logged problem about migrations.
 */
using Dapper;

namespace Security.Tests;

public class MigrationTests
{
    [Theory]
    [InlineData("MySql")]
    [InlineData("PostgreSql")]
    public async Task FirstStartCreatesTheSchemaAndASecondStartAppliesNothing(string driver)
    {
        // The discovery request builds and starts the host through its lazy client; leaving the
        // block disposes it before the second host starts.
        using (var first = new OidcTestHost(driver))
        {
            (await first.Client.GetAsync("/.well-known/openid-configuration")).EnsureSuccessStatusCode();
        }

        using var second = new OidcTestHost(driver, freshDatabase: false);
        (await second.Client.GetAsync("/.well-known/openid-configuration")).EnsureSuccessStatusCode();

        using var database = second.OpenDatabase();
        foreach (var table in new[] { "OidcApplication", "OidcAuthorization", "OidcScope", "OidcToken" })
        {
            Assert.Equal(0, database.ExecuteScalar<long>($"SELECT COUNT(*) FROM {table}"));
        }

        // The first start provisioned one active signing key; the second start kept it.
        Assert.Equal(1, database.ExecuteScalar<long>("SELECT COUNT(*) FROM OidcSigningKey WHERE IsActive = TRUE"));
        // Digits sort before letters, so the case key comes before "init".
        Assert.Equal(["20260622000001_widen_oidc_type_columns", "init"],
            database.Query<string>("SELECT MigrationKey FROM OidcMigrationHistory ORDER BY MigrationKey"));
        // Looks for any warning or error mentioning a migration that the second host logged.
        Assert.DoesNotContain(second.Problems, x => x.Contains("migration", StringComparison.OrdinalIgnoreCase));
    }
}
