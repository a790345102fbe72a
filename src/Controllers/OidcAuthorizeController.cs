/*
 * Runs the OpenID Connect authorization endpoint as one URL driven by form posts. A request
 * without known fields shows the login page, and posted credentials are checked against the
 * relying party's project. A relying party with explicit consent then shows a consent page, which
 * is answered by another post. Between the two, the account waits in the pending-authorization
 * cache under a random token. SignInAsync builds an identity limited by the requested scopes and
 * hands it to OpenIddict, which issues the code.
 */
using System.Security.Claims;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using OpenIddict.Abstractions;
using OpenIddict.Core;
using OpenIddict.Server.AspNetCore;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Services;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Abstract;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Dto;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Entity;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Html;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Services;
using Jalvavik.Api.Auth.Tokens;
using Jalvavik.Api.Core.Cache;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Controllers;

/// <summary>
/// The authorization endpoint (OpenIddict passthrough): the login page, the consent page of an
/// explicit-consent relying party, then the sign-in that OpenIddict turns into an authorization code.
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
public class OidcAuthorizeController(
    OpenIddictApplicationManager<OidcApplicationEntity> applicationManager,
    ApiAuthSignInService signInService,
    [FromKeyedServices(OidcConsts.PendingAuthorizeCacheName)] IApiMemoryCache<string, OidcPendingAuthorization> pendingAuthorizations)
    : ControllerBase
{
    /// <summary>
    /// Parameters with this prefix are the pages' own fields and are left out of the replayed
    /// hidden fields, so a repost never carries an earlier password, token or consent answer; each
    /// field constant must keep this prefix.
    /// </summary>
    private const string FieldPrefix = "jalvavik_";
    private const string UsernameField = "jalvavik_username";
    private const string PasswordField = "jalvavik_password";
    private const string PendingTokenField = "jalvavik_pending_token";
    private const string ConsentField = "jalvavik_consent";

    [HttpGet("account/oidc/authorize")]
    [HttpPost("account/oidc/authorize")]
    public async Task<IActionResult> Authorize()
    {
        // Null when OpenIddict has not handled this request, which is treated as a server error
        // rather than answered with a page.
        var request = HttpContext.GetOpenIddictServerRequest()
            ?? throw new InvalidOperationException("The OpenID Connect request cannot be retrieved.");
        var application = await applicationManager.FindByClientIdAsync(request.ClientId!)
            ?? throw new InvalidOperationException("The relying party cannot be found.");
        var displayName = await applicationManager.GetDisplayNameAsync(application) ?? request.ClientId!;

        // The forms replay the authorization request's own parameters as hidden fields.
        var hiddenFields = request.GetParameters()
            .Where(x => !x.Key.StartsWith(FieldPrefix, StringComparison.Ordinal) && (string?)x.Value is not null)
            .ToDictionary(x => x.Key, x => (string)x.Value!);
        // A GET has no form, so neither branch below matches and the blank login page is shown.
        var form = Request.HasFormContentType ? await Request.ReadFormAsync() : FormCollection.Empty;

        // The consent answer is checked before the username, so a post carrying both is handled as
        // a consent reply.
        if (form.ContainsKey(ConsentField))
        {
            var pendingToken = form[PendingTokenField].ToString();
            var pending = pendingAuthorizations.Get(pendingToken);
            // Removed at once, so a token works for one post only; a replayed or expired token
            // finds nothing and leads back to the login page.
            pendingAuthorizations.Remove(pendingToken);

            if (pending is null)
            {
                return Page(OidcLoginPageHtml.RenderLogin(hiddenFields, displayName, "Your sign-in has expired, please sign in again."));
            }

            // Only the exact value approve signs in; any other value, including an empty one, is a
            // denial.
            if (form[ConsentField] == "approve")
            {
                return await SignInAsync(application, request, pending.Account);
            }

            // Forbidding with the OpenIddict scheme lets OpenIddict answer the relying party with
            // an access_denied error instead of rendering a page here.
            return Forbid(new AuthenticationProperties(new Dictionary<string, string?>
            {
                [OpenIddictServerAspNetCoreConstants.Properties.Error] = Errors.AccessDenied,
                [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "The user denied the authorization request."
            }), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        if (form.TryGetValue(UsernameField, out var username))
        {
            var project = await OidcRelyingPartyProject.GetProjectAsync(applicationManager, application);
            var account = await signInService.SignInAsync(project, username.ToString(), form[PasswordField].ToString());

            if (account is null)
            {
                return Page(OidcLoginPageHtml.RenderLogin(hiddenFields, displayName, "Invalid username or password."));
            }

            // The account stays server-side, so the consent page carries only the token, never the
            // account itself.
            if (await applicationManager.HasConsentTypeAsync(application, ConsentTypes.Explicit))
            {
                var token = TokensUtil.GenerateRandomString(32);
                pendingAuthorizations.Set(token, new OidcPendingAuthorization { Account = account });
                return Page(OidcLoginPageHtml.RenderConsent(hiddenFields, displayName, request.GetScopes(), token, null));
            }

            return await SignInAsync(application, request, account);
        }

        return Page(OidcLoginPageHtml.RenderLogin(hiddenFields, displayName, string.Empty));
    }

    private async Task<IActionResult> SignInAsync(OidcApplicationEntity application, OpenIddictRequest request, ApiAuthResponse account)
    {
        var scopes = request.GetScopes();
        var identity = new ClaimsIdentity(TokenValidationParameters.DefaultAuthenticationType, Claims.Name, Claims.Role);

        // Subject is always set, name and email only with the profile and email scopes, so a
        // request for openid and email yields sub and email but no name.
        identity.SetClaim(Claims.Subject, account.Id);
        if (scopes.Contains(Scopes.Profile))
        {
            identity.SetClaim(Claims.Name, account.Username);
        }

        if (scopes.Contains(Scopes.Email))
        {
            identity.SetClaim(Claims.Email, account.Email);
        }

        // A custom claim of the relying party is added only when a scope of the same name was
        // requested: a claim named department needs the scope department.
        foreach (var (name, value) in await OidcRelyingPartyCustomClaims.GetClaimsAsync(applicationManager, application))
        {
            if (scopes.Contains(name))
            {
                identity.SetClaim(name, value);
            }
        }

        // Only the claims that the granted scopes allow were added: each goes to both tokens.
        identity.SetScopes(scopes);
        identity.SetDestinations(_ => [Destinations.AccessToken, Destinations.IdentityToken]);

        return SignIn(new ClaimsPrincipal(identity), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
    }

    private ContentResult Page(string html) => Content(html, "text/html; charset=utf-8");
}
