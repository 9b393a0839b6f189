/*
 * Exposes membership package administration at api/admin/membership for the admin and adminstaff
 * roles. One action lists all packages and the other updates a list of them, and each forwards to
 * the membership service. The service result's StatusCode becomes the HTTP status, and the whole
 * result is returned as the body.
 */
using BusinessLayer.Services.AdminServices.AdminMembershipServices;
using DataLayer.Dtos.AdminDtos.MembershipDto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace EzPrms.Controllers.AdminControllers
{
    [Authorize(Roles = "admin,adminstaff")]
    [EzPrms.MiddleWares.ApplyAccessMiddleware]
    [ApiController]
    [Route("api/admin/membership")]
    public class AdminMembershipController : ControllerBase
    {
        private readonly IAdminMembeshipService _adminMembeshipService;
        public AdminMembershipController(IAdminMembeshipService adminMembeshipService)
        {
            _adminMembeshipService = adminMembeshipService;
        }
        [HttpGet]
        public async Task<object> ViewAllPackages(){
            var result = await _adminMembeshipService.ViewAllPackages();
            return StatusCode(result.StatusCode, result);
        }

        [HttpPut]
        public async Task<object> Updatepackage(List<UpdatePackageMemeberShipDto> updatePackageMemeberShipDto)
        {
            var result = await _adminMembeshipService.Updatepackage(updatePackageMemeberShipDto);
            return StatusCode(result.StatusCode, result);
        }
    }
}
