/*
 * Manages marketing library templates under api/marketing-library: PDF upload, deletion confirmed
 * by password, a filtered paged listing, a flat list for drop-downs and lookup by id. Actions that
 * act for the caller read the user id from the NameIdentifier claim and forward it to
 * IMarketingLbraryService. Each action then returns the service result's StatusCode and body. The
 * upload folder comes from configuration, and a shared ApiResponse builds the early 400 replies
 * for empty ids.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using BusinessLayer.ApiResponses;
using BusinessLayer.Services.MarketingLibraryServices;
using DataLayer.Dtos.MarketingLibraryDto;
using DataLayer.Utils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace EzPrms.Controllers;

[Authorize(Roles = "organization,staff")]
[EzPrms.MiddleWares.ApplyAccessMiddleware]
[ApiController]
[Route("api/marketing-library")]
public class MarketingLibraryController : ControllerBase
{
    // initializing the services
    private readonly IMarketingLbraryService _marketingLbraryService;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// One ApiResponse per controller instance; in this controller it only builds the error bodies
    /// for the empty-id checks.
    /// </summary>
    private readonly ApiResponse _apiResponse = new ApiResponse();

    // constructor using dependency injection for all the services
    public MarketingLibraryController(IMarketingLbraryService marketingLbraryService, IConfiguration configuration)
    {
        _marketingLbraryService = marketingLbraryService;
        _configuration = configuration;
    }

    // api for uploading a new marketing library template
    [HttpPost]
    public async Task<object> UploadMarketingLibraryTemplate([FromForm] CreateMarketingLibraryDto createMarketingLibraryDto)
    {
        var identity = HttpContext.User.Identity as ClaimsIdentity;
        Guid userId = GetUserIdFromClaimsIdentity(identity);
        // The PDF check runs before the configuration lookup and the upload, so a non-PDF file
        // gets a 409 and the upload service is never called.
        var checkPdfFile = _marketingLbraryService.IsPdfFile(createMarketingLibraryDto.MarketingLibraryTemplate);
        if (!checkPdfFile)
        {
            return StatusCode(409, new ResponseType
            {
                StatusCode = 409,
                Title = "Please upload a PDF file."
            });
        }
        // The configuration indexer returns null when FilePaths:MarketingTemplates is absent, and
        // that null path is then handed to the service unchanged.
        string filePath = _configuration["FilePaths:MarketingTemplates"];
        var result = await _marketingLbraryService.UploadMarketingLibraryTemplate(createMarketingLibraryDto, filePath, userId);
        return StatusCode(result.StatusCode, result);
    }

    // api for deleting the marketing library by its "marketingLibraryId"
    [HttpDelete("{marketingLibraryId}")]
    public async Task<object> DeleteMarketingLibraryById([FromRoute] Guid marketingLibraryId, [FromBody] string password)
    {
        // An all-zero route id is rejected with 400 before any claim lookup or service call.
        if (marketingLibraryId == Guid.Empty)
        {
            return BadRequest(_apiResponse.errorResponse("Marketing Library Id Cannot be null", null));
        }
        var identity = HttpContext.User.Identity as ClaimsIdentity;
        Guid userId = GetUserIdFromClaimsIdentity(identity);
        var result = await _marketingLbraryService.DeleteMarketingLibraryById(marketingLibraryId, password, userId);
        return StatusCode(result.StatusCode, result);
    }

    // api for getting all the marketing library with pagination and filters     
    [HttpGet]
    public async Task<object> GetAllMarketingLibrary(int currentPage = 0, int pageSize = 5, string? query = null, int filterBy = 0, string fromCreate = "", string toCreate = "")
    {
        var identity = HttpContext.User.Identity as ClaimsIdentity;
        Guid userId = GetUserIdFromClaimsIdentity(identity);
        var result = await _marketingLbraryService.GetAllMarketingLibrary(userId, currentPage, pageSize, query, filterBy, fromCreate, toCreate);
        return StatusCode(result.StatusCode, result);
    }

    // api for getting all the Marketing Library lis for the the library drop down
    [HttpGet("marketing-libraries-list")]
    public async Task<object> GetAllMarketingLibrary()
    {
        var identity = HttpContext.User.Identity as ClaimsIdentity;
        Guid userId = GetUserIdFromClaimsIdentity(identity);
        var result = await _marketingLbraryService.GetAllMarketingLibrary(userId);
        return StatusCode(result.StatusCode, result);
    }

    // api for getting Marketing Library by its "MarketingLibraryId"
    [HttpGet("get-marketing-library-by-id/{marketingLibraryId}")]
    public async Task<object> GetMarketingLibraryById([FromRoute] Guid marketingLibraryId)
    {
        // The same all-zero id check as for deletion, so an empty id gets a 400 without a service
        // call.
        if (marketingLibraryId == Guid.Empty)
        {
            return BadRequest(_apiResponse.errorResponse("Marketing Library Id Cannot be null", null));
        }
        var result = await _marketingLbraryService.GetMarketingLibraryById(marketingLibraryId);
        return StatusCode(result.StatusCode, result);
    }


    /// <summary>
    /// A missing NameIdentifier claim, or a value that is not a valid GUID, gives Guid.Empty. That
    /// empty id is what the service then receives.
    /// </summary>
    private Guid GetUserIdFromClaimsIdentity(ClaimsIdentity identity)
    {
        Guid Id;
        var userIdClaim = identity.FindFirst(ClaimTypes.NameIdentifier);
        if (userIdClaim != null && Guid.TryParse(userIdClaim.Value, out Id))
        {
            return Id;
        }
        else
        {
            return Guid.Empty;
        }
    }

}
