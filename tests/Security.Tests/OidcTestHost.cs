/*
 * Runs the example program in memory on a test database chosen by driver name, passing issuer,
 * driver and connection string through environment variables that the host reads when it is built,
 * and can drop and recreate that database first. Tests drive it with helpers that act as a project
 * admin (bearer-token admin calls) and as a relying party (form login at the authorize endpoint,
 * consent, code redemption, refresh). Warnings and errors the host logs are collected in Problems
 * for assertions. Because every host shares one database name and process-wide environment
 * variables, test parallelization is disabled for the whole assembly.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Npgsql;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests;

/// <summary>
/// The example host on a fresh test database, with the calls a relying party and a project admin make.
/// </summary>
public class OidcTestHost : WebApplicationFactory<Program>
{
    /// <summary>
    /// Every host uses this one database, which RecreateDatabase drops and creates again.
    /// </summary>
    public const string Database = "oidc_test";

    /// <summary>
    /// Lazy, so the server is built on the first use of Client, after the constructor has set the
    /// environment; with redirects off, tests can read a 302's Location header and the code in it.
    /// </summary>
    private readonly Lazy<HttpClient> _client;

    public OidcTestHost(string driver, bool freshDatabase = true)
    {
        Driver = driver;
        // Process-wide variables, so a later host overwrites what an earlier one set.
        Environment.SetEnvironmentVariable("OIDC_ISSUER", "http://localhost/");
        Environment.SetEnvironmentVariable("OIDC_DB_DRIVER", driver);
        Environment.SetEnvironmentVariable("OIDC_DB_CONNECTION", ConnectionString(Database));
        // With false the existing schema and rows stay, as on a second start against the same
        // database.
        if (freshDatabase)
        {
            RecreateDatabase();
        }

        _client = new(() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false }));
    }

    public string Driver { get; }

    public HttpClient Client => _client.Value;

    /// <summary>Every warning and error the host logged.</summary>
    public ConcurrentQueue<string> Problems { get; } = new();

    public DbConnection OpenDatabase() => Open(ConnectionString(Database));

    /// <summary>Logs the host's problems, and lets the relying parties' origin call it from a browser.</summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
        => builder.ConfigureLogging(logging => logging.AddProvider(new ProblemLogger(Problems)))
            .ConfigureServices(services => services.AddCors(cors => cors.AddDefaultPolicy(policy
                => policy.WithOrigins("http://127.0.0.1:9000").AllowAnyHeader().AllowAnyMethod())));

    /// <summary>
    /// A null database gives MySQL an empty Database setting, connecting with no default schema,
    /// and sends PostgreSQL to its "postgres" maintenance database, since PostgreSQL will not drop
    /// the database a session is connected to.
    /// </summary>
    private string ConnectionString(string? database) => Driver == "MySql"
        ? $"Server=127.0.0.1;User ID=oidc;Password=oidc;Database={database}"
        : $"Host=127.0.0.1;Username=oidc;Password=oidc;Database={database ?? "postgres"}";

    private DbConnection Open(string connectionString)
    {
        DbConnection connection = Driver == "MySql" ? new MySqlConnection(connectionString) : new NpgsqlConnection(connectionString);
        connection.Open();
        return connection;
    }

    private void RecreateDatabase()
    {
        // Connections pooled by earlier hosts keep sessions on the database; clearing the pools
        // closes idle ones, and on PostgreSQL WITH (FORCE) also ends sessions still connected.
        MySqlConnection.ClearAllPools();
        NpgsqlConnection.ClearAllPools();
        using var server = Open(ConnectionString(null));
        server.Execute($"DROP DATABASE IF EXISTS {Database}{(Driver == "MySql" ? "" : " WITH (FORCE)")}");
        server.Execute($"CREATE DATABASE {Database}");
    }

    /// <summary>
    /// A null token sends no Authorization header and a null body no content, which the 401 and
    /// validation tests rely on.
    /// </summary>
    public async Task<HttpResponseMessage> AdminAsync(HttpMethod method, string path, string? token, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path);
        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        if (body is not null)
        {
            request.Content = JsonContent.Create(body);
        }

        return await Client.SendAsync(request);
    }

    public async Task<JsonNode> CreateRelyingPartyAsync(string project, object body)
    {
        // The token is built from the project, so "acme" posts with "acme-admin-token"; any status
        // but 200 fails the calling test here.
        using var response = await AdminAsync(HttpMethod.Post, $"/account/{project}/oidc/admin/relying-parties", $"{project}-admin-token", body);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!["data"]!;
    }

    public static object RelyingParty(string clientId, string? secret = "secret", bool consent = false, string? backChannelLogoutUri = null)
        => new
        {
            ClientId = clientId,
            ClientSecret = secret,
            DisplayName = $"App {clientId}",
            RedirectUris = new[] { $"http://127.0.0.1:9000/{clientId}/cb" },
            PostLogoutRedirectUris = new[] { $"http://127.0.0.1:9000/{clientId}/out" },
            RequiresConsent = consent,
            BackChannelLogoutUri = backChannelLogoutUri,
            CustomClaims = new Dictionary<string, string> { ["tenant"] = $"{clientId}-tenant" }
        };

    /// <summary>
    /// The redirect_uri equals the one RelyingParty registers for the same client id;
    /// offline_access is the OpenID Connect scope tied to refresh tokens, which RefreshAsync needs.
    /// </summary>
    public static Dictionary<string, string> AuthorizeRequest(string clientId, string scope = "openid profile email offline_access")
        => new()
        {
            ["client_id"] = clientId,
            ["response_type"] = "code",
            ["scope"] = scope,
            ["redirect_uri"] = $"http://127.0.0.1:9000/{clientId}/cb",
            ["state"] = "state-1"
        };

    public async Task<HttpResponseMessage> PostFormAsync(string path, Dictionary<string, string> form, params (string Key, string Value)[] extra)
    {
        // Copies the form so the caller's dictionary is left untouched; extra fields replace
        // same-named ones.
        var fields = new Dictionary<string, string>(form);
        foreach (var (key, value) in extra)
        {
            fields[key] = value;
        }

        return await Client.PostAsync(path, new FormUrlEncodedContent(fields));
    }

    /// <summary>Signs in through the login form and returns the response: a redirect with the code, or a page.</summary>
    public Task<HttpResponseMessage> LoginAsync(Dictionary<string, string> request, string username, string password)
        => PostFormAsync("/account/oidc/authorize", request, ("jalvavik_username", username), ("jalvavik_password", password));

    public async Task<HttpResponseMessage> ConsentAsync(Dictionary<string, string> request, HttpResponseMessage consentPage, string consent)
    {
        var html = await consentPage.Content.ReadAsStringAsync();
        // If the page has no such input, Groups[1].Value is an empty string and an empty token is
        // posted.
        var pendingToken = System.Text.RegularExpressions.Regex.Match(html, "name=\"jalvavik_pending_token\" value=\"([^\"]+)\"").Groups[1].Value;
        return await PostFormAsync("/account/oidc/authorize", request, ("jalvavik_pending_token", pendingToken), ("jalvavik_consent", consent));
    }

    /// <summary>
    /// Location! throws if the response carries no Location header; keys and values come back
    /// URL-decoded.
    /// </summary>
    public static Dictionary<string, string> Query(HttpResponseMessage redirect)
        => System.Web.HttpUtility.ParseQueryString(redirect.Headers.Location!.Query) is var query
            ? query.AllKeys.ToDictionary(x => x!, x => query[x]!)
            : [];

    /// <summary>Redeems a code of the confidential client <paramref name="clientId"/> (secret "secret").</summary>
    public async Task<JsonNode> RedeemAsync(string clientId, string code)
    {
        // Exchanges the code at the token endpoint; the redirect_uri has to match the one the
        // authorize request sent.
        using var response = await PostFormAsync("/account/oidc/token", new()
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = $"http://127.0.0.1:9000/{clientId}/cb",
            ["client_id"] = clientId,
            ["client_secret"] = "secret"
        });
        var body = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
        // The body is the failure message, so the server's error shows when redemption fails.
        Assert.True(response.IsSuccessStatusCode, body.ToJsonString());
        return body;
    }

    /// <summary>Signs <paramref name="username"/> in to an implicit-consent confidential client and returns its tokens.</summary>
    public async Task<JsonNode> SignInAsync(string clientId, string username, string password)
    {
        // Expects an immediate 302 with a code, so the client has to have been created without
        // consent.
        using var login = await LoginAsync(AuthorizeRequest(clientId), username, password);
        Assert.Equal(HttpStatusCode.Found, login.StatusCode);
        return await RedeemAsync(clientId, Query(login)["code"]);
    }

    /// <summary>
    /// Returns the response unchecked so revocation tests can expect 400 once the refresh token is
    /// revoked.
    /// </summary>
    public Task<HttpResponseMessage> RefreshAsync(string clientId, JsonNode tokens)
        => PostFormAsync("/account/oidc/token", new()
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = (string)tokens["refresh_token"]!,
            ["client_id"] = clientId,
            ["client_secret"] = "secret"
        });

    /// <summary>
    /// One object serves as provider and as the logger for every category; warnings and above are
    /// formatted into the shared queue, which is concurrent because the server may log from other
    /// threads while a test reads it.
    /// </summary>
    private sealed class ProblemLogger(ConcurrentQueue<string> problems) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                problems.Enqueue(formatter(state, exception));
            }
        }

        /// <summary>
        /// The queue belongs to the host, so nothing is released here.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

/// <summary>
/// The parameterless constructor lets xUnit create it as a class fixture; each test class using it
/// gets its own host on a freshly recreated database with the MySql driver.
/// </summary>
public sealed class MariaDbHost() : OidcTestHost("MySql");
