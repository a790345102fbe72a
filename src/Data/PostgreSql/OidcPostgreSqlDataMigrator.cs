/*
 * Builds the same OIDC schema on PostgreSQL. The constructor registers the column-widening case,
 * and ApplyInitScript creates five tables and five indexes through the transaction it receives.
 * Every table and index statement carries an IF NOT EXISTS guard, so rerunning the script skips
 * objects that already exist. Timestamps use TIMESTAMP with NOW() defaults instead of MySQL's
 * DATETIME.
 */
#nullable enable

using System.Data;
using Dapper.Transaction;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Data.PostgreSql.Migrations;
using Jalvavik.Api.Data.Migration;
using Jalvavik.Monitoring.Abstract;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Data.PostgreSql;

// Creates OIDC server tables (`Oidc*` prefix) with their own migration history.
// Column names follow the OpenIddict entity property names.
internal class OidcPostgreSqlDataMigrator : BaseDapperPostgreSqlDataMigrator
{
    public override string MigrationTableName { get; } = "OidcMigrationHistory";

    public OidcPostgreSqlDataMigrator(IMonitoringService monitoring) : base(monitoring)
    {
        // This is the only registered case, and it targets columns the init script below already
        // creates as VARCHAR(255).
        AddCase(new PostgreSqlWidenTypeColumnsMigrationCase());
    }

    protected override void ApplyInitScript(IDbTransaction transaction)
    {
        // ClientId is unique but nullable; PostgreSQL treats NULLs as distinct under a UNIQUE
        // constraint, so applications without a client id can coexist. UpdatedAt gets NOW() only
        // on insert, because nothing in this definition refreshes it on update, unlike the MySQL
        // ON UPDATE clause.
        transaction.Execute(@"
CREATE TABLE IF NOT EXISTS OidcApplication (
    Id                      VARCHAR(36)     PRIMARY KEY,
    ApplicationType         VARCHAR(255)    NULL,
    ClientId                VARCHAR(255)    UNIQUE NULL,
    ClientSecret            VARCHAR(1024)   NULL,
    ClientType              VARCHAR(255)    NULL,
    ConsentType             VARCHAR(255)    NULL,
    DisplayName             VARCHAR(255)    NULL,
    DisplayNames            TEXT            NULL,
    JsonWebKeySet           TEXT            NULL,
    Permissions             TEXT            NULL,
    PostLogoutRedirectUris  TEXT            NULL,
    Properties              TEXT            NULL,
    RedirectUris            TEXT            NULL,
    Requirements            TEXT            NULL,
    Settings                TEXT            NULL,
    CreatedAt               TIMESTAMP       NOT NULL DEFAULT NOW(),
    UpdatedAt               TIMESTAMP       NOT NULL DEFAULT NOW()
)");

        // ApplicationId has no foreign key, so the database neither checks nor cascades the link
        // to OidcApplication.
        transaction.Execute(@"
CREATE TABLE IF NOT EXISTS OidcAuthorization (
    Id              VARCHAR(36)     PRIMARY KEY,
    ApplicationId   VARCHAR(36)     NULL,
    CreationDate    TIMESTAMP       NULL,
    Properties      TEXT            NULL,
    Scopes          TEXT            NULL,
    Status          VARCHAR(255)    NULL,
    Subject         VARCHAR(255)    NULL,
    Type            VARCHAR(255)    NULL,
    CreatedAt       TIMESTAMP       NOT NULL DEFAULT NOW(),
    UpdatedAt       TIMESTAMP       NOT NULL DEFAULT NOW()
)");

        // With IF NOT EXISTS, this batch runs again without failing when the indexes exist, unlike
        // the MySQL index statements.
        transaction.Execute(@"
CREATE INDEX IF NOT EXISTS idx_oidcauthorization_applicationid ON OidcAuthorization(ApplicationId);
CREATE INDEX IF NOT EXISTS idx_oidcauthorization_subject ON OidcAuthorization(Subject)");

        transaction.Execute(@"
CREATE TABLE IF NOT EXISTS OidcScope (
    Id              VARCHAR(36)     PRIMARY KEY,
    Description     TEXT            NULL,
    Descriptions    TEXT            NULL,
    DisplayName     VARCHAR(255)    NULL,
    DisplayNames    TEXT            NULL,
    Name            VARCHAR(255)    UNIQUE NULL,
    Properties      TEXT            NULL,
    Resources       TEXT            NULL,
    CreatedAt       TIMESTAMP       NOT NULL DEFAULT NOW(),
    UpdatedAt       TIMESTAMP       NOT NULL DEFAULT NOW()
)");

        // ReferenceId is unique but nullable, so any number of tokens may lack one. ApplicationId
        // and AuthorizationId are unconstrained links that are indexed below.
        transaction.Execute(@"
CREATE TABLE IF NOT EXISTS OidcToken (
    Id              VARCHAR(36)     PRIMARY KEY,
    ApplicationId   VARCHAR(36)     NULL,
    AuthorizationId VARCHAR(36)     NULL,
    CreationDate    TIMESTAMP       NULL,
    ExpirationDate  TIMESTAMP       NULL,
    Payload         TEXT            NULL,
    Properties      TEXT            NULL,
    RedemptionDate  TIMESTAMP       NULL,
    ReferenceId     VARCHAR(255)    UNIQUE NULL,
    Status          VARCHAR(255)    NULL,
    Subject         VARCHAR(255)    NULL,
    Type            VARCHAR(255)    NULL,
    CreatedAt       TIMESTAMP       NOT NULL DEFAULT NOW(),
    UpdatedAt       TIMESTAMP       NOT NULL DEFAULT NOW()
)");

        transaction.Execute(@"
CREATE INDEX IF NOT EXISTS idx_oidctoken_applicationid ON OidcToken(ApplicationId);
CREATE INDEX IF NOT EXISTS idx_oidctoken_authorizationid ON OidcToken(AuthorizationId);
CREATE INDEX IF NOT EXISTS idx_oidctoken_subject ON OidcToken(Subject)");

        // Kid must be present and distinct across rows. IsActive starts TRUE and RetiredAt starts
        // NULL for each new key unless the insert sets them.
        transaction.Execute(@"
CREATE TABLE IF NOT EXISTS OidcSigningKey (
    Id              VARCHAR(36)     PRIMARY KEY,
    Kid             VARCHAR(64)     UNIQUE NOT NULL,
    Algorithm       VARCHAR(20)     NOT NULL,
    PrivateKeyPem   TEXT            NOT NULL,
    PublicKeyPem    TEXT            NOT NULL,
    IsActive        BOOLEAN         NOT NULL DEFAULT TRUE,
    CreatedAt       TIMESTAMP       NOT NULL DEFAULT NOW(),
    RetiredAt       TIMESTAMP       NULL
)");
    }
}
