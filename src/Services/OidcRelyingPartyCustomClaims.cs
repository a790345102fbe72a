/*
 * Stores a relying party's custom claims as a JSON object of string pairs under one key of the
 * application properties and reads them back as a new dictionary. Null or empty input removes the
 * key. Reading returns an empty dictionary when the key is missing, so callers never receive null.
 */
using System.Text.Json;
using OpenIddict.Abstractions;
using OpenIddict.Core;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Entity;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Services;

/// <summary>
/// Gets and sets the custom claims of a relying party, held in the generic application properties.
/// </summary>
internal static class OidcRelyingPartyCustomClaims
{
    private const string PropertyKey = "custom_claims";

    public static void SetClaims(OpenIddictApplicationDescriptor descriptor, IReadOnlyDictionary<string, string>? claims)
    {
        // An empty map is treated as no claims, so no "{}" entry is ever written.
        if (claims is null || claims.Count == 0)
        {
            descriptor.Properties.Remove(PropertyKey);
        }
        else
        {
            descriptor.Properties[PropertyKey] = JsonSerializer.SerializeToElement(claims);
        }
    }

    public static async Task<Dictionary<string, string>> GetClaimsAsync(OpenIddictApplicationManager<OidcApplicationEntity> applicationManager, OidcApplicationEntity application)
    {
        var properties = await applicationManager.GetPropertiesAsync(application);

        // A stored JSON null deserializes to null and falls back to an empty dictionary, just like
        // a missing key; a non-string value inside the object makes Deserialize throw.
        return properties.TryGetValue(PropertyKey, out var value)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(value) ?? new Dictionary<string, string>()
            : new Dictionary<string, string>();
    }
}
