/*
 * Exposes HTTP endpoints for police templates: uploading a PDF, reading one template or a page of
 * them, updating, deleting a template and removing a placeholder's coordinates. Most actions take
 * the caller's id from the NameIdentifier claim through GetUserIdFromClaimsIdentity and pass it,
 * with the request data, to IPoliceTemplateService. Each action answers with the status code the
 * service put in its response object, so the service decides success or failure. Only the upload
 * and template delete actions run checks of their own before calling the service.
 */
using System.Security.Claims;
using AutoMapper;
using BusinessLayer.ApiResponses;
using BusinessLayer.Services.PoliceTempalteServices;
using DataLayer.Dtos.PoliceTemplateDto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace EzPrms.Controllers
{
    /// <summary>
    /// Listing both roles in one Roles string admits a caller who holds either of them, and the
    /// access attribute applies on top of that role check.
    /// </summary>
    [Authorize(Roles = "organization,staff")]
    [EzPrms.MiddleWares.ApplyAccessMiddleware]
    [ApiController]
    [Route("api/police-templates")]

    public class PoliceTemplateController : ControllerBase
    {
        private readonly IPoliceTemplateService _policeTemplateService;
        private readonly IConfiguration _configuration;
        private readonly ApiResponse _apiResponse = new ApiResponse();
        private readonly Microsoft.Extensions.Logging.ILogger<PoliceTemplateController> _logger;
        public PoliceTemplateController(Microsoft.Extensions.Logging.ILogger<PoliceTemplateController> logger, IPoliceTemplateService policeTemplateService, IConfiguration configuration)
        {
            _policeTemplateService = policeTemplateService;
            _configuration = configuration;
            _logger = logger;
        }

        /// <summary>
        /// Caps the request body for this action at 500 × 1024 × 1024 = 524,288,000 bytes, so a
        /// large PDF form is not cut off by the smaller default server limit.
        /// </summary>
        [RequestSizeLimit(500 * 1024 * 1024)]
        [HttpPost]
        public async Task<object> UploadPoliceTemplate([FromForm] CreatePoliceTemplateDto createPoliceTemplateDto, [FromServices] Microsoft.AspNetCore.Hosting.IWebHostEnvironment env)
        {
            var claimsIdentity = this.HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(claimsIdentity);

            var webRootPath = "";
            // The upload location comes from the FilePaths:PoliceTemplates configuration key and
            // reaches the service as its domain argument; a missing key yields null.
            var domain = _configuration["FilePaths:PoliceTemplates"];

            // The file type is checked before any upload work starts. A non-PDF gets a 409 with a
            // ResponseType body, which has a different shape from the service's usual response.
            if (!_policeTemplateService.IsPdfFile(createPoliceTemplateDto.PoliceTemplate))
            {
                return StatusCode(409, new DataLayer.Utils.ResponseType
                {
                    StatusCode = 409,
                    Title = "Please upload a PDF file."
                });
            }
            var results = await _policeTemplateService.UploadPoliceTemplate(createPoliceTemplateDto, webRootPath, domain, userId);
            // The HTTP status mirrors the StatusCode the service set on its result.
            return StatusCode(results.StatusCode, results);
        }
        [HttpGet("{templateId}")]
        public async Task<object> GetTemplateById([FromRoute] Guid templateId)
        {
            var claimsIdentity = this.HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(claimsIdentity);
            var oResponse = await _policeTemplateService.GetTemplateById(templateId, userId);
            return StatusCode(oResponse.StatusCode, oResponse);
        }
        [HttpGet]
        public async Task<object> GetAllTemplates(int currentPage = 0, int pageSize = 5, string? query = null, int filterBy = 0, string fromCreate = "", string toCreate = "", string fromUpdate = "", string toUpdate = "")
        {
            var claimsIdentity = this.HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(claimsIdentity);
            var oResponse = await _policeTemplateService.GetAllTemplates(userId, currentPage, pageSize, query, filterBy, fromCreate, toCreate, fromUpdate, toUpdate);
            return StatusCode(oResponse.StatusCode, oResponse);
        }
        /// <summary>
        /// Only the coordinate id from the route reaches the service; this action reads no caller
        /// id.
        /// </summary>
        [HttpDelete("remove-coordinates/{coordinateid}")]
        public async Task<object> DeleteCoordinatesForPlaceHolder([FromRoute] Guid coordinateid)
        {
            var oResponse = await _policeTemplateService.DeleteCoordinatesForPlaceHolder(coordinateid);
            return StatusCode(oResponse.StatusCode, oResponse);
        }

        [HttpDelete("{templateId}")]
        public async Task<object> DeleteTemplateById([FromRoute] Guid templateId, [FromBody] string password)
        {
            // An all-zero route id is rejected with 400 before the identity is read or the service
            // is called.
            if (templateId == Guid.Empty)
            {
                return BadRequest(_apiResponse.errorResponse("Tamplate Id Cannot be null", null));
            }
            var claimsIdentity = this.HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(claimsIdentity);
            var oResponse = await _policeTemplateService.DeleteTemplateById(templateId, password, userId);
            return StatusCode(oResponse.StatusCode, oResponse);
        }

        /// <summary>
        /// Parses the NameIdentifier claim as a Guid. A missing identity, a missing claim or an
        /// unparsable value such as "abc" all fall back to Guid.Empty, which the actions then pass
        /// on to the service instead of stopping the request.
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

        /// <summary>
        /// The policeTemplateId route value has no matching parameter here, so only the body DTO
        /// and the caller id reach the service.
        /// </summary>
        [HttpPut("{policeTemplateId}")]
        public async Task<object> UpdatePoliceTemplate(UpdatePoliceTemplateDto.UpdatePoliceTemplateDto updatePoliceTemplateDto)
        {
            var claimsIdentity = this.HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(claimsIdentity);

            var oResponse = await _policeTemplateService.UpdatePoliceTemplate(updatePoliceTemplateDto, userId);
            return StatusCode(oResponse.StatusCode, oResponse);

        }
    }
}
