/*
 * Checks revocation end to end against the MariaDB host: accounts sign in through the host's
 * helpers, access is revoked through the admin revoke-access route or by calling the relying-party
 * service directly, and refresh must then fail only for the revoked account in the affected
 * project or client. A local HttpListener acts as the relying party's back-channel logout
 * endpoint, and the logout token it receives is validated against the host's JWKS. Failing and
 * unreachable endpoints have to be logged without stopping revocation. SigningKeyTests checks that
 * rotation retires the old key yet keeps it servable.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using Dapper;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using OpenIddict.Server;

namespace Security.Tests;

/// <summary>
/// One host per class, shared by its tests, so each test uses client ids of its own.
/// </summary>
public class RevocationTests(MariaDbHost host) : IClassFixture<MariaDbHost>
{
    [Fact]
    public async Task RevokeAccountAccessRevokesTheAccountsTokensInTheProjectAndDeliversASignedLogoutToken()
    {
        // Listening starts before the party is created, so its URI on a free port can be
        // registered as the back-channel logout URI.
        using var relyingParty = new BackChannelListener();
        await host.CreateRelyingPartyAsync("acme", OidcTestHost.RelyingParty("revoke-acme", backChannelLogoutUri: relyingParty.Uri));
        await host.CreateRelyingPartyAsync("globex", OidcTestHost.RelyingParty("revoke-globex"));
        // Two accounts sign in to the acme client and a third to the globex client, each receiving
        // a refresh token.
        var alice = await host.SignInAsync("revoke-acme", "alice", "alice-password");
        var bob = await host.SignInAsync("revoke-acme", "bob", "bob-password");
        var carol = await host.SignInAsync("revoke-globex", "carol", "carol-password");

        using var response = await host.AdminAsync(HttpMethod.Post, "/account/acme/oidc/admin/accounts/acc-alice/revoke-access", "acme-admin-token");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // After the revocation only the revoked account's refresh fails with 400; the globex
        // account and the other acme account still refresh.
        Assert.Equal(HttpStatusCode.BadRequest, (await host.RefreshAsync("revoke-acme", alice)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await host.RefreshAsync("revoke-globex", carol)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await host.RefreshAsync("revoke-acme", bob)).StatusCode);
        using var database = host.OpenDatabase();
        // No authorization of that account on this client may be left in any status but revoked.
        Assert.Equal(0, await database.ExecuteScalarAsync<long>(@"SELECT COUNT(*) FROM OidcAuthorization a JOIN OidcApplication p ON p.Id = a.ApplicationId
WHERE p.ClientId = 'revoke-acme' AND a.Subject = 'acc-alice' AND a.Status <> 'revoked'"));

        // The signature has to check against the JWKS, the issuer be the test issuer and the
        // audience the client id.
        var logoutToken = await ValidateAsync(await relyingParty.NextLogoutTokenAsync(), "revoke-acme");
        Assert.Equal("acc-alice", logoutToken.Subject);
        Assert.False(string.IsNullOrEmpty(logoutToken.Id));
        // The events claim has to name the OpenID Connect back-channel logout event.
        Assert.Contains("http://schemas.openid.net/event/backchannel-logout", logoutToken.Payload["events"].ToString());
    }

    [Fact]
    public async Task RevokeApplicationAccessForSubjectRevokesOnlyThatSubject()
    {
        using var relyingParty = new BackChannelListener();
        await host.CreateRelyingPartyAsync("acme", OidcTestHost.RelyingParty("subject-web", backChannelLogoutUri: relyingParty.Uri));
        var alice = await host.SignInAsync("subject-web", "alice", "alice-password");
        var bob = await host.SignInAsync("subject-web", "bob", "bob-password");

        // The service is resolved in its own scope, so its scoped dependencies are created for
        // this call and disposed after it.
        using (var scope = host.Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<IOidcRelyingPartyService>()
                .RevokeApplicationAccessForSubjectAsync("subject-web", "acc-alice");
        }

        // Only the named subject loses access to the client; the other account's refresh still
        // succeeds.
        Assert.Equal(HttpStatusCode.BadRequest, (await host.RefreshAsync("subject-web", alice)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await host.RefreshAsync("subject-web", bob)).StatusCode);
        Assert.Equal("acc-alice", (await ValidateAsync(await relyingParty.NextLogoutTokenAsync(), "subject-web")).Subject);
    }

    [Fact]
    public async Task FailingBackChannelEndpointsAreLoggedAndTheRevocationCompletes()
    {
        // One endpoint answers 500; the other URI points at a port found free and then released,
        // with no listener opened on it.
        using var failing = new BackChannelListener(HttpStatusCode.InternalServerError);
        var refusing = $"http://127.0.0.1:{BackChannelListener.FreePort()}/logout";
        await host.CreateRelyingPartyAsync("acme", OidcTestHost.RelyingParty("failing-web", backChannelLogoutUri: failing.Uri));
        await host.CreateRelyingPartyAsync("acme", OidcTestHost.RelyingParty("refusing-web", backChannelLogoutUri: refusing));
        // The same account signs in to both clients, so one revocation has to reach both
        // endpoints.
        var failingTokens = await host.SignInAsync("failing-web", "bob", "bob-password");
        var refusingTokens = await host.SignInAsync("refusing-web", "bob", "bob-password");

        using var response = await host.AdminAsync(HttpMethod.Post, "/account/acme/oidc/admin/accounts/acc-bob/revoke-access", "acme-admin-token");

        // The revocation answers 200 and ends both sessions although neither logout delivery
        // succeeded.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await host.RefreshAsync("failing-web", failingTokens)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await host.RefreshAsync("refusing-web", refusingTokens)).StatusCode);
        // Each failure is logged with its endpoint: the status code for the 500 and "failed" for
        // the unreachable one.
        Assert.Contains(host.Problems, x => x.Contains(failing.Uri) && x.Contains("500"));
        Assert.Contains(host.Problems, x => x.Contains(refusing) && x.Contains("failed"));
    }

    private async Task<JwtSecurityToken> ValidateAsync(string logoutToken, string clientId)
    {
        // ValidateToken throws if the signature, issuer, audience or lifetime does not check out;
        // the validated token is cast back so its claims can be read.
        var jwks = new JsonWebKeySet(await host.Client.GetStringAsync("/.well-known/jwks"));
        new JwtSecurityTokenHandler().ValidateToken(logoutToken, new TokenValidationParameters
        {
            ValidIssuer = "http://localhost/",
            ValidAudience = clientId,
            IssuerSigningKeys = jwks.GetSigningKeys()
        }, out var validated);
        return (JwtSecurityToken)validated;
    }

    /// <summary>A relying party's back-channel logout endpoint on 127.0.0.1, answering each POST with its status.</summary>
    private sealed class BackChannelListener : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// Unbounded, so tokens received before a test reads them are kept, in order.
        /// </summary>
        private readonly Channel<string> _logoutTokens = Channel.CreateUnbounded<string>();

        public BackChannelListener(HttpStatusCode status = HttpStatusCode.OK)
        {
            Uri = $"http://127.0.0.1:{FreePort()}/logout";
            // HttpListener requires prefixes to end with a slash.
            _listener.Prefixes.Add(Uri + "/");
            _listener.Start();
            // Background loop: reads each POST body as a form, answers with the configured status
            // and closes the response before queuing the logout_token. Once Dispose closes the
            // listener, the pending GetContextAsync throws and the discarded task ends.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    using var reader = new StreamReader(context.Request.InputStream);
                    var form = System.Web.HttpUtility.ParseQueryString(await reader.ReadToEndAsync());
                    context.Response.StatusCode = (int)status;
                    context.Response.Close();
                    await _logoutTokens.Writer.WriteAsync(form["logout_token"]!);
                }
            });
        }

        public string Uri { get; }

        /// <summary>
        /// Binding to port 0 makes the operating system pick an unused port, which is read and
        /// released for the caller to use.
        /// </summary>
        public static int FreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        /// <summary>
        /// Throws a TimeoutException if no logout token arrives within ten seconds.
        /// </summary>
        public Task<string> NextLogoutTokenAsync() => _logoutTokens.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));

        public void Dispose() => _listener.Close();
    }
}

/// <summary>
/// A class fixture of its own, so this class gets its own host and a freshly recreated database.
/// </summary>
public class SigningKeyTests(MariaDbHost host) : IClassFixture<MariaDbHost>
{
    [Fact]
    public async Task RotateKeyRetiresTheActiveKeyAndKeepsItServable()
    {
        // The request starts the host so its active signing key exists before it is read.
        await host.Client.GetAsync("/.well-known/openid-configuration");
        using var database = host.OpenDatabase();
        var oldKid = await database.ExecuteScalarAsync<string>("SELECT Kid FROM OidcSigningKey WHERE IsActive = TRUE");

        using var scope = host.Services.CreateScope();
        var keys = scope.ServiceProvider.GetRequiredService<IOidcSigningKeyService>();
        await keys.RotateKeyAsync();

        var newKid = await database.ExecuteScalarAsync<string>("SELECT Kid FROM OidcSigningKey WHERE IsActive = TRUE");
        Assert.NotEqual(oldKid, newKid);
        // The old key stays in the table with a RetiredAt time set.
        Assert.NotNull(await database.ExecuteScalarAsync<DateTime?>("SELECT RetiredAt FROM OidcSigningKey WHERE Kid = @oldKid", new { oldKid }));
        // Both the retired and the new key remain servable.
        var servable = (await keys.GetServableCredentialsAsync()).Select(x => x.Signing.Key.KeyId).ToList();
        Assert.Contains(oldKid, servable);
        Assert.Contains(newKid, servable);
        // Options built now from the factory list the new key first among the signing credentials.
        var server = host.Services.GetRequiredService<IOptionsFactory<OpenIddictServerOptions>>().Create(Options.DefaultName);
        Assert.Equal(newKid, server.SigningCredentials[0].Key.KeyId);
    }
}
