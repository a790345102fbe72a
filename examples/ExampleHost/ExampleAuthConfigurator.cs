/*
 * Supplies the example host's auth settings from environment variables: the data driver and
 * connection string for the unit-of-work provider, and the OIDC issuer, which also decides whether
 * HTTPS is required.
 */
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Abstract;
using Jalvavik.Api.Data.Provider;

namespace ExampleHost;

/// <summary>
/// Reads the issuer (OIDC_ISSUER), the driver (OIDC_DB_DRIVER: MySql or PostgreSql) and the connection
/// string (OIDC_DB_CONNECTION) from the environment, with defaults on 127.0.0.1.
/// </summary>
public class ExampleAuthConfigurator : BaseApiAuthConfigurator<ExamplePermissions>, ISupportOidcIdPConfigurator
{
    /// <summary>
    /// The variable is read and parsed case-insensitively on every access, so "postgresql" works,
    /// while an unrecognized value makes Enum.Parse throw.
    /// </summary>
    public override UnitOfWorkDriverType DriverType =>
        Enum.Parse<UnitOfWorkDriverType>(Environment.GetEnvironmentVariable("OIDC_DB_DRIVER") ?? "MySql", true);

    public override void ConfigureUnitOfWorkProvider(UnitOfWorkOptions options)
    {
        options.DriverType = DriverType;
        // Any driver other than MySql gets the PostgreSql-style default string.
        options.ConnectionString = Environment.GetEnvironmentVariable("OIDC_DB_CONNECTION") ?? (DriverType == UnitOfWorkDriverType.MySql
            ? "Server=127.0.0.1;Port=3306;Database=oidc;User ID=oidc;Password=oidc"
            : "Host=127.0.0.1;Port=5432;Database=oidc;Username=oidc;Password=oidc");
    }

    public string GetOidcIssuer() => Environment.GetEnvironmentVariable("OIDC_ISSUER") ?? "http://127.0.0.1:5080/";

    public bool RequireHttps() => GetOidcIssuer().StartsWith("https://", StringComparison.OrdinalIgnoreCase);
}

public class ExamplePermissions : BaseApiPermissions, IHasOidcRelyingPartyPermissions;
