/*
 * Manages OIDC relying parties through the OpenIddict application, scope, authorization and token
 * managers, with each application tagged by a project string stored on it. Creation builds an
 * application descriptor with a fixed set of endpoint, grant, response-type and scope permissions,
 * plus one scope permission per custom claim, and creates any missing scope entities along the
 * way. Listing, deletion and account-wide revocation compare the stored project with the caller's,
 * so applications of other projects are skipped. Revocation revokes a subject's authorizations and
 * tokens for an application, then passes the application's back-channel logout URI to the logout
 * service. Create and list both build their results through the same mapping method.
 */
using System.Collections.Immutable;
using System.Security.Claims;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Dto;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Entity;
using OpenIddict.Abstractions;
using OpenIddict.Core;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Services;

/// <summary>
/// Application-level service for managing OIDC Relying Parties.
/// </summary>
internal class OidcRelyingPartyService : IOidcRelyingPartyService
{
    private readonly OpenIddictApplicationManager<OidcApplicationEntity> _applicationManager;
    private readonly OpenIddictTokenManager<OidcTokenEntity> _tokenManager;
    private readonly OpenIddictAuthorizationManager<OidcAuthorizationEntity> _authorizationManager;
    private readonly OpenIddictScopeManager<OidcScopeEntity> _scopeManager;
    private readonly IOidcBackChannelLogoutService _backChannelLogoutService;

    public OidcRelyingPartyService(
        OpenIddictApplicationManager<OidcApplicationEntity> applicationManager,
        OpenIddictTokenManager<OidcTokenEntity> tokenManager,
        OpenIddictAuthorizationManager<OidcAuthorizationEntity> authorizationManager,
        OpenIddictScopeManager<OidcScopeEntity> scopeManager,
        IOidcBackChannelLogoutService backChannelLogoutService)
    {
        _applicationManager = applicationManager;
        _tokenManager = tokenManager;
        _authorizationManager = authorizationManager;
        _scopeManager = scopeManager;
        _backChannelLogoutService = backChannelLogoutService;
    }

    public async Task<OidcRelyingPartyResponse> CreateRelyingPartyAsync(string project, OidcRelyingPartyRequest request)
    {
        // Only a null secret yields a public client; any non-null value, including an empty
        // string, yields a confidential one. Consent is explicit when the request asks for it and
        // implicit otherwise.
        var descriptor = new OpenIddictApplicationDescriptor
        {
            ClientId = request.ClientId,
            ClientSecret = request.ClientSecret,
            ClientType = request.ClientSecret is null ? OpenIddictConstants.ClientTypes.Public : OpenIddictConstants.ClientTypes.Confidential,
            ConsentType = request.RequiresConsent ? OpenIddictConstants.ConsentTypes.Explicit : OpenIddictConstants.ConsentTypes.Implicit,
            DisplayName = request.DisplayName
        };

        // The project is stored on the descriptor so list, delete and account revocation can later
        // filter applications by it.
        OidcRelyingPartyProject.SetProject(descriptor, project);
        // A null or empty logout URI is stored as null; any other value must parse as absolute, or
        // the Uri constructor throws before any scope or application is created.
        OidcRelyingPartyBackChannelLogout.SetUri(descriptor, request.BackChannelLogoutUri is { Length: > 0 }
            ? new Uri(request.BackChannelLogoutUri, UriKind.Absolute).ToString()
            : null);
        OidcRelyingPartyCustomClaims.SetClaims(descriptor, request.CustomClaims);

        // Endpoints
        descriptor.Permissions.Add(OpenIddictConstants.Permissions.Endpoints.Authorization);
        descriptor.Permissions.Add(OpenIddictConstants.Permissions.Endpoints.Token);
        descriptor.Permissions.Add(OpenIddictConstants.Permissions.Endpoints.Revocation);
        descriptor.Permissions.Add(OpenIddictConstants.Permissions.Endpoints.EndSession);

        // Grant types
        descriptor.Permissions.Add(OpenIddictConstants.Permissions.GrantTypes.AuthorizationCode);
        descriptor.Permissions.Add(OpenIddictConstants.Permissions.GrantTypes.RefreshToken);

        // Response types
        descriptor.Permissions.Add(OpenIddictConstants.Permissions.ResponseTypes.Code);

        // Scopes
        descriptor.Permissions.Add(OpenIddictConstants.Permissions.Scopes.Email);
        descriptor.Permissions.Add(OpenIddictConstants.Permissions.Scopes.Profile);

        // Each custom claim key becomes a scope permission with OpenIddict's scope prefix. For
        // example, a key "department" adds the prefix followed by "department".
        if (request.CustomClaims is not null)
        {
            foreach (var claimName in request.CustomClaims.Keys)
            {
                descriptor.Permissions.Add($"{OpenIddictConstants.Permissions.Prefixes.Scope}{claimName}");

                // Ensure the scope entity exists
                var existing = await _scopeManager.FindByNameAsync(claimName);
                // The name lookup stops several relying parties that share a claim name from
                // creating duplicate scope entities.
                if (existing is null)
                {
                    await _scopeManager.CreateAsync(new OpenIddictScopeDescriptor
                    {
                        Name = claimName,
                        DisplayName = claimName
                    });
                }
            }
        }

        // Public clients have no secret to authenticate at the token endpoint, so PKCE is required
        // for them instead.
        if (request.ClientSecret is null)
        {
            descriptor.Requirements.Add(OpenIddictConstants.Requirements.Features.ProofKeyForCodeExchange);
        }

        // Redirect and post-logout URIs must be absolute; a relative value throws and no
        // application is created.
        foreach (var uri in request.RedirectUris)
        {
            descriptor.RedirectUris.Add(new Uri(uri, UriKind.Absolute));
        }

        foreach (var uri in request.PostLogoutRedirectUris)
        {
            descriptor.PostLogoutRedirectUris.Add(new Uri(uri, UriKind.Absolute));
        }

        var application = await _applicationManager.CreateAsync(descriptor);
        // The response is read back from the stored entity rather than from the request.
        return await ToResponseAsync(application);
    }

    public async Task<IReadOnlyCollection<OidcRelyingPartyResponse>> ListRelyingPartiesAsync(string project)
    {
        var results = new List<OidcRelyingPartyResponse>();
        // Every application across all projects is enumerated and filtered in memory, so cost
        // grows with the total number of applications.
        await foreach (var application in _applicationManager.ListAsync())
        {
            if (await OidcRelyingPartyProject.GetProjectAsync(_applicationManager, application) != project)
                continue;

            results.Add(await ToResponseAsync(application));
        }
        return results;
    }

    public async Task<bool> DeleteRelyingPartyAsync(string project, string clientId)
    {
        var application = await _applicationManager.FindByClientIdAsync(clientId);
        // A project mismatch returns false exactly like a missing client, so callers cannot tell
        // the two apart.
        if (application is null || await OidcRelyingPartyProject.GetProjectAsync(_applicationManager, application) != project)
            return false;

        await _applicationManager.DeleteAsync(application);
        return true;
    }

    public async Task RevokeAccountAccessAsync(string project, string accountId)
    {
        // Keyed by application id, this deduplicates applications, because a subject can hold
        // several authorizations for the same one.
        var affectedApplications = new Dictionary<string, OidcApplicationEntity>(StringComparer.Ordinal);

        await foreach (var authorization in _authorizationManager.FindBySubjectAsync(accountId))
        {
            var applicationId = await _authorizationManager.GetApplicationIdAsync(authorization);
            // Authorizations without an application id are skipped, and already-seen ids skip a
            // repeated application lookup.
            if (applicationId is null || affectedApplications.ContainsKey(applicationId))
                continue;

            var application = await _applicationManager.FindByIdAsync(applicationId);
            if (application is not null && await OidcRelyingPartyProject.GetProjectAsync(_applicationManager, application) == project)
                affectedApplications[applicationId] = application;
        }

        // Revocation starts only after the enumeration has finished, so revoking does not change
        // the authorization set still being iterated.
        foreach (var (applicationId, application) in affectedApplications)
        {
            await RevokeApplicationAccessAsync(applicationId, application, accountId);
        }
    }

    /// <summary>
    /// This lookup goes by client id alone and does not compare the project.
    /// </summary>
    public async Task RevokeApplicationAccessForSubjectAsync(string clientId, string accountId)
    {
        var application = await _applicationManager.FindByClientIdAsync(clientId);
        if (application is null)
            return;

        var applicationId = await _applicationManager.GetIdAsync(application);
        if (applicationId is null)
            return;

        // Null status and type revoke every authorization and token for the subject and
        // application, whatever their status or type.
        await _authorizationManager.RevokeAsync(accountId, applicationId, status: null, type: null);
        await _tokenManager.RevokeAsync(accountId, applicationId, status: null, type: null);

        var uri = await OidcRelyingPartyBackChannelLogout.GetUriAsync(_applicationManager, application);
        // The notification is sent even when the stored URI is null; the logout service receives
        // that null.
        await _backChannelLogoutService.NotifyLogoutAsync(clientId, uri, accountId);
    }

    /// <summary>
    /// Revokes the account's tokens and authorizations for a given application and
    /// notifies the back-channel logout service when the client id is known.
    /// </summary>
    private async Task RevokeApplicationAccessAsync(string applicationId, OidcApplicationEntity application, string accountId)
    {
        await _tokenManager.RevokeAsync(accountId, applicationId, status: null, type: null);
        await _authorizationManager.RevokeAsync(accountId, applicationId, status: null, type: null);

        var clientId = await _applicationManager.GetClientIdAsync(application);
        var uri = await OidcRelyingPartyBackChannelLogout.GetUriAsync(_applicationManager, application);

        // The notification is skipped when the application has no client id, whereas the client-id
        // path above always notifies.
        if (clientId is not null)
        {
            await _backChannelLogoutService.NotifyLogoutAsync(clientId, uri, accountId);
        }
    }

    /// <summary>
    /// Converts an <see cref="OidcApplicationEntity"/> into a public
    /// <see cref="OidcRelyingPartyResponse"/>, resolving all OpenIddict
    /// descriptor properties asynchronously.
    /// </summary>
    private async Task<OidcRelyingPartyResponse> ToResponseAsync(OidcApplicationEntity application)
    {
        // The display name falls back to an empty string, and the immutable URI arrays are copied
        // into plain arrays. RequiresConsent is true only for explicit consent, mirroring how
        // creation sets it.
        return new OidcRelyingPartyResponse
        {
            Id = await _applicationManager.GetIdAsync(application),
            Project = await OidcRelyingPartyProject.GetProjectAsync(_applicationManager, application),
            ClientId = await _applicationManager.GetClientIdAsync(application),
            DisplayName = await _applicationManager.GetDisplayNameAsync(application) ?? string.Empty,
            RedirectUris = (await _applicationManager.GetRedirectUrisAsync(application)).AsSpan().ToArray(),
            PostLogoutRedirectUris = (await _applicationManager.GetPostLogoutRedirectUrisAsync(application)).AsSpan().ToArray(),
            RequiresConsent = await _applicationManager.GetConsentTypeAsync(application) == OpenIddictConstants.ConsentTypes.Explicit,
            BackChannelLogoutUri = await OidcRelyingPartyBackChannelLogout.GetUriAsync(_applicationManager, application),
            CustomClaims = await OidcRelyingPartyCustomClaims.GetClaimsAsync(_applicationManager, application)
        };
    }
}
