using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Dependency
{
    /// <summary>
    /// Short-circuits OPTIONS preflight traffic against the browser-triggered identity
    /// endpoints at the start of the pipeline, before any other middleware runs, answering
    /// with the allow headers of the host's default CORS policy, when it has one.
    /// </summary>
    internal class OidcOptionsPreflightStartupFilter : IStartupFilter
    {
        /// <summary>
        /// Exact identity endpoint paths that browser code probes with OPTIONS for CORS
        /// preflight. Exact-match on the full path — never a prefix match, never derived from client
        /// input; only these five known endpoints.
        /// </summary>
        private static readonly string[] PreflightPaths = new[]
        {
            "/account/oidc/authorize",
            "/account/oidc/token",
            "/account/oidc/userinfo",
            "/account/oidc/revoke",
            "/account/oidc/logout",
        };

        /// <summary>
        /// Our middleware is added before next(app), so it runs ahead of everything the host
        /// registers, including its CORS and authentication middleware.
        /// </summary>
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use(async (context, nextMiddleware) =>
            {
                // The comparison is ordinal and case-sensitive on Path, which excludes the query
                // string and PathBase. A trailing slash or different casing falls through.
                if (HttpMethods.IsOptions(context.Request.Method) &&
                    PreflightPaths.Contains(context.Request.Path.Value))
                {
                    var cors = context.RequestServices.GetService<ICorsService>();
                    // A null policy name selects the default policy.
                    var policy = context.RequestServices.GetService<ICorsPolicyProvider>() is { } provider
                        ? await provider.GetPolicyAsync(context, null)
                        : null;
                    // If there is no CORS service or default policy, no CORS headers are written,
                    // but the request still gets a 200.
                    if (cors is not null && policy is not null)
                    {
                        cors.ApplyResult(cors.EvaluatePolicy(context, policy), context.Response);
                    }

                    context.Response.StatusCode = StatusCodes.Status200OK;
                    // Returning without calling the next middleware ends the request here.
                    return;
                }

                await nextMiddleware();
            });

            next(app);
        };
    }
}
