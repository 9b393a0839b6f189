/*
 * Serves the signed-in user's own profile. It reads and updates the profile, changes the password,
 * loads and saves the new-profile form, and runs the two-factor one-time-code flows for email and
 * phone. Every action gets the caller's id from the NameIdentifier claim, passes it to
 * IProfileService and answers with the status the service chose. The two-factor flows span
 * separate requests: a generate or disable call starts the flow, and a later verify or confirm
 * call submits only the user id and the code, so the service must hold what it compares against
 * between calls.
 */
using System.Security.Claims;
using AutoMapper;
using BusinessLayer.ApiResponses;
using BusinessLayer.Services.ProfileServices;
using DataLayer.Dtos.AdminDtos.AdminProfileDto;
using DataLayer.Dtos.ProfileDto;
using DataLayer.Dtos.UserDto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace EzPrms.Controllers
{
    /// <summary>
    /// This controller has the role check but not the ApplyAccessMiddleware attribute that the
    /// other controllers in this set use.
    /// </summary>
    [Authorize(Roles = "organization,staff")]
    [ApiController]
    [Route("api/profile")]

    public class ProfileController : ControllerBase
    {
        private readonly IProfileService _profileService;
        private readonly IMapper _mapper;
        private readonly ApiResponse _apiResponse = new ApiResponse();
        public ProfileController(IProfileService profileService, IMapper mapper)
        {
            _profileService = profileService;
            _mapper = mapper;
        }
        [HttpPut]
        public async Task<object> UpdateProfile(UpdateUserDto updateUserDto)
        {
            var claimsIdentity = this.HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(claimsIdentity);

            var oResponse = await _profileService.UpdateProfile(updateUserDto, userId);
            return StatusCode(oResponse.StatusCode, oResponse);
        }
        [HttpGet]
        public async Task<object> GetUser()
        {
            var claimsIdentity = this.HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(claimsIdentity);
            var oResponse = await _profileService.GetUser(userId);
            return StatusCode(oResponse.StatusCode, oResponse);
        }
        /// <summary>
        /// Starts email two-factor setup; the code it issues is submitted later to the
        /// verify-two-factoe-email-otp route.
        /// </summary>
        [HttpPost("generate-two-factor-email-otp")]
        public async Task<object> GenerateTwoFactorEmailOtp()
        {
            var claimsIdentity = this.HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(claimsIdentity);
            var oResponse = await _profileService.GenerateTwoFactorEmailOtp(userId);
            return StatusCode(oResponse.StatusCode, oResponse);
        }
        /// <summary>
        /// Disabling takes two steps: this call starts it, and ConfirmDisableTwoFactorEmailOtp
        /// finishes it with the code.
        /// </summary>
        [HttpPost("disable-two-factor-email-otp")]
        public async Task<object> DisableTwoFactorEmailOtp()
        {
            var claimsIdentity = this.HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(claimsIdentity);
            var oResponse = await _profileService.DisableTwoFactorEmailOtp(userId);
            return StatusCode(oResponse.StatusCode, oResponse);
        }
        [HttpPost("confirm-disable-two-factor-email-otp")]
        public async Task<object> ConfirmDisableTwoFactorEmailOtp(int otp)
        {
            // otp is a simple int, so it binds from the query string. When it is missing it stays
            // 0, so a missing code and an explicit 0 both get a 400 without calling the service.
            if (otp == 0)
            {
                return BadRequest(_apiResponse.errorResponse("Otp cannot be null or 0", null));
            }
            var claimsIdentity = this.HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(claimsIdentity);
            var oResponse = await _profileService.ConfirmDisableTwoFactorEmailOtp(userId, otp);
            return StatusCode(oResponse.StatusCode, oResponse);
        }
        [HttpPost("generate-two-factor-phone-otp")]
        public async Task<object> GenerateTwoFactorPhoneOtp()
        {
            var claimsIdentity = this.HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(claimsIdentity);
            var oResponse = await _profileService.GenerateTwoFactorPhoneOtp(userId);
            return StatusCode(oResponse.StatusCode, oResponse);
        }

        /// <summary>
        /// The route text is matched exactly as written, so clients must call this path with its
        /// spelling as it stands.
        /// </summary>
        [HttpPost("verify-two-factoe-email-otp")]
        public async Task<object> VerifyTwoFactorEmailOtp(int otp)
        {
            // Because the code is bound as an int, a code typed with a leading zero such as 012345
            // arrives as 12345. Only the value 0 is rejected here.
            if (otp == 0)
            {
                return BadRequest(_apiResponse.errorResponse("Otp cannot be null or 0", null));
            }
            var claimsIdentity = this.HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(claimsIdentity);
            var oResponse = await _profileService.VerifyTwoFactorEmailOtp(userId, otp);
            return StatusCode(oResponse.StatusCode, oResponse);
        }
        [HttpPost("verify-two-factor-phone-otp")]
        public async Task<object> VerifyTwoFactorPhoneOtp(int otp)
        {
            // Same zero check as the email flow; the phone code is bound as an int in the same
            // way.
            if (otp == 0)
            {
                return BadRequest(_apiResponse.errorResponse("Otp Cannot Be Null or 0", null));
            }
            var claimsIdentity = this.HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(claimsIdentity);
            var oResponse = await _profileService.VerifyTwoFactorPhoneOtp(userId, otp);
            return StatusCode(oResponse.StatusCode, oResponse);
        }

        /// <summary>
        /// The GET and PUT actions share the set-new-profile route and are told apart by HTTP
        /// method; this overload sends only the caller id.
        /// </summary>
        [HttpGet("set-new-profile")]
        public async Task<object> SetNewProfile()
        {
            var claimsIdentity = this.HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(claimsIdentity);
            var oResponse = await _profileService.SetNewProfile(userId);
            return StatusCode(oResponse.StatusCode, oResponse);
        }
        /// <summary>
        /// The saving half of that pair, which sends the form DTO together with the caller id.
        /// </summary>
        [HttpPut("set-new-profile")]
        public async Task<object> SetNewProfile(SetNewProfileDto setNewProfileDto)
        {
            var claimsIdentity = this.HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(claimsIdentity);
            var oResponse = await _profileService.SetNewProfile(setNewProfileDto, userId);
            return StatusCode(oResponse.StatusCode, oResponse);
        }
        /// <summary>
        /// No field of the DTO is checked here; it goes to the service unchanged, along with the
        /// caller id.
        /// </summary>
        [HttpPut("change-password")]
        public async Task<object> ChangePassword(ChangePasswordDto changePasswordDto)
        {
            var claimsIdentity = this.HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(claimsIdentity);

            var oResponse = await _profileService.ChangePassword(changePasswordDto, userId);
            return StatusCode(oResponse.StatusCode, oResponse);
        }


        /// <summary>
        /// A missing or non-Guid NameIdentifier yields Guid.Empty, and the actions pass that value
        /// on rather than answering 401 themselves.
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
