/*
 * Stores a relying party's project name as a JSON string under one key of the application
 * properties and reads it back. Unlike the other property helpers, reading treats the project as
 * mandatory and throws when it is absent.
 */
using System.Text.Json;
using OpenIddict.Abstractions;
using OpenIddict.Core;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Entity;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Services;

/// <summary>
/// Gets and sets the project of a relying party, held in the generic application properties.
/// </summary>
internal static class OidcRelyingPartyProject
{
    private const string PropertyKey = "project";

    public static void SetProject(OpenIddictApplicationDescriptor descriptor, string project)
    {
        // The value is written without any check, so a null project is stored as JSON null and an
        // empty one as "", and both make GetProjectAsync throw later.
        descriptor.Properties[PropertyKey] = JsonSerializer.SerializeToElement(project);
    }

    public static async Task<string> GetProjectAsync(OpenIddictApplicationManager<OidcApplicationEntity> applicationManager, OidcApplicationEntity application)
    {
        var properties = await applicationManager.GetPropertiesAsync(application);

        // A missing key, a JSON null or an empty string all fall through to the exception below.
        if (properties.TryGetValue(PropertyKey, out var value) && !string.IsNullOrEmpty(value.GetString()))
        {
            return value.GetString()!;
        }

        throw new InvalidOperationException("This relying party has no project assigned.");
    }
}
