/*
 * Handles admin staff accounts for admins and admin staff: adding, deleting, updating and paged
 * listing. Each action forwards its input to IAdminStaffService and answers with the service's
 * response under its StatusCode. AddStaff, DeleteStaff and ViewAllStaff also pass the caller's id,
 * read from the NameIdentifier claim.
 */
using BusinessLayer.Services.AdminServices.AdminStaffServices;
using DataLayer.Dtos.StaffDto;
using DataLayer.Dtos.UserDto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;

namespace EzPrms.Controllers.AdminControllers
{
    [Authorize(Roles = "admin,adminstaff")]
    [EzPrms.MiddleWares.ApplyAccessMiddleware]
    [ApiController]
    [Route("api/admin/staff")]
    public class AdminStaffController : ControllerBase
    {
        private readonly IAdminStaffService _adminStaffService;


        public AdminStaffController(IAdminStaffService adminStaffService)
        {
            _adminStaffService = adminStaffService;
        }

        [HttpPost]
        public async Task<object> AddStaff(AddStaffDto addStaffDto)
        {
            // Get the userId from the HttpContext
            ClaimsIdentity? identity = HttpContext.User.Identity as ClaimsIdentity;
            Guid userId = GetUserIdFromClaimsIdentity(identity!);

            var response = await _adminStaffService.AddStaff(addStaffDto, userId);
            // The service picks the HTTP status. For example, if the service sets StatusCode to
            // 400, the client gets HTTP 400 carrying that same object.
            return StatusCode(response.StatusCode, response);

        }

        /// <summary>
        /// staffId is bound from the query string, and the password comes from the body as a bare
        /// JSON string such as "pass". An empty or missing password fails validation with 400.
        /// </summary>
        [HttpDelete]
        public async Task<object> DeleteStaff([Required] Guid staffId, [FromBody, Required] string password)
        {
            // Get the userId from the HttpContext
            ClaimsIdentity? identity = HttpContext.User.Identity as ClaimsIdentity;
            Guid userId = GetUserIdFromClaimsIdentity(identity!);
            var response = await _adminStaffService.DeleteStaff(staffId, password, userId);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPut]
        public async Task<object> UpdateStaff(UpdateStaffDto updateStaffDto)
        {
            // Get the userId from the HttpContext
            ClaimsIdentity? identity = HttpContext.User.Identity as ClaimsIdentity;
            Guid userId = GetUserIdFromClaimsIdentity(identity!);

            var response = await _adminStaffService.UpdateStaff(updateStaffDto);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Paging starts at page 0 with 5 per page. The name, email and phone filters are optional,
        /// stay null when not supplied, and are passed to the service as given.
        /// </summary>
        [HttpGet]
        public async Task<object> ViewAllStaff(int pageNo = 0, int pageSize = 5, string? name = null, string? email = null, string? phone = null)
        {
            // Get the userId from the HttpContext
            ClaimsIdentity? identity = HttpContext.User.Identity as ClaimsIdentity;
            Guid userId = GetUserIdFromClaimsIdentity(identity!);
            var response = await _adminStaffService.ViewAllStaff(pageNo, pageSize, userId, name, email, phone);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Falls back to Guid.Empty when the NameIdentifier claim is missing or does not parse as a
        /// Guid.
        /// </summary>
        private Guid GetUserIdFromClaimsIdentity(ClaimsIdentity identity)
        {
            // Retrieve the user's ID claim
            var userIdClaim = identity.FindFirst(ClaimTypes.NameIdentifier);
            if (userIdClaim != null && Guid.TryParse(userIdClaim.Value, out Guid userId))
            {
                return userId;
            }

            // Handle the case where the user's ID claim is not present or invalid
            return Guid.Empty;
        }


    }
}
