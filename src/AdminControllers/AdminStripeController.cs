/*
 * Lets admins and admin staff read and save the Stripe settings through IAdminStripeService,
 * returning the service's response under the status it reports.
 */
using BusinessLayer.Services.AdminServices.AdminStripeServices;
using DataLayer.Dtos.AdminDtos.AdminStripeDto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace EzPrms.Controllers.AdminControllers
{
    [Authorize(Roles = "admin,adminstaff")]
    [EzPrms.MiddleWares.ApplyAccessMiddleware]
    [ApiController]
    [Route("api/admin/stripe")]
    public class AdminStripeController : ControllerBase
    {
        private readonly IAdminStripeService _adminStripeService;


        public AdminStripeController(IAdminStripeService adminStripeService)
        {
            _adminStripeService = adminStripeService;
        }

        /// <summary>
        /// POST serves both first-time creation and later updates, and which one happens is left to
        /// the service. No caller id is passed.
        /// </summary>
        [HttpPost]
        public async Task<object> CreateOrUpdateSettings(StripeSettingsDto stripeSettingsDto)
        {
            var response = await _adminStripeService.CreateOrUpdateSettings(stripeSettingsDto);
            return StatusCode(response.StatusCode, response);

        }
        [HttpGet]
        public async Task<object> GetSettings()
        {
            var response = await _adminStripeService.GetSettings();
            return StatusCode(response.StatusCode, response);

        }

    }
}
