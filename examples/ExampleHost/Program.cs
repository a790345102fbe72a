/*
 * Registers monitoring and sign-in services, adds the OIDC identity provider configured by
 * ExampleAuthConfigurator and ExamplePermissions, then maps controllers, enables the provider and
 * runs the host.
 */
using ExampleHost;
using Jalvavik.Api.Auth.Identity.Services;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Dependency;
using Jalvavik.Monitoring.Abstract;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddSingleton<IMonitoringService, MonitoringService>();
// This open generic registration resolves each IMonitoringService<T> to a MonitoringService<T>
// singleton.
builder.Services.AddSingleton(typeof(IMonitoringService<>), typeof(MonitoringService<>));
builder.Services.AddSingleton<ApiAuthSignInService>();
builder.Services.AddApiOidcIdentityProvider<ExampleAuthConfigurator, ExamplePermissions>();

var app = builder.Build();

app.MapControllers();
app.UseApiOidcIdentityProvider();

app.Run();
