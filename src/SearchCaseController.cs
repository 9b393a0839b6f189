/*
 * Runs one paged case search: the caller's id and every filter go straight to ISearchCaseService,
 * and the reply uses the status code of its response. Filters left out of the query string arrive
 * as null, except filenName and caseNo, which arrive as empty strings. The service therefore sees
 * an unused filter in both of those forms.
 */
using System.Security.Claims;
using BusinessLayer.Services.SearchCaseServices;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace EzPrms.Controllers;
[Authorize(Roles = "organization,staff")]
[EzPrms.MiddleWares.ApplyAccessMiddleware]
[ApiController]
[Route("api/searchcase")]
public class SearchCaseController : ControllerBase
{
    private readonly ISearchCaseService _searchCaseService;
    public SearchCaseController(ISearchCaseService searchCaseService)
    {
        _searchCaseService = searchCaseService;
    }

    /// <summary>
    /// pageNo defaults to 0 and pageSize to 5. The accident date bounds stay strings here, and any
    /// parsing of them is left to the service.
    /// </summary>
    [HttpGet]
    public async Task<object> GetAllCases(int pageNo = 0, int pageSize = 5, string? clientName = null, string? accidentdDateFrom = null, string? accidentDateTo = null, string? qualificationStatus = null, string? verificationStatus = null, string filenName = "", string caseNo = "")
    {
        var claimsIdentity = this.HttpContext.User.Identity as ClaimsIdentity;
        var userId = GetUserIdFromClaimsIdentity(claimsIdentity);
        var oResponse = await _searchCaseService.GetAllCases(userId, pageNo, pageSize, clientName, accidentdDateFrom, accidentDateTo, qualificationStatus, verificationStatus, filenName, caseNo);
        return StatusCode(oResponse.StatusCode, oResponse);
    }


    /// <summary>
    /// Returns Guid.Empty when the claim is missing or is not a Guid, and the search still runs
    /// with that value.
    /// </summary>
    private Guid GetUserIdFromClaimsIdentity(ClaimsIdentity? identity)
    {
        var claim = identity?.FindFirst(ClaimTypes.NameIdentifier);
        if (claim != null && Guid.TryParse(claim.Value, out Guid userId))
        {
            return userId;
        }
        return Guid.Empty;
    }
}
