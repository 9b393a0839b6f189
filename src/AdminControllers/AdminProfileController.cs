/*
 * Serves the signed-in admin's or admin staff member's own account: reading and updating the
 * profile, changing the password, two-factor one-time codes, and the set-new-profile step. Each
 * action reads the caller's id from the NameIdentifier claim through GetUserIdFromClaimsIdentity.
 * No action takes a user id from the request, so each call acts only on the caller's own account.
 * The id and any input go to IAdminProfileService, and the service's response object is returned
 * as the body under the HTTP status the service put in its StatusCode.
 */
using BusinessLayer.Services.AdminServices.AdminProfileServices;
using DataLayer.Dtos.AdminDtos.AdminProfileDto;
using DataLayer.Dtos.ProfileDto;
using DataLayer.Dtos.UserDto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;

namespace EzPrms.Controllers.AdminControllers
{
    /// <summary>
    /// Only users in the admin or adminstaff role reach these actions. Because of [ApiController],
    /// a body that fails DTO validation gets a 400 before the action runs.
    /// </summary>
    [Authorize(Roles = "admin,adminstaff")]
    [ApiController]
    [Route("api/admin/profile")]
    public class AdminProfileController : ControllerBase
    {
        private readonly ILogger<AdminAuthController> _logger;
        private readonly IConfiguration _config;
        private readonly IAdminProfileService _adminProfileService;

        public AdminProfileController(ILogger<AdminAuthController> logger, IConfiguration config, IAdminProfileService adminProfileService)
        {
            _logger = logger;
            _config = config;
            _adminProfileService = adminProfileService;
        }

        [HttpGet]
        public async Task<object> GetUser()
        {
            ClaimsIdentity? identity = HttpContext.User.Identity as ClaimsIdentity;
            // Relies on the authenticated principal's identity being a ClaimsIdentity. A missing
            // or malformed id claim yields Guid.Empty, and that value is still passed to the
            // service.
            Guid userId = GetUserIdFromClaimsIdentity(identity!);

            var response = await _adminProfileService.GetUser(userId);
            // The service's own status code becomes the HTTP status, so a failed lookup is sent
            // with the service's error code and the same object as the body.
            return StatusCode(response.StatusCode, response);
        }

        [HttpPut]
        public async Task<object> UpdateProfile(UpdateUserDto updateUserDto)
        {
            ClaimsIdentity? identity = HttpContext.User.Identity as ClaimsIdentity;
            Guid userId = GetUserIdFromClaimsIdentity(identity!);

            var response = await _adminProfileService.UpdateProfile(updateUserDto, userId);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// type is bound from the query string and is required, so a request with a missing or
        /// empty type is rejected with 400 before the service is called.
        /// </summary>
        [HttpPost("generate-two-factor-otp")]
        public async Task<object> GenerateTwoFactorOtp([Required] string type)
        {
            ClaimsIdentity? identity = HttpContext.User.Identity as ClaimsIdentity;
            Guid userId = GetUserIdFromClaimsIdentity(identity!);
            var response = await _adminProfileService.GenerateTwoFactorOtp(userId, type);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Both the code and its type are read from the query string, not from the body.
        /// </summary>
        [HttpPost("verify-two-factor-otp")]
        public async Task<object> VerifyTwoFactorOtp([Required] int otpCode, [Required] string type)
        {
            ClaimsIdentity? identity = HttpContext.User.Identity as ClaimsIdentity;
            Guid userId = GetUserIdFromClaimsIdentity(identity!);
            var response = await _adminProfileService.VerifyTwoFactorOtp(userId, otpCode, type);

            return StatusCode(response.StatusCode, response);
        }

        [HttpPut("change-password")]
        public async Task<object> ChangePassword(ChangePasswordDto changePasswordDto)
        {
            // Get the userId from the HttpContext
            ClaimsIdentity? identity = HttpContext.User.Identity as ClaimsIdentity;
            Guid userId = GetUserIdFromClaimsIdentity(identity!);

            var response = await _adminProfileService.ChangePassword(changePasswordDto,userId);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Returns the caller's id parsed from the first NameIdentifier claim. When that claim is
        /// absent or not a valid Guid, it returns Guid.Empty; for example, a claim value of "abc"
        /// gives Guid.Empty rather than an exception.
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

        /// <summary>
        /// GET and PUT share this route, and the verb picks the overload: GET passes only the
        /// caller's id, while PUT also passes the body DTO.
        /// </summary>
        [HttpGet("set-new-profile")]
        public async Task<object> SetNewProfile()
        {
            // Get the userId from the HttpContext
            ClaimsIdentity? identity = HttpContext.User.Identity as ClaimsIdentity;
            Guid userId = GetUserIdFromClaimsIdentity(identity!);

            var response = await _adminProfileService.SetNewProfile(userId);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPut("set-new-profile")]
        public async Task<object> SetNewProfile(SetNewProfileDto setNewProfileDto)
        {
            // Get the userId from the HttpContext
            ClaimsIdentity? identity = HttpContext.User.Identity as ClaimsIdentity;
            Guid userId = GetUserIdFromClaimsIdentity(identity!);

            var response = await _adminProfileService.SetNewProfile(setNewProfileDto,userId);
            return StatusCode(response.StatusCode, response);
        }
    }
}
