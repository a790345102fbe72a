using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Controllers;

/// <summary>
/// The userinfo endpoint (OpenIddict passthrough): the claims of the access token that its scopes allow.
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
public class OidcUserInfoController : ControllerBase
{
    [HttpGet("account/oidc/userinfo")]
    [HttpPost("account/oidc/userinfo")]
    public async Task<IActionResult> UserInfo()
    {
        // Validates the access token sent with the request. No principal means no valid token, and
        // the response is a challenge.
        var principal = (await HttpContext.AuthenticateAsync(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme)).Principal;
        if (principal is null)
        {
            return Challenge(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        // The subject is always returned. The authorize endpoint sets it on every principal it
        // signs in.
        var claims = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [Claims.Subject] = principal.GetClaim(Claims.Subject)!
        };

        // A custom claim of the relying party is named after the scope that grants it.
        var allowed = principal.GetScopes().Select(scope => scope switch
        {
            Scopes.Profile => Claims.Name,
            Scopes.Email => Claims.Email,
            _ => scope
        });
        foreach (var type in allowed)
        {
            // A scope whose claim is absent from the token is skipped instead of being returned
            // with an empty value.
            if (principal.GetClaim(type) is { } value)
            {
                claims[type] = value;
            }
        }

        return Ok(claims);
    }
}
