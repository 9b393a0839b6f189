/*
 * Serves admin authentication over HTTP: login, reading the signed-in admin, logout and a two-step
 * password reset by emailed OTP. Login, Me and both reset actions hand their input to
 * IAdminAuthService and return its response object, using the StatusCode that object carries as
 * the HTTP status, so the body and the status agree. Me and Logout need the admin or adminstaff
 * role, and Me first turns the NameIdentifier claim into a Guid. Logout does not call the service;
 * it writes the bearer token into the distributed cache instead.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using BusinessLayer.Services.AdminServices.AdminAuthServices;
using DataLayer.ApiDataResponseModels;
using DataLayer.Dtos.AdminDtos.AuthDto;
using DataLayer.EmailConfigurations;
using DataLayer.EmailTemplatesHTML.UserEmailNotification;
using DataLayer.Enums;
using DataLayer.Utils;
using DataLayer.Utils.TokenClaims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ResetPasswordDto = DataLayer.Dtos.UserDto.ResetPasswordDto;

namespace EzPrms.Controllers.AdminControllers
{
    /// <summary>
    /// [ApiController] makes a model-binding failure on a DTO parameter return 400 before the
    /// action body runs, and binds those complex parameters from the request body.
    /// </summary>
    [ApiController]
    [Route("api/admin/auth")]
    public class AdminAuthController : ControllerBase
    {
        private readonly ILogger<AdminAuthController> _logger;
        private readonly IConfiguration _config;
        private readonly IAdminAuthService _adminAuthService;
        private readonly IJwtToken _jwtToken;

        public AdminAuthController(ILogger<AdminAuthController> logger,
            IConfiguration config,
            IAdminAuthService adminAuthService,
            IJwtToken jwtToken)
        {
            _logger = logger;
            _config = config;
            _adminAuthService = adminAuthService;
            _jwtToken = jwtToken;
        }

        [HttpPost("login")]
        public async Task<object> Login(AdminLoginDto adminLoginDto)
        {
            var response = await _adminAuthService.Login(adminLoginDto);
            
            return StatusCode(response.StatusCode, response);
        }

        [Authorize(Roles = "admin,adminstaff")]
        [HttpGet("me")]
        public async Task<object> Me()
        {
            ClaimsIdentity identity = HttpContext.User.Identity as ClaimsIdentity;

            // A missing or non-Guid NameIdentifier claim gives Guid.Empty instead of an error,
            // which leaves it to the service to decide what that id returns.
            Guid userId = GetUserIdFromClaimsIdentity(identity);
            
            var response = await _adminAuthService.Me(userId);
            // Overwrites the service's title only on success, so a failure keeps its own message.
            if (response.StatusCode == 200)
            {
                response.Title = "User details fetched successfully";
            }

            return StatusCode(response.StatusCode, response);
        }

        [Authorize(Roles = "admin,adminstaff")]
        [HttpPost("logout")]
        public object Logout()
        {

            // Strips the scheme prefix so the cache key is the bare token, e.g. the header "Bearer
            // abc.def" becomes "abc.def".
            string token = HttpContext.Request.Headers["Authorization"]
                .ToString().Replace("Bearer ", "");

            // The entry lives 30 minutes from logout, whatever lifetime the token itself has.
            var cacheOptions = new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(30),
            };

            var serializedToken = System.Text.Encoding.UTF8.GetBytes(token);

            IDistributedCache cache = HttpContext.RequestServices
                .GetRequiredService<IDistributedCache>();

            // The token is both the key and the value, so a lookup of the same bare token in this
            // cache finds it until the entry expires.
            cache.Set(token, serializedToken, cacheOptions);

            var response = new ResponseType
            {
                StatusCode = StatusCodes.Status200OK,
                Title = "Logout successfull."
            };
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Reads the first NameIdentifier claim; a value that does not parse as a Guid is treated
        /// the same as a missing claim.
        /// </summary>
        private Guid GetUserIdFromClaimsIdentity(ClaimsIdentity identity)
        {
            Claim claim = identity.FindFirst(ClaimTypes.NameIdentifier);
            if (claim is not null && Guid.TryParse(claim.Value, out Guid result))
            {
                return result;
            }

            return Guid.Empty;
        }


        /// <summary>
        /// The route is send-otp-email while the action is named ResetPassword; only the email from
        /// the DTO is passed on, and the service's response sets the status.
        /// </summary>
        [HttpPost("send-otp-email")]
        public async Task<object> ResetPassword(DataLayer.Dtos.UserDto.ResetEmailDto resetEmailDto)
        {
            
            var response = await _adminAuthService.ResetPassword(resetEmailDto.Email);
            
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Unlike the first step, the whole DTO is forwarded, so every field it holds reaches the
        /// service unchanged.
        /// </summary>
        [HttpPost("verify-and-reset-password")]
        public async Task<object> VerifyResetPasswordOtp(ResetPasswordDto resetPasswordDto)
        {
           
            var response = await _adminAuthService.VerifyResetPasswordOtp(resetPasswordDto);
            
            return StatusCode(response.StatusCode, response);
        }
        
    }
}
