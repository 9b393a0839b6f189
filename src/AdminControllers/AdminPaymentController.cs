/*
 * Lists payments for the admin and adminstaff roles at api/admin/payments. Paging and the optional
 * name, email, package and date-range filters go unchanged to the payments service. The service
 * result's StatusCode becomes the HTTP status, with the result as the body.
 */
using BusinessLayer.Services.AdminServices.AdminMembershipServices;
using BusinessLayer.Services.AdminServices.AdminPaymentsServices;
using DataLayer.Dtos.AdminDtos.MembershipDto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace EzPrms.Controllers.AdminControllers
{
    [Authorize(Roles = "admin,adminstaff")]

    [EzPrms.MiddleWares.ApplyAccessMiddleware]
    [ApiController]
    [Route("api/admin/payments")]
    public class AdminPaymentController : ControllerBase
    {
        private readonly IAdminPaymentsService _adminPaymentsService;
        public AdminPaymentController(IAdminPaymentsService adminPaymentsService)
        {
            _adminPaymentsService = adminPaymentsService;
        }
        [HttpGet]
        public async Task<object> ViewAllPayments(int pageNo = 0,int pageSize = 5,string? name=null,string? email=null,string? package=null,DateTime? startDate = null,DateTime? endDate = null)
        {
            var result = await _adminPaymentsService.ViewAllPayments(pageNo,pageSize,name,email,package, startDate, endDate);
            return StatusCode(result.StatusCode, result);
        }
    }
}
