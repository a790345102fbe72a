using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Dependency
{
    /// <summary>
    /// Short-circuits OPTIONS preflight traffic against the browser-triggered identity
    /// endpoints at the start of the pipeline, before any other middleware runs.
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

        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use(async (context, nextMiddleware) =>
            {
                if (HttpMethods.IsOptions(context.Request.Method) &&
                    PreflightPaths.Contains(context.Request.Path.Value))
                {
                    context.Response.StatusCode = StatusCodes.Status200OK;
                    return;
                }

                await nextMiddleware();
            });

            next(app);
        };
    }
}
