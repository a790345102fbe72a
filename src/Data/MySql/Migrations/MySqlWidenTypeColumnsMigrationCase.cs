/*
 * Widens the type and status columns of the three OIDC entity tables to VARCHAR(255) on MySQL, all
 * in one batch inside the caller's transaction.
 */
using System.Data;
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Data.MySql.Migrations;

// See PostgreSqlWidenTypeColumnsMigrationCase — identical intent, MySQL dialect.
internal class MySqlWidenTypeColumnsMigrationCase : IApiDataMigrationCase<IDbTransaction>
{
    /// <summary>
    /// Matches the PostgreSQL case's key, so both dialects record this change under one name.
    /// </summary>
    public string Key => "20260622000001_widen_oidc_type_columns";

    public void ExecuteMigration(IDbTransaction transaction)
    {
        // MODIFY COLUMN replaces the whole column definition, so each statement restates NULL to
        // keep the column nullable.
        transaction.Execute(@"
ALTER TABLE OidcApplication MODIFY COLUMN ApplicationType VARCHAR(255) NULL;
ALTER TABLE OidcApplication MODIFY COLUMN ClientType VARCHAR(255) NULL;
ALTER TABLE OidcApplication MODIFY COLUMN ConsentType VARCHAR(255) NULL;
ALTER TABLE OidcAuthorization MODIFY COLUMN Status VARCHAR(255) NULL;
ALTER TABLE OidcAuthorization MODIFY COLUMN Type VARCHAR(255) NULL;
ALTER TABLE OidcToken MODIFY COLUMN Status VARCHAR(255) NULL;
ALTER TABLE OidcToken MODIFY COLUMN Type VARCHAR(255) NULL;");
    }
}
