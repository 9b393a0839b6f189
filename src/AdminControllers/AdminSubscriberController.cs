/*
 * Manages subscriber accounts for admins and admin staff: paged listing with filters, adding,
 * deleting, and updating a subscriber's status, package and profile. Listing and deleting pass the
 * caller's id from the NameIdentifier claim. The update actions instead take the target
 * subscriber's id as a userId request parameter. Each action forwards to IAdminSubscriberService
 * and returns its response under the reported StatusCode. The one exception is
 * UpdateSubscriberStatus, which rejects statuses other than Active and Inactive before the service
 * is called.
 */
using BusinessLayer.Services.AdminServices.AdminSubscriberServices;
using DataLayer.Dtos.AdminDtos.SubscriberDto;
using DataLayer.Utils;
using EzPrms.Configurations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;

namespace EzPrms.Controllers.AdminControllers
{
    [Authorize(Roles = "admin,adminstaff")]
    [EzPrms.MiddleWares.ApplyAccessMiddleware]
    [ApiController]
    [Route("api/admin/subscriber")]
    public class AdminSubscriberController : ControllerBase
    {
        private readonly ILogger<AdminAuthController> _logger;
        private readonly IConfiguration _config;
        private readonly IAdminSubscriberService _adminSubscriberService;

        public AdminSubscriberController(ILogger<AdminAuthController> logger, IConfiguration config, IAdminSubscriberService adminSubscriberService)
        {
            _logger = logger;
            _config = config;
            _adminSubscriberService = adminSubscriberService;
        }

        /// <summary>
        /// The defaults give the first page (0) with 10 per page. Each filter, including status,
        /// stays null when omitted and is passed straight to the service.
        /// </summary>
        [HttpGet]
        public async Task<object> GetAllSubscriber(int pageNo = 0, int pageSize = 10, string? firstName = null, string? lastName = null, string? phone = null, string? email = null, UserStatuses? status = null)
        {
            ClaimsIdentity? identity = HttpContext.User.Identity as ClaimsIdentity;
            Guid userId =  GetUserIdFromClaimsIdentity(identity!);
                
            var response = await _adminSubscriberService.GetAllSubscribers(userId, pageNo, pageSize, firstName, lastName, phone, email, status);
            return StatusCode(response.StatusCode, response);

        }

        /// <summary>
        /// The password comes from the body as a bare JSON string, and an empty or missing one
        /// fails validation with 400.
        /// </summary>
        [HttpDelete]
        public async Task<object> DeleteSubscriber([Required] Guid subscriberId, [FromBody, Required] string password)
        {
            ClaimsIdentity? identity = HttpContext.User.Identity as ClaimsIdentity;
            Guid userId = GetUserIdFromClaimsIdentity(identity!);

            var response = await _adminSubscriberService.DeleteSubscriber(subscriberId, password,userId);
            return StatusCode(response.StatusCode, response);

        }

        [HttpPost]
        public async Task<object> AddSubscriber(AddSubscriberDto addSubscriberDto)
        {
            
            var response = await _adminSubscriberService.AddSubscriber(addSubscriberDto);
            return StatusCode(response.StatusCode, response);

        }

        /// <summary>
        /// Here userId names the subscriber being changed and is bound from the query string; it is
        /// not the caller's id.
        /// </summary>
        [HttpPut("update-subscriber-status")]
        public async Task<object> UpdateSubscriberStatus([Required] UserStatuses userStatus, [Required] Guid userId)
        {
            // Check if the requested status is allowed
            if (!userStatus.Equals(UserStatuses.Active) && !userStatus.Equals(UserStatuses.Inactive))
            {
                // Any other member of UserStatuses ends here with a 409 and the title "Invalid
                // status", without reaching the service. Active and Inactive pass through to the
                // service.
                var jsonErrorResponse = new ResponseType
                {
                    StatusCode = 409,
                    Title = "Invalid status",

                };

                // Return the JSON response with a 409 status code
                return StatusCode(409, jsonErrorResponse);
            }

            var response = await _adminSubscriberService.UpdateSubscriberStatus(userStatus,userId);
            return StatusCode(response.StatusCode, response);
        }
        /// <summary>
        /// type, days and the subscriber's userId all come from the query string and go to the
        /// service unchanged.
        /// </summary>
        [HttpPut("update-subscriber-package")]
        public async Task<object> UpdateSubscriberPackage([Required] string type,[Required] int days,[Required] Guid userId)
        {
            var response = await _adminSubscriberService.UpdateSubscriberPackage(type,days,userId);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// The profile DTO comes from the body, and the subscriber's userId comes from the query
        /// string.
        /// </summary>
        [HttpPut]
        public async Task<object> UpdateSubscriberProfile(UpdateSubscriberDto updateSubscriberDto,Guid userId)
        {
            var response = await _adminSubscriberService.UpdateSubscriberProfile(updateSubscriberDto, userId);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Returns Guid.Empty rather than throwing when the NameIdentifier claim is absent or
        /// cannot be parsed.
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
