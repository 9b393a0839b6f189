/*
 * Manages staff accounts: adding them, resending their email, paging through them with filters,
 * updating them and deleting them with a password. Most actions go through IStaffService with the
 * caller's id taken from the NameIdentifier claim. Resending email calls IStaffRepository directly
 * instead. Each reply uses the status code held in the returned response.
 */
using System.Security.Claims;
using AutoMapper;
using BusinessLayer.ApiResponses;
using BusinessLayer.Services.StaffServices;
using DataLayer.Dtos.StaffDto;
using DataLayer.Repository.StaffRepo;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace EzPrms.Controllers
{
    [Authorize(Roles = "organization,staff")]
    [EzPrms.MiddleWares.ApplyAccessMiddleware]
    [ApiController]
    [Route("api/staff")]
    public class StaffController : ControllerBase
    {
        private readonly IStaffService _staffService;
        private readonly IStaffRepository _staffRepository;
        private readonly ApiResponse _apiResponse = new ApiResponse();
        public StaffController(IStaffService staffService, IStaffRepository staffRepository)
        {
            _staffService = staffService;
            _staffRepository = staffRepository;
        }

        [HttpPost]
        public async Task<object> AddStaff(AddStaffDto addStaffDto)
        {
            var claimsIdentity = this.HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(claimsIdentity);
            var response = await _staffService.AddStaff(addStaffDto, userId);
            return StatusCode(response.StatusCode, response);
        }
        [HttpPost("resend-email")]
        public async Task<object> ResendEmail(Guid userId)
        {
            var oResponse = await _staffRepository.ResendEmail(userId);
            return StatusCode(oResponse.StatusCode, oResponse);
        }
        [HttpGet]
        public async Task<object> ViewStaff(int pageNo = 0, int pageSize = 5, string? name = null, string? email = null, string? phone = null, string? role = null, int? status = null)
        {
            var claimsIdentity = this.HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(claimsIdentity);
            var response = await _staffService.ViewStaff(pageNo, pageSize, userId, name, email, phone, role, status);
            return StatusCode(response.StatusCode, response);
        }

        [HttpDelete("{staffId}")]
        public async Task<object> DeleteStaff([FromRoute] Guid staffId, [FromBody] string password)
        {
            var claimsIdentity = this.HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(claimsIdentity);
            var response = await _staffService.DeleteStaff(staffId, password, userId);
            return StatusCode(response.StatusCode, response);
        }
        [HttpPut]
        public async Task<object> UpdateStaff(global::UpdateStaffDto updateStaffDto)
        {
            var claimsIdentity = this.HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(claimsIdentity);
            var response = await _staffService.UpdateStaff(updateStaffDto);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// A missing or non-Guid claim falls back to Guid.Empty, and that value flows into the
        /// service calls above unchanged.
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
}
