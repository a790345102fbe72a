/*
 * Fills OpenIddict's server options with key material from IOidcSigningKeyService. Because
 * Configure is synchronous, it opens a service scope, resolves the service there and blocks on the
 * async call. Each returned entry adds one signing and one encryption credential, and an empty
 * result adds none.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using OpenIddict.Server;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Services;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Dependency;

// Appends the servable signing and encryption credentials to the OpenIddict server options.
internal class OidcServerOptionsConfigurator : IConfigureOptions<OpenIddictServerOptions>
{
    private readonly IServiceScopeFactory _scopeFactory;

    public OidcServerOptionsConfigurator(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public void Configure(OpenIddictServerOptions options)
    {
        // The scope ends when Configure returns, after the credentials have been read out of it.
        using var scope = _scopeFactory.CreateScope();
        var keys = scope.ServiceProvider.GetRequiredService<IOidcSigningKeyService>()
                        .GetServableCredentialsAsync()
                        .GetAwaiter().GetResult();

        foreach (var creds in keys)
        {
            options.SigningCredentials.Add(creds.Signing);
            options.EncryptionCredentials.Add(creds.Encryption);
        }
    }
}
