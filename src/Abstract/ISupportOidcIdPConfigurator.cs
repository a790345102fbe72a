namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Abstract;

/// <summary>
/// Implemented by the host's auth configurator to run the OpenID Connect identity provider.
/// </summary>
public interface ISupportOidcIdPConfigurator
{
    /// <summary>The issuer URL of the OpenID Connect server (iss of every token it issues).</summary>
    string GetOidcIssuer();

    /// <summary>Whether the OpenID Connect endpoints refuse plain HTTP.</summary>
    bool RequireHttps();
}
