using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Abstract;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Controllers;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Data.MySql;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Data.PostgreSql;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Dto;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Entity;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Repository;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Services;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Stores;
using Jalvavik.Api.Core.Cache;
using Jalvavik.Api.Core.Controllers;
using Jalvavik.Api.Core.Dependency;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Api.Data;
using Jalvavik.Api.Data.Dependency;
using Jalvavik.Api.Data.Migration;
using Jalvavik.Api.Data.Provider;
using Jalvavik.Monitoring.Abstract;
using System.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Jalvavik.Core.Utils;
using OpenIddict.Abstractions;
using OpenIddict.Server;
using OpenIddict.Validation.AspNetCore;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Dependency
{
    /// <summary>
    /// Registration and startup hooks for the OIDC identity provider; both methods are extension
    /// entry points for the host.
    /// </summary>
    public static class ApiInjectorExtension
    {
        /// <summary>
        /// Registers the OAuth2/OpenID Connect identity provider: its own unit of work and data
        /// migrator, the signing-key, relying-party and back-channel logout services, the OpenIddict
        /// core/server/validation pipeline and the OIDC controllers.
        /// </summary>
        public static IServiceCollection AddApiOidcIdentityProvider<TApiAuthConfigurator, TPermissions>(
            this IServiceCollection services)
            where TApiAuthConfigurator : BaseApiAuthConfigurator<TPermissions>, ISupportOidcIdPConfigurator
            where TPermissions : BaseApiPermissions, IHasOidcRelyingPartyPermissions
        {
            // The filter matches every category whose name starts with OpenIddict, so their
            // Information and Debug entries are dropped and only Warning and above remain.
            services.AddLogging(logging =>
            {
                // OpenIddict emits extremely verbose operational logs at Information level
                // even when the runtime logging configuration is otherwise quiet.
                logging.AddFilter("OpenIddict", LogLevel.Warning);
            });

            services.AddScopedServiceConfigurator<ISupportOidcIdPConfigurator, TApiAuthConfigurator>();

            // A separate configurator instance is built here because the container does not exist
            // yet; its driver type, issuer and HTTPS setting are read once and stay fixed for the
            // process lifetime.
            var apiConfig = ActivatorUtils.CreateInstanceWithDefaultParams<TApiAuthConfigurator>();

            // Independent unit of work for the OIDC tables (also powers the custom OpenIddict
            // stores) — deliberately separate from the main API database, just like the accounts IdP.
            services.AddUnitOfWorkSupport<IDbTransaction>(o =>
            {
                // This key must match the keyed lookups in UseApiOidcIdentityProvider and the
                // repository's FromKeyedServices attribute, or they resolve nothing.
                o.Key = OidcConsts.UnitOfWorkName;
                apiConfig.ConfigureUnitOfWorkProvider(o);
            });

            // Same driver-agnostic data migrator base, isolated to this feature's migration path.
            switch (apiConfig.DriverType)
            {
                // The migrator has to match the unit of work's driver. Any other driver type fails
                // here at registration rather than later during migration.
                case UnitOfWorkDriverType.MySql:
                    services.AddKeyedTransient<IApiDataMigrator<IDbTransaction>, OidcMySqlDataMigrator>(
                        OidcConsts.DbMigratorName);
                    break;
                case UnitOfWorkDriverType.PostgreSql:
                    services.AddKeyedTransient<IApiDataMigrator<IDbTransaction>, OidcPostgreSqlDataMigrator>(
                        OidcConsts.DbMigratorName);
                    break;
                default:
                    throw new ApiFatalException($"Unexpected driver type {apiConfig.DriverType}");
            }

            services.AddTransient<IOidcSigningKeyRepository, OidcSigningKeyRepository>();
            services.AddTransient<IOidcSigningKeyService, OidcSigningKeyService>();
            services.AddTransient<IOidcRelyingPartyService, OidcRelyingPartyService>();
            services.AddTransient<IOidcBackChannelLogoutService, OidcBackChannelLogoutService>();

            // Short-lived pending-authorization cache (keyed by a pending token).
            services.AddApiMemoryCacheSupport<string, OidcPendingAuthorization>(o =>
            {
                o.CacheName = OidcConsts.PendingAuthorizeCacheName;
                // Pending entries expire after 300 seconds (5 minutes). A user who takes longer to
                // authenticate has to start the authorize flow again.
                o.DataExpirationSeconds = 300;
            });

            services.AddHttpClient(
                OidcConsts.BackChannelLogoutHttpClientName, client =>
                {
                    // A back-channel logout call is abandoned after 10 seconds instead of the
                    // 100-second HttpClient default.
                    client.Timeout = TimeSpan.FromSeconds(10);
                });

            services.AddOpenIddict()
                .AddCore(options =>
                {
                    // The default entities and the replaced stores must use the same entity types.
                    // The stores are scoped, so each request scope gets one instance.
                    options.SetDefaultApplicationEntity<OidcApplicationEntity>()
                        .SetDefaultAuthorizationEntity<OidcAuthorizationEntity>()
                        .SetDefaultScopeEntity<OidcScopeEntity>()
                        .SetDefaultTokenEntity<OidcTokenEntity>()
                        .ReplaceApplicationStore<OidcApplicationEntity, OidcApplicationStore>(ServiceLifetime.Scoped)
                        .ReplaceAuthorizationStore<OidcAuthorizationEntity, OidcAuthorizationStore>(ServiceLifetime.Scoped)
                        .ReplaceScopeStore<OidcScopeEntity, OidcScopeStore>(ServiceLifetime.Scoped)
                        .ReplaceTokenStore<OidcTokenEntity, OidcTokenStore>(ServiceLifetime.Scoped);
                })
                .AddServer(options =>
                {
                    // The issuer is the only absolute URL, and the relative endpoint paths below
                    // resolve against it.
                    options.SetIssuer(apiConfig.GetOidcIssuer());

                    // Relative to the issuer on purpose — the exact same endpoint paths work unchanged
                    // on any tenant/project subdomain. Only the issuer URL itself differs.
                    options.SetAuthorizationEndpointUris("account/oidc/authorize")
                        .SetTokenEndpointUris("account/oidc/token")
                        .SetUserInfoEndpointUris("account/oidc/userinfo")
                        .SetRevocationEndpointUris("account/oidc/revoke")
                        .SetEndSessionEndpointUris("account/oidc/logout");

                    // Token signing is driven by the database-stored signing-key service (see
                    // OidcServerOptionsConfigurator), so no development/encryption certificates are taken here.
                    options.AllowAuthorizationCodeFlow().AllowRefreshTokenFlow();

                    // Only these four scopes are accepted, and OpenIddict rejects requests for any
                    // other scope. Refresh tokens are only issued when offline_access is granted.
                    options.RegisterScopes(
                        OpenIddictConstants.Scopes.OpenId,
                        OpenIddictConstants.Scopes.Profile,
                        OpenIddictConstants.Scopes.Email,
                        OpenIddictConstants.Scopes.OfflineAccess);

                    // Passthrough is enabled so /authorize, /userinfo and /logout are handled
                    // by our own controllers.
                    var aspNetCore = options.UseAspNetCore()
                        .EnableAuthorizationEndpointPassthrough()
                        .EnableUserInfoEndpointPassthrough()
                        .EnableEndSessionEndpointPassthrough();

                    // Transport security is only relaxed when the configurator does not require HTTPS.
                    if (!apiConfig.RequireHttps())
                    {
                        // This allows plain HTTP for the issuer and every endpoint, so it must
                        // stay tied to the configurator's RequireHttps value.
                        aspNetCore.DisableTransportSecurityRequirement();
                    }

                    // Advertise back-channel logout so relying parties know this provider
                    // participates in OIDC session propagation.
                    options.AddEventHandler<OpenIddictServerEvents.HandleConfigurationRequestContext>(handler =>
                        handler.UseInlineHandler(context =>
                        {
                            // These flags appear in the discovery document. A false session flag
                            // tells relying parties that logout tokens carry no sid claim.
                            context.Metadata["backchannel_logout_supported"] = true;
                            context.Metadata["backchannel_logout_session_supported"] = false;
                            // The handler completes synchronously, so it returns the default
                            // ValueTask.
                            return default;
                        }));
                })
                .AddValidation(options =>
                {
                    // Validation reads the keys and issuer from the server in this same
                    // application, so no discovery request is made.
                    options.UseLocalServer();
                    options.UseAspNetCore();
                });

            // TryAddEnumerable skips the registration if this configurator is already present, so
            // calling the method twice does not apply it twice.
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IConfigureOptions<OpenIddictServerOptions>, OidcServerOptionsConfigurator>());

            // Startup-filter short-circuit for OPTIONS preflight traffic on the
            // identity endpoints. See OidcOptionsPreflightStartupFilter.
            services.AddTransient<IStartupFilter, OidcOptionsPreflightStartupFilter>();

            services.RegisterController<OidcAuthorizeController>();
            services.RegisterController<OidcUserInfoController>();
            services.RegisterController<OidcEndSessionController>();
            services.RegisterController<ApiAuthController>();

            // Records that this feature is active under the name OidcIdentityProvider.
            ApiAuthActivatedFeatures.AppendActivatedFeature("OidcIdentityProvider");

            return services;
        }

        /// <summary>
        /// Runs (or skips) the OIDC-specific data migration scripts. Mirrors the accounts IdP:
        /// pass <paramref name="skipMigrationCheck"/> = true when the migrator isn't integrated.
        /// </summary>
        public static IEndpointRouteBuilder UseApiOidcIdentityProvider(
            this IEndpointRouteBuilder builder, bool skipMigrationCheck = false)
        {
            // Everything resolved in this scope, including the unit of work, is disposed when the
            // method returns.
            using var scope = builder.ServiceProvider.CreateScope();
            var scopedProvider = scope.ServiceProvider;

            if (!skipMigrationCheck)
            {
                var unitOfWork = scopedProvider.GetRequiredKeyedService<IUnitOfWork<IDbTransaction>>(
                    OidcConsts.UnitOfWorkName);
                var dataMigrator = scopedProvider.GetRequiredKeyedService<IApiDataMigrator<IDbTransaction>>(
                    OidcConsts.DbMigratorName);
                var monitor = scopedProvider.GetRequiredService<IMonitoringService>();

                try
                {
                    // All scripts share the unit of work's active transaction and are committed
                    // together only after the last one succeeds.
                    dataMigrator.ApplyMigrations(scopedProvider, unitOfWork.GetActiveTransaction());
                    unitOfWork.CommitActiveTransaction();
                }
                catch (Exception ex)
                {
                    unitOfWork.RollbackActiveTransaction();
                    monitor.LogException("Failed to execute oidc migration scripts", ex);
                    // The exception is rethrown so a failed migration stops startup instead of
                    // running on a partial schema.
                    throw;
                }
            }

            return builder;
        }
    }
}
