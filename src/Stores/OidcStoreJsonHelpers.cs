/*
 * Converts between the JSON text stored by the stores and the immutable collections used in
 * memory, in matching read and write pairs. Each reader returns an empty collection for null or
 * empty text and for a JSON null literal. Each writer returns null for an empty collection, so an
 * empty value is stored as null. Culture-keyed dictionaries are stored with culture names as keys.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Stores;

/// <summary>
/// JSON (de)serialization helpers used by the OpenIddict stores.
/// </summary>
internal static class OidcStoreJsonHelpers
{
    public static ImmutableArray<string> ReadArray(string? json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return ImmutableArray<string>.Empty;
        }

        // A JSON null literal deserializes to null, which is why the check below exists; malformed
        // text or non-string elements make the deserializer throw.
        var values = JsonSerializer.Deserialize<string[]>(json);
        return values is null
            ? ImmutableArray<string>.Empty
            : values.ToImmutableArray();
    }

    public static string? WriteArray(ImmutableArray<string> values)
    {
        // IsDefaultOrEmpty also treats an uninitialized default array as empty, so both cases
        // write null.
        return values.IsDefaultOrEmpty ? null : JsonSerializer.Serialize(values);
    }

    public static ImmutableDictionary<string, JsonElement> ReadProperties(string? json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return ImmutableDictionary<string, JsonElement>.Empty;
        }

        // Values stay as raw JsonElement, so nested objects and arrays are kept without being
        // bound to any type.
        var values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);
        return values is null
            ? ImmutableDictionary<string, JsonElement>.Empty
            : values.ToImmutableDictionary();
    }

    public static string? WriteProperties(ImmutableDictionary<string, JsonElement> properties)
    {
        return properties.IsEmpty ? null : JsonSerializer.Serialize(properties);
    }

    public static ImmutableDictionary<CultureInfo, string> ReadCultureDictionary(string? json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return ImmutableDictionary<CultureInfo, string>.Empty;
        }

        var values = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
        return values is null
            ? ImmutableDictionary<CultureInfo, string>.Empty
            : values.ToImmutableDictionary(
                x => CultureInfo.GetCultureInfo(x.Key),
                x => x.Value);
    }

    public static string? WriteCultureDictionary(ImmutableDictionary<CultureInfo, string> values)
    {
        return values.IsEmpty
            ? null
            : JsonSerializer.Serialize(values.ToDictionary(x => x.Key.Name, x => x.Value));
    }

    public static ImmutableDictionary<string, string> ReadStringDictionary(string? json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return ImmutableDictionary<string, string>.Empty;
        }

        var values = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
        return values is null
            ? ImmutableDictionary<string, string>.Empty
            : values.ToImmutableDictionary();
    }

    public static string? WriteStringDictionary(ImmutableDictionary<string, string> values)
    {
        return values.IsEmpty ? null : JsonSerializer.Serialize(values);
    }
}
