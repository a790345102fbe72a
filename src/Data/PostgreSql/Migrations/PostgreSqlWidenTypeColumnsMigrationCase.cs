/*
 * Runs as the single registered case of the PostgreSQL OIDC migrator, issuing seven ALTER
 * statements in one Execute call within the caller's transaction.
 */
using System.Data;
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Data.PostgreSql.Migrations;

// Widens the type and status columns of existing OIDC tables to VARCHAR(255) in place.
internal class PostgreSqlWidenTypeColumnsMigrationCase : IApiDataMigrationCase<IDbTransaction>
{
    /// <summary>
    /// Shared with the MySQL case, so the history row carries the same name on either database.
    /// </summary>
    public string Key => "20260622000001_widen_oidc_type_columns";

    public void ExecuteMigration(IDbTransaction transaction)
    {
        // ALTER COLUMN ... TYPE changes only the type and leaves nullability and defaults as they
        // were, so no NULL needs restating here.
        transaction.Execute(@"
ALTER TABLE OidcApplication ALTER COLUMN ApplicationType TYPE VARCHAR(255);
ALTER TABLE OidcApplication ALTER COLUMN ClientType TYPE VARCHAR(255);
ALTER TABLE OidcApplication ALTER COLUMN ConsentType TYPE VARCHAR(255);
ALTER TABLE OidcAuthorization ALTER COLUMN Status TYPE VARCHAR(255);
ALTER TABLE OidcAuthorization ALTER COLUMN Type TYPE VARCHAR(255);
ALTER TABLE OidcToken ALTER COLUMN Status TYPE VARCHAR(255);
ALTER TABLE OidcToken ALTER COLUMN Type TYPE VARCHAR(255);");
    }
}
