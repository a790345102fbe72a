/*
 * Stores a relying party's back-channel logout URL as a JSON string under one key of the
 * application properties and reads it back. SetUri writes into a descriptor before it is saved,
 * while GetUriAsync reads the persisted properties through the application manager. Both sides
 * treat an empty value the same as a missing one.
 */
using System.Text.Json;
using OpenIddict.Abstractions;
using OpenIddict.Core;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Entity;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Services;

/// <summary>
/// Gets and sets the back-channel logout URL of a relying party, held in the generic application properties.
/// </summary>
internal static class OidcRelyingPartyBackChannelLogout
{
    private const string PropertyKey = "backchannel_logout_uri";

    public static void SetUri(OpenIddictApplicationDescriptor descriptor, string? backChannelLogoutUri)
    {
        // A null or empty URL removes the key, so clearing the URL leaves no empty entry behind.
        if (string.IsNullOrEmpty(backChannelLogoutUri))
        {
            descriptor.Properties.Remove(PropertyKey);
        }
        else
        {
            descriptor.Properties[PropertyKey] = JsonSerializer.SerializeToElement(backChannelLogoutUri);
        }
    }

    public static async Task<string?> GetUriAsync(OpenIddictApplicationManager<OidcApplicationEntity> applicationManager, OidcApplicationEntity application)
    {
        var properties = await applicationManager.GetPropertiesAsync(application);

        // If the stored element is neither a JSON string nor null, GetString throws.
        var uri = properties.TryGetValue(PropertyKey, out var value) ? value.GetString() : null;

        // Turns "" into null so callers only need to test for one absent case.
        return string.IsNullOrEmpty(uri) ? null : uri;
    }
}
