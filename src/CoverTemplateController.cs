/*
 * Manages PDF cover templates under api/cover-templates for organization and staff users, behind
 * AccessMiddleware's per-path permission check. The actions cover upload, password-confirmed
 * delete, removing a placeholder's coordinates, a filtered paged list, lookup by id, update, and a
 * view that merges a template with case details. Most actions take the caller's id from the
 * NameIdentifier claim and pass it to ICoverTemplateService with the request data. Every service
 * result is returned with its own status code. The controller's own checks are limited to
 * rejecting non-PDF uploads and empty ids before the service is called.
 */
using System.Security.Claims;
using BusinessLayer.ApiResponses;
using BusinessLayer.Services.CoverTemplateService;
using DataLayer.Dtos.CoverTemplateDto;
using DataLayer.Dtos.CoverTemplateDto.UpdateCoverTemplateDtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace EzPrms.Controllers
{
    [Authorize(Roles = "organization,staff")]
    [EzPrms.MiddleWares.ApplyAccessMiddleware]
    [ApiController]
    [Route("api/cover-templates")]
    public class CoverTemplateController : ControllerBase
    {
        private readonly ICoverTemplateService _coverTemplateService;
        private readonly IConfiguration _configuration;
        private readonly ApiResponse _apiResponse = new();
        public CoverTemplateController(ICoverTemplateService coverTemplateService, IConfiguration configuration)
        {
            _coverTemplateService = coverTemplateService;
            _configuration = configuration;
        }
        
        /// <summary>
        /// The request size limit is raised to 500 * 1024 * 1024 = 524,288,000 bytes, so large
        /// template files can arrive as form data.
        /// </summary>
        [HttpPost]
        [RequestSizeLimit(500 * 1024 * 1024)]
        public async Task<object> UploadCoverTemplate([FromForm] CreateCoverTemplateDto createCoverTemplateDto)
        {
            var identity = HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(identity);
            // The storage folder comes from the FilePaths:CoverTemplates setting and is passed to
            // the service along with the form data.
            var filePath = _configuration["FilePaths:CoverTemplates"];
            // A file that the service does not recognize as a PDF is refused with 409 before
            // anything is stored.
            if (!_coverTemplateService.IsPdfFile(createCoverTemplateDto.CoverTemplate))
            {
                return StatusCode(StatusCodes.Status409Conflict, new DataLayer.Utils.ResponseType
                {
                    StatusCode = StatusCodes.Status409Conflict,
                    Title = "Please upload a PDF file."
                });
            }
            var result = await _coverTemplateService.UploadCoverTemplate(createCoverTemplateDto ,filePath, userId);
        return StatusCode(result.StatusCode, result);
        }

        /// <summary>
        /// The password arrives as a bare JSON string in the request body. It is passed to the
        /// service together with the template id and the caller's id.
        /// </summary>
        [HttpDelete("{coverTemplateId}")]
        public async Task<object> DeleteCoverTemplateById([FromRoute] Guid coverTemplateId, [FromBody] string password)
        {
            // An empty Guid is refused with 400 before the service is called.
            if(coverTemplateId == Guid.Empty){
                return BadRequest(_apiResponse.errorResponse("Cover Tamplate Id Cannot be null"));
            }
            var identity = HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(identity);

            var result = await _coverTemplateService.DeleteCoverTemplateById(coverTemplateId ,password, userId);
            return StatusCode(result.StatusCode, result);
        }

        /// <summary>
        /// Unlike the template actions, this one sends no user id to the service, only the
        /// coordinate id from the route.
        /// </summary>
        [HttpDelete("remove-coordinates/{coordinateid}")]
        public async Task<object> DeleteCoordinatesForPlaceHolder([FromRoute]Guid coordinateid)
        {
            var result = await _coverTemplateService.DeleteCoordinatesForPlaceHolder(coordinateid);
            return StatusCode(result.StatusCode, result);  
        }

        /// <summary>
        /// Paging defaults to page 0 with 5 rows. The query, filterBy and the four date-range
        /// strings default to null, 0 or empty and are forwarded as given, so their parsing happens
        /// in the service.
        /// </summary>
        [HttpGet]
        public async Task<object> GetAllCoverTemplates(int currentPage = 0 , int pageSize = 5 , string? query = null , int filterBy = 0, string fromCreate = "", string toCreate = "", string fromUpdate = "", string toUpdate = "")
        {
            var identity = HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(identity);

            var result = await _coverTemplateService.GetAllCoverTemplates(userId, currentPage, pageSize , query , filterBy, fromCreate, toCreate, fromUpdate, toUpdate);
            return StatusCode(result.StatusCode, result);
        }

        /// <summary>
        /// Same empty-id guard as delete; the caller's id goes along with the template id.
        /// </summary>
        [HttpGet("{coverTemplateId}")]
        public async Task<object> GetCoverTemplateById([FromRoute]Guid coverTemplateId)
        {
           if(coverTemplateId == Guid.Empty){
                return BadRequest(_apiResponse.errorResponse("Cover Tamplate Id Cannot be null"));
            }
            var identity = HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(identity);

            var result = await _coverTemplateService.GetCoverTemplateById(coverTemplateId, userId);
            
            return StatusCode(result.StatusCode, result);
        }

        /// <summary>
        /// Only the DTO and the caller's id go to the service; the coverTemplateId route segment is
        /// not bound to a parameter in this action.
        /// </summary>
        [HttpPut("{coverTemplateId}")]
        public async Task<object> UpdateCoverTemplate(UpdateCoverTemplateDto updateCoverTemplateDto)
        {
            var identity = HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(identity);

            var result = await _coverTemplateService.UpdateCoverTemplate(updateCoverTemplateDto, userId);
            return StatusCode(result.StatusCode, result);
        }

        /// <summary>
        /// A POST carries the lookup DTO in the body, and no user id is attached.
        /// </summary>
        [HttpPost("cover-template-with-case-details")]
        public async Task<object> GetCoverTemplateByIdWithCaseDetails(CoverLetterViewDto coverLetterViewDto)
        {
            var result = await _coverTemplateService.GetCoverTemplateByIdWithCaseDetails(coverLetterViewDto);
            return StatusCode(result.StatusCode , result);
        }

        /// <summary>
        /// Returns Guid.Empty when the NameIdentifier claim is absent or does not parse as a Guid.
        /// </summary>
        private Guid GetUserIdFromClaimsIdentity(ClaimsIdentity identity)
        {
            var userIdClaim = identity.FindFirst(ClaimTypes.NameIdentifier);
            if (userIdClaim != null && Guid.TryParse(userIdClaim.Value, out Guid userId))
            {
                return userId;
            }
            return Guid.Empty;
        }
    }
}
