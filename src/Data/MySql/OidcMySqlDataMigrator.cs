/*
 * Builds the OIDC schema on MySQL. The constructor registers the column-widening case, and
 * ApplyInitScript creates the application, authorization, scope, token and signing-key tables plus
 * their indexes through the transaction it receives. The definitions mirror the PostgreSQL
 * migrator, except that they use DATETIME in place of TIMESTAMP and add an ON UPDATE clause that
 * refreshes UpdatedAt whenever a row changes.
 */
#nullable enable

using System.Data;
using Dapper.Transaction;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Data.MySql.Migrations;
using Jalvavik.Api.Data.Migration;
using Jalvavik.Monitoring.Abstract;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Data.MySql;

// Creates OIDC server tables (`Oidc*` prefix) with their own migration history.
// Column names follow the OpenIddict entity property names.
internal class OidcMySqlDataMigrator : BaseDapperMySqlDataMigrator
{
    public override string MigrationTableName { get; } = "OidcMigrationHistory";

    public OidcMySqlDataMigrator(IMonitoringService monitoring) : base(monitoring)
    {
        // This is the only registered case. Its statements target columns that the init script
        // below already declares as VARCHAR(255).
        AddCase(new MySqlWidenTypeColumnsMigrationCase());
    }

    protected override void ApplyInitScript(IDbTransaction transaction)
    {
        // Turns off autocommit for this session before any table is created; the PostgreSQL
        // migrator has no matching step.
        transaction.Execute(@"SET autocommit = 0");

        // IF NOT EXISTS makes each table step do nothing when the table already exists. ClientId
        // is UNIQUE yet nullable, and MySQL accepts several NULLs under a unique key, so
        // applications without a client id do not collide.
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
    CreatedAt               DATETIME        NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt               DATETIME        NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
)");

        transaction.Execute(@"
CREATE TABLE IF NOT EXISTS OidcAuthorization (
    Id              VARCHAR(36)     PRIMARY KEY,
    ApplicationId   VARCHAR(36)     NULL,
    CreationDate    DATETIME        NULL,
    Properties      TEXT            NULL,
    Scopes          TEXT            NULL,
    Status          VARCHAR(255)    NULL,
    Subject         VARCHAR(255)    NULL,
    Type            VARCHAR(255)    NULL,
    CreatedAt       DATETIME        NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt       DATETIME        NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
)");

        // Unlike the table statements, these index statements carry no IF NOT EXISTS guard, so
        // they expect the indexes to be absent. ApplicationId is indexed but not declared as a
        // foreign key, so the database neither checks nor cascades the link.
        transaction.Execute(@"
CREATE INDEX idx_oidcauthorization_applicationid ON OidcAuthorization(ApplicationId);
CREATE INDEX idx_oidcauthorization_subject ON OidcAuthorization(Subject)");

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
    CreatedAt       DATETIME        NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt       DATETIME        NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
)");

        // ReferenceId is unique but nullable, so any number of tokens may lack one while two
        // non-null values must differ. ApplicationId and AuthorizationId are plain columns with no
        // foreign key.
        transaction.Execute(@"
CREATE TABLE IF NOT EXISTS OidcToken (
    Id              VARCHAR(36)     PRIMARY KEY,
    ApplicationId   VARCHAR(36)     NULL,
    AuthorizationId VARCHAR(36)     NULL,
    CreationDate    DATETIME        NULL,
    ExpirationDate  DATETIME        NULL,
    Payload         TEXT            NULL,
    Properties      TEXT            NULL,
    RedemptionDate  DATETIME        NULL,
    ReferenceId     VARCHAR(255)    UNIQUE NULL,
    Status          VARCHAR(255)    NULL,
    Subject         VARCHAR(255)    NULL,
    Type            VARCHAR(255)    NULL,
    CreatedAt       DATETIME        NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt       DATETIME        NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
)");

        transaction.Execute(@"
CREATE INDEX idx_oidctoken_applicationid ON OidcToken(ApplicationId);
CREATE INDEX idx_oidctoken_authorizationid ON OidcToken(AuthorizationId);
CREATE INDEX idx_oidctoken_subject ON OidcToken(Subject)");

        // Kid must be present and distinct, so inserting a second key with an existing kid fails.
        // A new row starts with IsActive TRUE and RetiredAt NULL unless the insert sets them.
        transaction.Execute(@"
CREATE TABLE IF NOT EXISTS OidcSigningKey (
    Id              VARCHAR(36)     PRIMARY KEY,
    Kid             VARCHAR(64)     UNIQUE NOT NULL,
    Algorithm       VARCHAR(20)     NOT NULL,
    PrivateKeyPem   TEXT            NOT NULL,
    PublicKeyPem    TEXT            NOT NULL,
    IsActive        BOOLEAN         NOT NULL DEFAULT TRUE,
    CreatedAt       DATETIME        NOT NULL DEFAULT CURRENT_TIMESTAMP,
    RetiredAt       DATETIME        NULL
)");
    }
}
