/*
 * Exposes HTTP endpoints under api/file for listing uploaded files, reviewing reports and editing,
 * verifying, qualifying and finalizing cases. Each action reads route, query or body values and,
 * for some actions, pulls the caller's id from the NameIdentifier claim. It then awaits one
 * IFileService call and returns that result's StatusCode as the HTTP status, with the whole result
 * as the body. The controller keeps no state beyond the injected service, so actions can be called
 * in any order; rules about case status sit in the service.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using BusinessLayer.Services.FileServices;
using DataLayer.Dtos.FileDto;
using DataLayer.Dtos.FileDto.FinalizeBulkDtos;
using DataLayer.Dtos.FileDto.FinalizeCaseDtos;
using DataLayer.Utils;
using EzPrms.Configurations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;


namespace EzPrms.Controllers;

/// <summary>
/// Every action requires an authenticated user in the organization or staff role.
/// </summary>
[Authorize(Roles = "organization,staff")]
[EzPrms.MiddleWares.ApplyAccessMiddleware]
[ApiController]
[Route("api/file")]
public class FileController : ControllerBase
{
    private readonly IFileService _fileService;

    public FileController(IFileService fileService)
    {
        _fileService = fileService;
    }

    [HttpGet]
    public async Task<object> GetAllFiles(int currentPage = 0, int pageSize = 5, string query = "", int filterBy = 0, string uploadedFrom = "", string uploadedTo = "")
    {
        var identity = HttpContext.User.Identity as ClaimsIdentity;
        Guid userId = GetUserIdFromClaimsIdentity(identity);

        var result = await _fileService.GetAllFiles(userId, currentPage, pageSize, query, filterBy, uploadedFrom, uploadedTo);


        // The HTTP status mirrors the service result, so a failure the service reports reaches the
        // client with the code the service chose, not as an exception.
        return StatusCode(result.StatusCode, result);

    }

    [HttpPut("update-qualification/{caseId}")]
    public async Task<object> UpdateQualification([FromRoute] Guid caseId, UpdateQualificationDto updateQualificationDto)
    {

        var identity = HttpContext.User.Identity as ClaimsIdentity;
        Guid userId = GetUserIdFromClaimsIdentity(identity);

        var result = await _fileService.UpdateQualification(caseId, updateQualificationDto, userId);

        return StatusCode(result.StatusCode, result);
    }
    /// <summary>
    /// No user id is read here, so the service looks up the report by its id and paging values
    /// alone.
    /// </summary>
    [HttpGet("view-report-by-id")]
    public async Task<object> ViewReportById(Guid reportId, int pageNo = 0, int pageSize = 5)
    {
        var result = await _fileService.ViewReportById(reportId, pageNo, pageSize);

        return StatusCode(result.StatusCode, result);
    }

    [HttpPut("verify-case/{caseId}")]
    public async Task<object> VerifyCase([FromRoute] Guid caseId)
    {
        var identity = HttpContext.User.Identity as ClaimsIdentity;
        Guid userId = GetUserIdFromClaimsIdentity(identity);
        var result = await _fileService.VerifyCase(caseId, userId);

        return StatusCode(result.StatusCode, result);

    }

    [HttpPut("convert-case/{caseId}")]
    public async Task<object> ConvertCase([FromRoute] Guid caseId)
    {
        // Only the case id is passed; unlike VerifyCase and QualifyCase, no caller id goes to the
        // service.
        var result = await _fileService.ConvertCase(caseId);

        return StatusCode(result.StatusCode, result);


    }

    [HttpPut("qualify-case/{caseId}")]
    public async Task<object> QualifyCase([FromRoute] Guid caseId, QualificationStatuses status, string message)
    {
        var identity = HttpContext.User.Identity as ClaimsIdentity;
        Guid userId = GetUserIdFromClaimsIdentity(identity);
        var result = await _fileService.QualifyCase(caseId, status, userId, message);

        return StatusCode(result.StatusCode, result);


    }
    [HttpPut("update-case-type/{caseId}")]
    public async Task<object> UpdateCaseType([FromRoute] Guid caseId, UpdateCaseTypeDto updateCaseTypeDto)
    {
        var result = await _fileService.UpdateCaseType(caseId, updateCaseTypeDto);

        return StatusCode(result.StatusCode, result);
    }

    [HttpPut("update-passengers/{caseId}")]
    public async Task<object> UpdatePassenger([FromRoute] Guid caseId, UpdatePassengerDto passengerDto)
    {
        var result = await _fileService.UpdatePassenger(caseId, passengerDto);

        return StatusCode(result.StatusCode, result);
    }


    [HttpPost("add-new-passengers")]
    public async Task<object> AddNewPassenger(AddNewPassengerDto addNewPassengerDto)
    {
        var result = await _fileService.AddNewPassenger(addNewPassengerDto);

        return StatusCode(result.StatusCode, result);
    }


    [HttpPut("remove-passengers/{caseId}")]
    public async Task<object> RemovePassenger([FromRoute] Guid caseId, RemovePassengerDto passengerDto)
    {
        var result = await _fileService.RemovePassenger(caseId, passengerDto);

        return StatusCode(result.StatusCode, result);
    }

    [HttpGet("{caseId}")]
    public async Task<object> ViewCaseById([FromRoute] Guid caseId)
    {
        var result = await _fileService.ViewCaseById(caseId);

        return StatusCode(result.StatusCode, result);


    }

    [HttpGet("view-report-for-new-case/{reportId}")]
    public async Task<object> ViewReportForNewCaseById([FromRoute] Guid reportId)
    {
        var result = await _fileService.ViewReportForNewCaseById(reportId);
        return StatusCode(result.StatusCode, result);
    }

    [HttpPost("finalize-case")]
    public async Task<object> FinalizeCase([FromBody] List<FinalizeCaseDto2> finalizedCaseDto)
    {
        var result = await _fileService.FinalizeCase(finalizedCaseDto);
        return StatusCode(result.StatusCode, result);
    }


    [HttpPost("finalize-bulk-cases")]
    public async Task<object> FinalizeBulkCases([FromBody] List<FinalizeBulkDto2> finalizeBulkDto)
    {
        // Task.Run starts the service call on a thread-pool thread, but the call is awaited. The
        // response is therefore still sent only after the whole bulk finalization finishes, and it
        // carries the real status.
        var result = await Task.Run(() => FinalizeBulkCasesInBackground(finalizeBulkDto));
        return StatusCode(result.StatusCode, result);
    }

    private async Task<ResponseType> FinalizeBulkCasesInBackground(List<FinalizeBulkDto2> finalizeBulkDto)
    {
        return await _fileService.FinalizeBulkCases(finalizeBulkDto);
    }

    [HttpPut("update-case-details/{caseId}")]
    public async Task<object> UpdateCaseDetails([FromRoute] Guid caseId, [FromBody] JObject caseData)
    {
        var result = await _fileService.UpdateCaseDetails(caseId, caseData);
        return StatusCode(result.StatusCode, result);
    }

    [HttpPost("add-mannual-case")]
    public async Task<object> AddMannualCase(DataLayer.Dtos.CaseDtos.AddMannualCaseDto dto)
    {
        var result = await _fileService.AddManualCase(dto);
        return StatusCode(result.StatusCode, result);
    }


    /// <summary>
    /// Returns the value of the first NameIdentifier claim as a GUID. If the claim is missing or
    /// its value does not parse, for example "abc", the result is Guid.Empty instead of an error,
    /// and callers pass that empty id on to the service.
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
