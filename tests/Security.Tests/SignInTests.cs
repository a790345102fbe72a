/*
 * Integration tests drive an OpenID Connect sign-in server through its HTTP endpoints and read its
 * database directly where needed. Each test registers relying parties, logs in, consents or
 * denies, redeems codes and then checks tokens, user info, revocation, logout and CORS preflight.
 * SignInFlowTests builds a fresh host per database driver, while SignInTests share one SignInHost
 * whose three relying parties are created once before any test runs. Because that fixture is
 * shared, each test starts its own login rather than relying on state left by another test.
 */
using System.Net;
using System.Text.Json.Nodes;
using Dapper;

namespace Security.Tests;

public class SignInFlowTests
{
    /// <summary>
    /// Runs the whole consent flow once against each driver name, so the same behaviour is checked
    /// on both databases.
    /// </summary>
    [Theory]
    [InlineData("MySql")]
    [InlineData("PostgreSql")]
    public async Task ExplicitConsentFlowGivesTokensThatRefresh(string driver)
    {
        // A new host per case keeps the two driver runs from sharing registered parties or tokens.
        using var host = new OidcTestHost(driver);
        await host.CreateRelyingPartyAsync("acme", OidcTestHost.RelyingParty("flow-web", consent: true));
        var request = OidcTestHost.AuthorizeRequest("flow-web", "openid profile offline_access tenant");

        // FormUrlEncodedContent is used only to turn the request dictionary into an encoded query
        // string for the GET.
        using var loginPage = await host.Client.GetAsync("/account/oidc/authorize?" + await new FormUrlEncodedContent(request).ReadAsStringAsync());
        Assert.Contains("Sign in to App flow-web", await loginPage.Content.ReadAsStringAsync());

        // With consent enabled, a correct login answers with the consent page instead of a
        // redirect, and that page lists the requested tenant scope.
        using var consentPage = await host.LoginAsync(request, "alice", "alice-password");
        Assert.Contains("<li>tenant</li>", await consentPage.Content.ReadAsStringAsync());

        using var approved = await host.ConsentAsync(request, consentPage, "approve");
        var redirect = OidcTestHost.Query(approved);
        Assert.Equal("state-1", redirect["state"]);

        // The code from the approved redirect is exchanged at the token endpoint for the token
        // set.
        var tokens = await host.RedeemAsync("flow-web", redirect["code"]);
        var idToken = Claims(tokens["id_token"]!);
        Assert.Equal("acc-alice", (string)idToken["sub"]!);
        Assert.Equal("alice", (string)idToken["name"]!);
        // The name and tenant claims appear because the profile and tenant scopes were requested.
        Assert.Equal("flow-web-tenant", (string)idToken["tenant"]!);

        // Refreshing succeeds only because offline_access was requested and a refresh token was
        // issued.
        using var refreshed = await host.RefreshAsync("flow-web", tokens);
        Assert.Equal(HttpStatusCode.OK, refreshed.StatusCode);
        Assert.NotNull(JsonNode.Parse(await refreshed.Content.ReadAsStringAsync())!["access_token"]);
    }

    /// <summary>
    /// Takes the middle dot-separated segment of a JWT, base64url-decodes it and parses the payload
    /// JSON; the signature is not checked.
    /// </summary>
    public static JsonNode Claims(JsonNode jwt)
        => JsonNode.Parse(Microsoft.IdentityModel.Tokens.Base64UrlEncoder.Decode(((string)jwt!).Split('.')[1]))!;
}

/// <summary>The MariaDB host with one relying party of each kind.</summary>
public sealed class SignInHost() : OidcTestHost("MySql"), IAsyncLifetime
{
    /// <summary>
    /// Runs once before the tests that share this fixture: a confidential party with implicit
    /// consent, one that needs explicit consent, and a public party registered without a secret.
    /// </summary>
    public async Task InitializeAsync()
    {
        await CreateRelyingPartyAsync("acme", RelyingParty("jobs-web"));
        await CreateRelyingPartyAsync("acme", RelyingParty("jobs-consent", consent: true));
        await CreateRelyingPartyAsync("acme", RelyingParty("jobs-spa", secret: null));
    }

    Task IAsyncLifetime.DisposeAsync() => Task.CompletedTask;
}

public class SignInTests(SignInHost host) : IClassFixture<SignInHost>
{
    /// <summary>
    /// The active kid is read straight from the database so the JWKS is compared with stored state
    /// rather than with itself.
    /// </summary>
    [Fact]
    public async Task DiscoveryAdvertisesBackChannelLogoutAndItsJwksServesTheActiveKey()
    {
        var discovery = JsonNode.Parse(await host.Client.GetStringAsync("/.well-known/openid-configuration"))!;
        Assert.True((bool)discovery["backchannel_logout_supported"]!);

        // jwks_uri is absolute, so only its path and query are kept so that the request reaches
        // the test host's client.
        var jwks = JsonNode.Parse(await host.Client.GetStringAsync(new Uri((string)discovery["jwks_uri"]!).PathAndQuery))!;
        using var database = host.OpenDatabase();
        // ExecuteScalarAsync returns the first column of the first row, so this picks one active
        // key if several are flagged.
        var activeKid = await database.ExecuteScalarAsync<string>("SELECT Kid FROM OidcSigningKey WHERE IsActive = TRUE");
        Assert.Contains(activeKid, jwks["keys"]!.AsArray().Select(x => (string)x!["kid"]!));
    }

    [Fact]
    public async Task LoginErrorsShowTheLoginPageAgain()
    {
        var request = OidcTestHost.AuthorizeRequest("jobs-consent");

        using var wrongPassword = await host.LoginAsync(request, "alice", "wrong-password");
        Assert.Contains("Invalid username or password.", await wrongPassword.Content.ReadAsStringAsync());

        // A real user outside this project gets the same message as a wrong password, so the page
        // does not tell the two cases apart.
        using var otherProject = await host.LoginAsync(request, "carol", "carol-password");
        Assert.Contains("Invalid username or password.", await otherProject.Content.ReadAsStringAsync());

        // Posting a consent answer with an unknown pending token falls back to the login form,
        // which shows an error and the password field.
        using var unknownPending = await host.PostFormAsync("/account/oidc/authorize", request,
            ("jalvavik_pending_token", "unknown"), ("jalvavik_consent", "approve"));
        var page = await unknownPending.Content.ReadAsStringAsync();
        Assert.Contains("jalvavik_password", page);
        Assert.Contains("class=\"error\"", page);
    }

    [Fact]
    public async Task DenyRedirectsWithAccessDenied()
    {
        var request = OidcTestHost.AuthorizeRequest("jobs-consent");
        using var consentPage = await host.LoginAsync(request, "alice", "alice-password");

        // Denying on the consent page must redirect with error=access_denied and no code.
        using var denied = await host.ConsentAsync(request, consentPage, "deny");

        Assert.Equal("access_denied", OidcTestHost.Query(denied)["error"]);
        Assert.False(OidcTestHost.Query(denied).ContainsKey("code"));
    }

    [Fact]
    public async Task ImplicitConsentGivesTheCodeRightAfterLoginAndUserInfoFollowsTheScopes()
    {
        // jobs-web needs no consent, so the login response itself is the redirect that carries the
        // code.
        using var login = await host.LoginAsync(OidcTestHost.AuthorizeRequest("jobs-web", "openid email"), "bob", "bob-password");
        var tokens = await host.RedeemAsync("jobs-web", OidcTestHost.Query(login)["code"]);

        using var request = new HttpRequestMessage(HttpMethod.Get, "/account/oidc/userinfo");
        request.Headers.Authorization = new("Bearer", (string)tokens["access_token"]!);
        using var response = await host.Client.SendAsync(request);
        var userInfo = JsonNode.Parse(await response.Content.ReadAsStringAsync())!.AsObject();

        Assert.Equal("acc-bob", (string)userInfo["sub"]!);
        Assert.Equal("bob@acme.test", (string)userInfo["email"]!);
        // Name and tenant are absent because only openid and email were requested; userinfo
        // follows the scopes of the token.
        Assert.False(userInfo.ContainsKey("name"));
        Assert.False(userInfo.ContainsKey("tenant"));
        // No refresh token is issued without offline_access.
        Assert.Null(tokens["refresh_token"]);
    }

    [Fact]
    public async Task PublicClientRedeemsItsCodeWithItsPkceVerifier()
    {
        const string verifier = "dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk";
        var request = OidcTestHost.AuthorizeRequest("jobs-spa");
        // The server must accept this challenge under S256 for the given verifier, as the
        // successful redemption below shows.
        request["code_challenge"] = "E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM";
        request["code_challenge_method"] = "S256";
        using var login = await host.LoginAsync(request, "alice", "alice-password");
        var redeem = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = OidcTestHost.Query(login)["code"],
            ["redirect_uri"] = request["redirect_uri"],
            ["client_id"] = "jobs-spa"
        };

        // Replacing every 'd' changes the verifier, so the S256 check fails and the server answers
        // 400.
        using var wrongVerifier = await host.PostFormAsync("/account/oidc/token", redeem, ("code_verifier", verifier.Replace('d', 'e')));
        Assert.Equal(HttpStatusCode.BadRequest, wrongVerifier.StatusCode);

        // A second login yields a new code, so the successful redemption does not depend on the
        // first code being usable after the failed attempt.
        using var login2 = await host.LoginAsync(request, "alice", "alice-password");
        redeem["code"] = OidcTestHost.Query(login2)["code"];
        using var redeemed = await host.PostFormAsync("/account/oidc/token", redeem, ("code_verifier", verifier));
        Assert.Equal(HttpStatusCode.OK, redeemed.StatusCode);
        Assert.Equal("acc-alice", (string)SignInFlowTests.Claims(JsonNode.Parse(await redeemed.Content.ReadAsStringAsync())!["id_token"]!)["sub"]!);
    }

    [Fact]
    public async Task ReusedCodeAndRevokedRefreshTokenAreRefused()
    {
        using var login = await host.LoginAsync(OidcTestHost.AuthorizeRequest("jobs-web"), "alice", "alice-password");
        var code = OidcTestHost.Query(login)["code"];
        var tokens = await host.RedeemAsync("jobs-web", code);

        // Revocation authenticates the confidential client with its id and secret and answers 200.
        using var revoked = await host.PostFormAsync("/account/oidc/revoke", new()
        {
            ["token"] = (string)tokens["refresh_token"]!,
            ["token_type_hint"] = "refresh_token",
            ["client_id"] = "jobs-web",
            ["client_secret"] = "secret"
        });
        Assert.Equal(HttpStatusCode.OK, revoked.StatusCode);
        // Once revoked, the refresh token is refused with invalid_grant.
        using var refresh = await host.RefreshAsync("jobs-web", tokens);
        Assert.Equal("invalid_grant", (string)JsonNode.Parse(await refresh.Content.ReadAsStringAsync())!["error"]!);

        // The code was already redeemed above, so redeeming it again is refused with
        // invalid_grant.
        using var reused = await host.PostFormAsync("/account/oidc/token", new()
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = "http://127.0.0.1:9000/jobs-web/cb",
            ["client_id"] = "jobs-web",
            ["client_secret"] = "secret"
        });
        Assert.Equal("invalid_grant", (string)JsonNode.Parse(await reused.Content.ReadAsStringAsync())!["error"]!);
    }

    [Fact]
    public async Task LogoutRedirectsToTheRegisteredUriOrShowsTheSignedOutPage()
    {
        using var redirected = await host.Client.GetAsync(
            "/account/oidc/logout?client_id=jobs-web&post_logout_redirect_uri=http%3A%2F%2F127.0.0.1%3A9000%2Fjobs-web%2Fout");
        // A 302 is seen here, not the target page, which shows the client does not follow
        // redirects.
        Assert.Equal(HttpStatusCode.Found, redirected.StatusCode);
        Assert.Equal("http://127.0.0.1:9000/jobs-web/out", redirected.Headers.Location!.ToString());

        using var unregistered = await host.Client.GetAsync(
            "/account/oidc/logout?client_id=jobs-web&post_logout_redirect_uri=http%3A%2F%2F127.0.0.1%3A9000%2Felsewhere");
        // A post-logout URI not registered for the client is refused with 400 instead of being
        // followed.
        Assert.Equal(HttpStatusCode.BadRequest, unregistered.StatusCode);

        // Without a client or redirect URI, logout ends on the server's own signed-out page.
        using var signedOut = await host.Client.GetAsync("/account/oidc/logout");
        Assert.Contains("You have been signed out", await signedOut.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task PreflightAnswers200WithTheHostsCorsPolicyOnEachEndpoint()
    {
        // The same preflight is sent to every OIDC endpoint, and each must answer 200 and echo the
        // allowed origin.
        foreach (var endpoint in new[] { "authorize", "token", "userinfo", "revoke", "logout" })
        {
            var preflight = new HttpRequestMessage(HttpMethod.Options, $"/account/oidc/{endpoint}");
            preflight.Headers.Add("Origin", "http://127.0.0.1:9000");
            preflight.Headers.Add("Access-Control-Request-Method", "POST");
            using var response = await host.Client.SendAsync(preflight);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Single also checks that the header carries exactly one value.
            Assert.Equal("http://127.0.0.1:9000", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
        }
    }
}
