/*
 * Exposes role management for admins and admin staff: creating, listing, updating and deleting
 * roles, editing role permissions, and listing application services and a role list for
 * drop-downs. Every action forwards to IAdminRoleService and returns the service's response as the
 * body under its StatusCode. The actions that create, list or delete roles also pass the caller's
 * id from the NameIdentifier claim. UpdateRole, UpdatePermissions and GetAppServices pass only the
 * request data. Requests also go through ApplyAccessMiddleware, which is set on the class.
 */
using AutoMapper;
using BusinessLayer.Services.AdminServices.AdminRoleServices;
using DataLayer.Dtos.PermissionsDto;
using DataLayer.Dtos.RoleDto;
using DataLayer.Dtos.RoleDto.UpdateRoleDto;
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
    [Route("api/admin/role")]
    public class AdminRoleController : ControllerBase
    {
        private readonly IAdminRoleService _adminRoleService;
        private readonly IMapper _mapper;

        public AdminRoleController(IAdminRoleService adminRoleService, IMapper mapper)
        {
            _adminRoleService = adminRoleService;
            _mapper = mapper;
        }

        [HttpPost]
        public async Task<object> CreateRole(CreateRoleDto createRoleDto)
        {
            // Get the userId from the HttpContext
            ClaimsIdentity? identity = HttpContext.User.Identity as ClaimsIdentity;
            Guid userId = GetUserIdFromClaimsIdentity(identity!);


            var response = await _adminRoleService.CreateRole(createRoleDto,userId);
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet("get-app-services")]
        public async Task<object> GetAppServices()
        {
            var response = await _adminRoleService.GetAppServices();
            return StatusCode(response.StatusCode, response);

        }

        /// <summary>
        /// pageNo starts at 0 and pageSize defaults to 5. A null roleName is passed through
        /// unchanged, which leaves any filtering to the service.
        /// </summary>
        [HttpGet]
        public async Task<object> GetRoles(int pageNo = 0, int pageSize = 5, string roleName=null)
        {
            ClaimsIdentity? identity = HttpContext.User.Identity as ClaimsIdentity;
            Guid userId = GetUserIdFromClaimsIdentity(identity!);
            var response = await _adminRoleService.GetRoles(pageNo, pageSize, userId, roleName);
            return StatusCode(response.StatusCode, response);

        }
        /// <summary>
        /// roleId comes from the query string, while the password must be sent as the JSON request
        /// body. The body must be a quoted string such as "secret", not an object; an empty or
        /// missing password fails validation with 400.
        /// </summary>
        [HttpDelete]
        public async Task<object> DeleteRole([Required] Guid roleId, [FromBody, Required] string password)
        {
            // Get the userId from the HttpContext
            ClaimsIdentity? identity = HttpContext.User.Identity as ClaimsIdentity;
            Guid userId = GetUserIdFromClaimsIdentity(identity!);

            var response = await _adminRoleService.DeleteRole(roleId, password, userId);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Takes a list of permission changes in one body and passes the whole list to the service.
        /// The caller's id is not read here.
        /// </summary>
        [HttpPut("update-permissions")]
        public async Task<object> UpdatePermissions(List<UpdatePermissionsDto> updatePermissionsDtos)
        {
            var response = await _adminRoleService.UpdatePermissions(updatePermissionsDtos);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPut]
        public async Task<object> UpdateRole(UpdateRoleDto updateRoleDto)
        {
            var response = await _adminRoleService.UpdateRole(updateRoleDto);
            return StatusCode(response.StatusCode, response);

        }

        [HttpGet("get-roles-for-ddl")]
        public async Task<object> ViewRolesForDDL()
        {
            // Get the userId from the HttpContext
            ClaimsIdentity? identity = HttpContext.User.Identity as ClaimsIdentity;
            Guid userId = GetUserIdFromClaimsIdentity(identity!);

            var response = await _adminRoleService.ViewRolesForDDL(userId);
            return StatusCode(response.StatusCode, response);
        }


        /// <summary>
        /// Same claim lookup as the other admin controllers: it returns Guid.Empty when the
        /// NameIdentifier claim is missing or is not a Guid.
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
