/*
 * Handles placeholders under api/placeholders: create, delete confirmed by password, update, fetch
 * one and a paged listing filtered by name. Most actions take the caller's id from the
 * NameIdentifier claim and pass it to IPlaceHolderService with the request data. Each action then
 * returns the service result's StatusCode and body.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using BusinessLayer.ApiResponses;
using BusinessLayer.Services.PlaceHolderServices;
using DataLayer.Dtos.PlaceHolderDto;
using DataLayer.Utils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace EzPrms.Controllers;

[Authorize(Roles = "organization,staff")]
[EzPrms.MiddleWares.ApplyAccessMiddleware]
[ApiController]
[Route("api/placeholders")]
public class PlaceHolderController : ControllerBase
{
    // initializing servcies
    private readonly IPlaceHolderService _placeholderService;
    private readonly ApiResponse _apiResponse = new ApiResponse();

    //constructor using dependency injection for all the services
    public PlaceHolderController(IPlaceHolderService placeHolderService)
    {
        _placeholderService = placeHolderService;
    }

    // api for creating  placeholder
    [HttpPost]
    public async Task<object> CreatePlaceHolder(CreatePlaceHolderDto createPlaceHolderDto)
    {
        var identity = HttpContext.User.Identity as ClaimsIdentity;
        Guid userId = GetUserIdFromClaimsIdentity(identity);
        // The creator id is taken from the caller's claims and passed alongside the DTO.
        var result = await _placeholderService.CreatePlaceHolder(createPlaceHolderDto, userId);
        return StatusCode(result.StatusCode, result);
    }


    // api for deleting placeholder by its placeholderId
    [HttpDelete("{placeholderId}")]
    public async Task<object> DeletePlaceHolderById([FromRoute] Guid placeholderId, [FromBody] string password)
    {
        var identity = HttpContext.User.Identity as ClaimsIdentity;
        Guid userId = GetUserIdFromClaimsIdentity(identity);
        var result = await _placeholderService.DeletePlaceHolderById(placeholderId, password, userId);
        return StatusCode(result.StatusCode, result);
    }

    // api for updating a placeholder by its  its placeholderId
    [HttpPut("{placeholderId}")]
    public async Task<object> UpdatePlaceHolderById(UpdatePlaceHolderDto updatePlaceHolderDto)
    {
        var result = await _placeholderService.UpdatePlaceHolderById(updatePlaceHolderDto);
        return StatusCode(result.StatusCode, result);
    }

    // api for getting the placeholders by its "placeholderId"
    [HttpGet("{placeholderId}")]
    public async Task<object> GetAllPlaceHolders(Guid placeholderId)
    {
        var identity = HttpContext.User.Identity as ClaimsIdentity;
        // Unlike the other actions, this one checks for a missing ClaimsIdentity. If there is
        // none, it returns 409 with an explanatory title and never calls the claim lookup or the
        // service.
        if (identity == null)
        {
            var result = new ResponseType
            {
                StatusCode = 409,
                Title = "Invalid token, No such claim token found."
            };
            return StatusCode(result.StatusCode, result);
        }
        else
        {
            Guid userId = GetUserIdFromClaimsIdentity(identity);
            // Both the caller's id and the requested placeholder id are forwarded, so the lookup
            // gets both values.
            var result = await _placeholderService.GetPlaceHolder(userId, placeholderId);
            return StatusCode(result.StatusCode, result);
        }
    }

    // api for getting all the placeholders with pagination and filters
    [HttpGet]
    public async Task<object> GetAllPlaceHolders(int pageNo = 0, int pageSize = 5, string? placeholderName = null)
    {
        var identity = HttpContext.User.Identity as ClaimsIdentity;
        Guid userId = GetUserIdFromClaimsIdentity(identity);

        var result = await _placeholderService.GetAllPlaceHolders(userId, pageNo, pageSize, placeholderName);
        return StatusCode(result.StatusCode, result);

    }

    /// <summary>
    /// Returns the first NameIdentifier claim parsed as a GUID. A missing claim, or a value such as
    /// "abc" that does not parse, yields Guid.Empty.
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
