/*
 * Exposes four admin routes under account/{project}/oidc/admin. Each one hands its work to the
 * injected relying-party service and wraps the result with ApiResponseFactory before returning it
 * as an action result. The project route segment is passed as the first argument of every service
 * call, so any scoping by project happens in the service rather than here. Only deletion turns a
 * service result into a code other than Success. The other handlers report Success once the
 * awaited call returns.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Filter;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Dto;
using Jalvavik.Api.Auth.Identity.Sso.Oidc.Services;
using Jalvavik.Api.Core.Enums;
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Core.Response.Factory;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Controllers;

// Project admin endpoints for the OIDC server, gated by the `OidcRelyingParties` permission.
[ProducesResponseType(typeof(IApiResponseMessage), StatusCodes.Status404NotFound)]
[ProducesResponseType(typeof(IApiResponseMessage), StatusCodes.Status401Unauthorized)]
[ProducesResponseType(typeof(IApiResponseMessage), StatusCodes.Status403Forbidden)]
[ProducesResponseType(StatusCodes.Status400BadRequest)]
public class ApiAuthController : BaseTokenProtectedController
{
    /// <summary>
    /// All four ApiRequiredPermission attributes use this value, so changing it changes the
    /// permission required by every endpoint at once.
    /// </summary>
    private const string PermOidcRelyingParties = "OidcRelyingParties";

    private readonly IOidcRelyingPartyService _relyingPartyService;

    public ApiAuthController(IOidcRelyingPartyService relyingPartyService)
    {
        _relyingPartyService = relyingPartyService;
    }

    [HttpGet("account/{project}/oidc/admin/relying-parties")]
    [ProducesResponseType(typeof(IApiListResponse<OidcRelyingPartyResponse>), StatusCodes.Status200OK)]
    [ApiRequiredPermission(PermOidcRelyingParties)]
    public async Task<IActionResult> ListRelyingParties(string project)
    {
        // The list is passed on with Success whatever it holds, including when it is empty; this
        // handler never chooses another code.
        var results = await _relyingPartyService.ListRelyingPartiesAsync(project);
        return ApiResponseFactory.CreateListResponse(ResponseErrorCode.Success, results).AsActionResult();
    }

    [HttpPost("account/{project}/oidc/admin/relying-parties")]
    [ProducesResponseType(typeof(IApiResponse<OidcRelyingPartyResponse>), StatusCodes.Status200OK)]
    [ApiRequiredPermission(PermOidcRelyingParties)]
    public async Task<IActionResult> CreateRelyingParty(string project, OidcRelyingPartyRequest request)
    {
        var result = await _relyingPartyService.CreateRelyingPartyAsync(project, request);
        return ApiResponseFactory.Create(ResponseErrorCode.Success, result).AsActionResult();
    }

    [HttpDelete("account/{project}/oidc/admin/relying-parties/{clientId}")]
    [ProducesResponseType(typeof(IApiResponseMessage), StatusCodes.Status200OK)]
    [ApiRequiredPermission(PermOidcRelyingParties)]
    public async Task<IActionResult> DeleteRelyingParty(string project, string clientId)
    {
        // The service's boolean picks the code. True gives Success and false gives NotFound, so a
        // clientId the service cannot delete in this project yields a NotFound message with no
        // payload.
        var code = await _relyingPartyService.DeleteRelyingPartyAsync(project, clientId)
            ? ResponseErrorCode.Success
            : ResponseErrorCode.NotFound;
        return ApiResponseFactory.Create(code).AsActionResult();
    }

    [HttpPost("account/{project}/oidc/admin/accounts/{accountId}/revoke-access")]
    [ProducesResponseType(typeof(IApiResponseMessage), StatusCodes.Status200OK)]
    [ApiRequiredPermission(PermOidcRelyingParties)]
    public async Task<IActionResult> RevokeAccountAccess(string project, string accountId)
    {
        // The service hands back nothing to inspect, so any outcome short of an exception is
        // reported as Success.
        await _relyingPartyService.RevokeAccountAccessAsync(project, accountId);
        return ApiResponseFactory.Create(ResponseErrorCode.Success).AsActionResult();
    }
}
