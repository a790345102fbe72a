/*
 * Groups fixed string constants used as names for OIDC infrastructure, keeping each name's
 * spelling in one place.
 */
namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Abstract;

public static class OidcConsts
{
    public const string UnitOfWorkName = "ApiOidcUnitOfWork";

    public const string DbMigratorName = "ApiOidcDbMigrator";

    public const string PendingAuthorizeCacheName = "ApiOidcPendingAuthorize";

    public const string BackChannelLogoutHttpClientName = "ApiOidcBackChannelLogout";
}
