/*
 * Manages roles and their permissions: creating and paging roles, updating them, deleting them
 * with a password, changing permission lists, and listing app services and a caller-specific role
 * list. Actions whose result depends on the caller read the caller's id from the NameIdentifier
 * claim and pass it to IRoleService. The update, permission and app-service actions pass only the
 * request data. Every reply takes its HTTP status from the service response.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using AutoMapper;
using BusinessLayer.ApiResponses;
using BusinessLayer.Services.RoleServices;
using DataLayer.Dtos.PermissionsDto;
using DataLayer.Dtos.RoleDto;
using DataLayer.Dtos.RoleDto.UpdateRoleDto;
using DataLayer.Dtos.StaffDto;
using DataLayer.Utils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
namespace EzPrms.Controllers
{
    [Authorize(Roles = "organization,staff")]
    [EzPrms.MiddleWares.ApplyAccessMiddleware]
    [ApiController]
    [Route("api/role")]
    public class RoleController : ControllerBase
    {
        private readonly IRoleService _roleService;
        private readonly IMapper _mapper;
        public RoleController(IRoleService roleService, IMapper mapper)
        {
            _roleService = roleService;
            _mapper = mapper;
        }

        [HttpPost]
        public async Task<object> CreateRole(CreateRoleDto createRoleDto)
        {
            var claimsIdentity = this.HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(claimsIdentity);
            var oResponse = await _roleService.CreateRole(createRoleDto, userId);
            return StatusCode(oResponse.StatusCode, oResponse);
        }
        [HttpGet]
        public async Task<object> GetRoles(int pageNo = 0, int pageSize = 5, string? roleName = null)
        {
            var claimsIdentity = this.HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(claimsIdentity);
            var oResponse = await _roleService.GetRoles(pageNo, pageSize, userId, roleName);
            return StatusCode(oResponse.StatusCode, oResponse);
        }

        [HttpDelete("{roleId}")]
        public async Task<object> DeleteRole([FromRoute] Guid roleId, [FromBody, Required] string password)
        {
            var claimsIdentity = this.HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(claimsIdentity);

            var oResponse = await _roleService.DeleteRole(roleId, password, userId);

            return StatusCode(oResponse.StatusCode, oResponse);
        }

        [HttpPut("update-permissions")]
        public async Task<object> UpdatePermissions(List<UpdatePermissionsDto> updatePermissionsDtos)
        {
            var oResponse = await _roleService.UpdatePermissions(updatePermissionsDtos);
            return StatusCode(oResponse.StatusCode, oResponse);
        }

        [HttpPut]
        public async Task<object> UpdateRole(UpdateRoleDto updateRoleDto)
        {
            var oResponse = await _roleService.UpdateRole(updateRoleDto);
            return StatusCode(oResponse.StatusCode, oResponse);
        }

        /// <summary>
        /// No caller id reaches the service for this lookup.
        /// </summary>
        [HttpGet("get-app-services")]
        public async Task<object> GetAppServices()
        {
            var oResponse = await _roleService.GetAppServices();
            return StatusCode(oResponse.StatusCode, oResponse);
        }

        [HttpGet("get-roles-for-ddl")]
        public async Task<object> ViewRolesForDDL()
        {
            var claimsIdentity = this.HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(claimsIdentity);
            var oResponse = await _roleService.ViewRolesForDDL(userId);
            return StatusCode(oResponse.StatusCode, oResponse);
        }
        /// <summary>
        /// A missing or unparsable NameIdentifier claim becomes Guid.Empty, which the actions above
        /// pass on unchanged.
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
