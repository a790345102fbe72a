using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Mvc;
using OpenIddict.Server.AspNetCore;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Html;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Controllers;

/// <summary>
/// The end-session endpoint (OpenIddict passthrough): redirects to the post-logout URI that OpenIddict
/// checked against the relying party, or shows the signed-out page when none was given.
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
public class OidcEndSessionController : ControllerBase
{
    [HttpGet("account/oidc/logout")]
    [HttpPost("account/oidc/logout")]
    public IActionResult Logout()
    {
        // Without a post-logout URI there is nowhere to redirect, so the signed-out page is shown
        // instead of a sign-out result.
        if (string.IsNullOrEmpty(HttpContext.GetOpenIddictServerRequest()?.PostLogoutRedirectUri))
        {
            return Content(OidcLoginPageHtml.RenderLoggedOut(), "text/html; charset=utf-8");
        }

        return SignOut(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
    }
}
