/*
 * Exercises the per-project relying-party admin routes over HTTP through one shared MariaDB-backed
 * host, checking what a create returns and stores, that PKCE is demanded of public clients, that
 * listing and deleting stay inside the caller's project, and how tokens are refused. The fixture's
 * database is not recreated between the tests of this class, so each test registers client ids of
 * its own and asserts only on those. Bearer tokens name a project and a role, and the project
 * segment of the route has to match the token's project.
 */
using System.Net;
using System.Text.Json.Nodes;
using Dapper;

namespace Security.Tests;

/// <summary>
/// xUnit builds one MariaDbHost for this class and hands the same instance to every test, so rows
/// left by one test are visible to the next.
/// </summary>
public class AdminApiTests(MariaDbHost host) : IClassFixture<MariaDbHost>
{
    /// <summary>
    /// The acme project's collection route; its project segment decides which project's relying
    /// parties are read or changed.
    /// </summary>
    private const string Route = "/account/acme/oidc/admin/relying-parties";

    [Fact]
    public async Task CreateStoresTheRelyingPartyWithoutItsSecretAndMakesItsClaimsScopes()
    {
        using var response = await host.AdminAsync(HttpMethod.Post, Route, "acme-admin-token",
            OidcTestHost.RelyingParty("create-web", "create-web-secret", consent: true, "http://127.0.0.1:9001/logout"));
        var raw = await response.Content.ReadAsStringAsync();
        var created = JsonNode.Parse(raw)!["data"]!;

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("acme", (string)created["project"]!);
        Assert.Equal("create-web", (string)created["clientId"]!);
        Assert.Equal("http://127.0.0.1:9000/create-web/cb", (string)created["redirectUris"]![0]!);
        Assert.Equal("http://127.0.0.1:9000/create-web/out", (string)created["postLogoutRedirectUris"]![0]!);
        Assert.True((bool)created["requiresConsent"]!);
        Assert.Equal("http://127.0.0.1:9001/logout", (string)created["backChannelLogoutUri"]!);
        Assert.Equal("create-web-tenant", (string)created["customClaims"]!["tenant"]!);
        // Searching the raw text rather than one property shows the secret is echoed under no
        // field name at all.
        Assert.DoesNotContain("create-web-secret", raw);

        using var database = host.OpenDatabase();
        // Every RelyingParty call carries a "tenant" claim and other tests in this class also
        // create parties, so a count of exactly one shows the scope is made once and reused rather
        // than added per party, whatever order the tests run in.
        Assert.Equal(1, database.ExecuteScalar<long>("SELECT COUNT(*) FROM OidcScope WHERE Name = 'tenant'"));
    }

    [Fact]
    public async Task PublicRelyingPartyMustUsePkce()
    {
        // A null secret registers a public client.
        await host.CreateRelyingPartyAsync("acme", OidcTestHost.RelyingParty("create-spa", secret: null));
        var request = OidcTestHost.AuthorizeRequest("create-spa");

        // The request has no code_challenge yet, so the authorize endpoint answers 400 and names
        // the missing parameter.
        using var withoutPkce = await host.LoginAsync(request, "alice", "alice-password");
        Assert.Equal(HttpStatusCode.BadRequest, withoutPkce.StatusCode);
        Assert.Contains("code_challenge", await withoutPkce.Content.ReadAsStringAsync());

        // The same request dictionary is reused, so only the added S256 challenge differs between
        // the two attempts; the second gives a redirect whose query carries a code.
        request["code_challenge"] = "E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM";
        request["code_challenge_method"] = "S256";
        using var withPkce = await host.LoginAsync(request, "alice", "alice-password");
        Assert.True(OidcTestHost.Query(withPkce).ContainsKey("code"));
    }

    [Fact]
    public async Task ListShowsOnlyTheProjectsRelyingParties()
    {
        // One party in each project; the acme admin's list has to hold the first and not the
        // second.
        await host.CreateRelyingPartyAsync("acme", OidcTestHost.RelyingParty("list-acme"));
        await host.CreateRelyingPartyAsync("globex", OidcTestHost.RelyingParty("list-globex"));

        var clientIds = await ListAsync();

        Assert.Contains("list-acme", clientIds);
        Assert.DoesNotContain("list-globex", clientIds);
    }

    [Fact]
    public async Task DeleteRemovesOnlyTheProjectsOwnRelyingParty()
    {
        await host.CreateRelyingPartyAsync("acme", OidcTestHost.RelyingParty("delete-acme"));
        await host.CreateRelyingPartyAsync("globex", OidcTestHost.RelyingParty("delete-globex"));

        // Deleting the project's own party answers 200 and removes it from the list.
        Assert.Equal(HttpStatusCode.OK, (await host.AdminAsync(HttpMethod.Delete, $"{Route}/delete-acme", "acme-admin-token")).StatusCode);
        Assert.DoesNotContain("delete-acme", await ListAsync());

        // A second delete of the same id, and a delete of another project's party through this
        // project's route, both answer 404.
        Assert.Equal(HttpStatusCode.NotFound, (await host.AdminAsync(HttpMethod.Delete, $"{Route}/delete-acme", "acme-admin-token")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await host.AdminAsync(HttpMethod.Delete, $"{Route}/delete-globex", "acme-admin-token")).StatusCode);
    }

    [Fact]
    public async Task RevokeAccessAnswers200()
    {
        // No tokens are issued in this test; it checks only that the route answers 200 for an
        // admin of the project.
        using var response = await host.AdminAsync(HttpMethod.Post, "/account/acme/oidc/admin/accounts/acc-alice/revoke-access", "acme-admin-token");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }

    [Fact]
    public async Task RequestWithoutClientIdOrRedirectUrisIsRefused()
    {
        // The body has only a display name; the errors object is keyed by the request's property
        // names, one key per failing field.
        using var response = await host.AdminAsync(HttpMethod.Post, Route, "acme-admin-token", new { DisplayName = "No client id" });
        var errors = JsonNode.Parse(await response.Content.ReadAsStringAsync())!["errors"]!.AsObject();

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.True(errors.ContainsKey("ClientId"));
        Assert.True(errors.ContainsKey("RedirectUris"));
    }

    [Fact]
    public async Task RoutesRefuseMissingUnknownAndUnpermittedTokens()
    {
        // A missing or unknown token answers 401; a known token without the needed role, or an
        // admin token of another project, answers 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.AdminAsync(HttpMethod.Get, Route, null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.AdminAsync(HttpMethod.Get, Route, "unknown-token")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await host.AdminAsync(HttpMethod.Get, Route, "acme-viewer-token")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await host.AdminAsync(HttpMethod.Get, Route, "globex-admin-token")).StatusCode);
    }

    /// <summary>
    /// The list response keeps its entries under "items", unlike create, which wraps its result in
    /// "data".
    /// </summary>
    private async Task<List<string>> ListAsync()
    {
        using var response = await host.AdminAsync(HttpMethod.Get, Route, "acme-admin-token");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!["items"]!.AsArray()
            .Select(x => (string)x!["clientId"]!).ToList();
    }
}
