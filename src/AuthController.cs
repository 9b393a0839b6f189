/*
 * Exposes the account endpoints under api/auth: registration, login, resending the confirmation
 * email, the current-user lookup, logout, password reset by emailed OTP and account verification.
 * Almost every action hands its input to IAuthservice and replies with the status code carried in
 * the service result, so the HTTP status and the body's StatusCode always agree. Actions that act
 * on the signed-in user read the user id from the NameIdentifier claim through
 * GetUserIdFromClaimsIdentity. Logout is the only action that does its work without the service:
 * it records the bearer token in the distributed cache.
 */
using AutoMapper;
using BusinessLayer.ApiResponses;
using BusinessLayer.Services.AuthServices;
using DataLayer.Dtos.UserDto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Distributed;
using System.Security.Claims;

namespace EzPrms.Controllers
{
    [ApiController]
    [Route("api/auth")]
    public class AuthController : ControllerBase
    {
        /// <summary>
        /// Used only by Logout to build its success message.
        /// </summary>
        private readonly ApiResponse _apiResponse = new();
        private readonly IAuthservice _authservice;
        private readonly IMapper _mapper;
        private readonly ILogger<AuthController> _logger;

        public AuthController(ILogger<AuthController> logger, IAuthservice authservice, IMapper mapper)
        {
            _authservice = authservice;
            _mapper = mapper;
            _logger = logger;
        }

        [HttpPost("register-user")]
        public async Task<object> RegisterUser(RegisterUserDto registerUserDto)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest();
            }
            // The DTO is mapped to the User model before the service sees it, so the registration
            // logic works on the model type, not on the request shape.
            var user = _mapper.Map<Models.User>(registerUserDto);
            var result = await _authservice.RegisterUser(user);
            return StatusCode(result.StatusCode, result);
        }

        [HttpPost("login")]
        public async Task<object> Login(LoginUserDto loginUserDto)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest();
                }
                var result = await _authservice.Login(loginUserDto);
                return StatusCode(result.StatusCode, result);
            }
            catch (Exception e)
            {
                // An exception from the service becomes a 500 whose Title is the exception
                // message. It uses the same ResponseType shape the service returns, so clients
                // parse one format for both outcomes.
                _logger.LogError(e.Message);
                var result = new DataLayer.Utils.ResponseType();
                result.StatusCode = 500;
                result.Title = e.Message;
                return StatusCode(result.StatusCode, result);
            }
        }

        [HttpPost("resend-email")]
        public async Task<object> ResendEmail(ResendEmailDto resendEmailDto)
        {
            var result = await _authservice.ResendEmail(resendEmailDto);
            return StatusCode(result.StatusCode, result);
        }

        /// <summary>
        /// Only callers in the organization or staff role reach this action.
        /// </summary>
        [Authorize(Roles = "organization,staff")]
        [HttpGet("me")]
        public async Task<object> Me()
        {
            var identity = HttpContext.User.Identity as ClaimsIdentity;

            var result = await _authservice.Me(GetUserIdFromClaimsIdentity(identity));
            return StatusCode(result.StatusCode, result);
        }



        [Authorize]
        [HttpPost("logout")]
        public object Logout()
        {
            // The raw token is the header value with the Bearer prefix removed. That token string
            // becomes the cache key, and its UTF-8 bytes become the value.
            var token = HttpContext.Request.Headers["Authorization"].ToString().Replace("Bearer ", "");
            // The cache entry expires 30 minutes after logout.
            var options = new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(30)
            };

            var tokenBuffer = System.Text.Encoding.UTF8.GetBytes(token);

            // The cache is resolved from the request's service provider here instead of being
            // injected through the constructor.
            var cache = HttpContext.RequestServices.GetRequiredService<IDistributedCache>();

            cache.Set(token, tokenBuffer, options);

            return Ok(_apiResponse.response("Logout Successfull"));
        }


        /// <summary>
        /// This step only asks the service to send an OTP to the given email; the password itself
        /// changes later, in VerifyResetPasswordOtp.
        /// </summary>
        [HttpPost("send-otp-email")]
        public async Task<object> ResetPassword(ResetEmailDto resetEmailDto)
        {
            var result = await _authservice.ResetPassword(resetEmailDto.Email);
            return StatusCode(result.StatusCode, result);
        }

        [HttpPost("verify-and-reset-password")]
        public async Task<object> VerifyResetPasswordOtp(ResetPasswordDto resetPasswordDto)
        {
            var result = await _authservice.VerifyResetPasswordOtp(resetPasswordDto);
            return StatusCode(result.StatusCode, result);
        }

        [Authorize]
        [HttpPost("VerifyAccount")]
        public async Task<object> VerifyAccount()
        {
            var identity = HttpContext.User.Identity as ClaimsIdentity;

            var result = await _authservice.VerifyAccount(GetUserIdFromClaimsIdentity(identity));
            return StatusCode(result.StatusCode, result);
        }



        /// <summary>
        /// Returns Guid.Empty when the NameIdentifier claim is missing or its value does not parse
        /// as a Guid, so a claim value of abc gives Guid.Empty.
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
