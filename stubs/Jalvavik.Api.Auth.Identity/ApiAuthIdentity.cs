// Stand-in for the maker's accounts identity provider, Jalvavik.Api.Auth.Identity (a sign-in service, not
// rebuilt here): the configurator and permission bases, the token-protected controller base, and the admin
// bearer tokens and per-project accounts read from the host's settings (section "ApiAuth").
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Core.Enums;
using Jalvavik.Api.Core.Response.Factory;
using Jalvavik.Api.Data.Provider;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Jalvavik.Api.Auth.Identity.Abstract
{
    public abstract class BaseApiPermissions;

    public abstract class BaseApiAuthConfigurator<TPermissions> where TPermissions : BaseApiPermissions
    {
        public abstract UnitOfWorkDriverType DriverType { get; }

        public abstract void ConfigureUnitOfWorkProvider(UnitOfWorkOptions options);
    }

    public static class ApiAuthActivatedFeatures
    {
        private static readonly HashSet<string> Features = [];

        public static void AppendActivatedFeature(string feature)
        {
            lock (Features) Features.Add(feature);
        }
    }

    [ApiController]
    public abstract class BaseTokenProtectedController : ControllerBase;
}

namespace Jalvavik.Api.Auth.Identity.Dto
{
    public class ApiAuthResponse
    {
        public required string Id { get; init; }
        public required string Username { get; init; }
        public string? Email { get; init; }
    }
}

namespace Jalvavik.Api.Auth.Identity.Filter
{
    /// <summary>
    /// Requires a bearer token from the settings' <c>ApiAuth:AdminTokens</c> that holds <paramref name="permission"/>
    /// for the route's project: 401 without a known token, 403 without the permission.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class ApiRequiredPermission(string permission) : Attribute, IAuthorizationFilter
    {
        private class AdminToken
        {
            public string Token { get; set; } = string.Empty;
            public string Project { get; set; } = string.Empty;
            public string[] Permissions { get; set; } = [];
        }

        public void OnAuthorization(AuthorizationFilterContext context)
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            var bearer = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
            var tokens = context.HttpContext.RequestServices.GetRequiredService<IConfiguration>()
                .GetSection("ApiAuth:AdminTokens").Get<AdminToken[]>() ?? [];
            var token = tokens.FirstOrDefault(x => bearer is { Length: > 0 } && x.Token == bearer);
            var project = context.RouteData.Values["project"] as string;

            if (token is null)
            {
                context.Result = ApiResponseFactory.Create(ResponseErrorCode.Unauthorized).AsActionResult();
            }
            else if (token.Project != project || !token.Permissions.Contains(permission))
            {
                context.Result = ApiResponseFactory.Create(ResponseErrorCode.Forbidden).AsActionResult();
            }
        }
    }
}

namespace Jalvavik.Api.Auth.Identity.Services
{
    /// <summary>Checks an account's credentials for a project against the settings' <c>ApiAuth:Accounts:{project}</c>.</summary>
    public class ApiAuthSignInService(IConfiguration configuration)
    {
        private class Account
        {
            public string Id { get; set; } = string.Empty;
            public string Username { get; set; } = string.Empty;
            public string? Email { get; set; }
            public string Password { get; set; } = string.Empty;
        }

        public Task<ApiAuthResponse?> SignInAsync(string project, string usernameOrEmail, string password)
        {
            var accounts = configuration.GetSection($"ApiAuth:Accounts:{project}").Get<Account[]>() ?? [];
            var account = accounts.FirstOrDefault(x =>
                (x.Username == usernameOrEmail || x.Email == usernameOrEmail) && x.Password == password);
            return Task.FromResult(account is null
                ? null
                : new ApiAuthResponse { Id = account.Id, Username = account.Username, Email = account.Email });
        }
    }
}
