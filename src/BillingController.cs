/*
 * Serves subscription billing under api/billing for organization and staff users: listing
 * packages, choosing a plan, paging billing history and reading the active billing. Each action
 * passes its inputs to IBillingService and answers with the status code inside the service result.
 * The ApplyAccessMiddleware marker makes AccessMiddleware check staff and adminstaff callers
 * against their role permissions before any action runs.
 */
using System.Security.Claims;
using BusinessLayer.Services.BillingServices;
using DataLayer.Dtos.BillingDtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
namespace EzPrms.Controllers
{
    [Authorize(Roles = "organization,staff")]
    [EzPrms.MiddleWares.ApplyAccessMiddleware]
    [ApiController]
    [Route("api/billing")]

    public class BillingController : ControllerBase
    {
        private readonly IBillingService _billingService;

        public BillingController(IBillingService billingService)
        {
            _billingService = billingService;

        }

        [HttpGet]
        public async Task<object> ViewAllPackages()
        {
            var identity = HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(identity);
            var result = await _billingService.ViewAllPackages(userId);
            return StatusCode(result.StatusCode, result);
        }

        /// <summary>
        /// The request's cancellation token is handed to the service, so an aborted request can
        /// cancel the plan selection work.
        /// </summary>
        [HttpPost("choose-plan")]
        public async Task<object> ChoosePlan(SubscribePlanDto subscribePlanDto, CancellationToken token)
        {
            var identity = HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(identity);
            var result = await _billingService.ChoosePlan(subscribePlanDto, userId, token);
            return StatusCode(result.StatusCode, result);
        }


        /// <summary>
        /// Paging values are forwarded unchanged and default to page 0 with 5 rows. No user id is
        /// passed here, unlike the package and plan actions.
        /// </summary>
        [HttpGet("histories")]
        public async Task<object> BillingHistory(int pageNo = 0, int pageSize = 5)
        {
            var result = await _billingService.BillingHistory(pageNo, pageSize);
            return StatusCode(result.StatusCode, result);
        }

        [HttpGet("active")]
        public async Task<object> ActiveBilling()
        {
            var result = await _billingService.ActiveBilling();
            return StatusCode(result.StatusCode, result);
        }


        /// <summary>
        /// Yields Guid.Empty when the NameIdentifier claim is absent or is not a Guid.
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
