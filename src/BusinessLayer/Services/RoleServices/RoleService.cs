/*
 * Manages roles and their permissions for one side of the application, chosen by the virtual Admin
 * flag that a subclass can override. SideScope.GetOwnerId turns the caller into the owner id that
 * every role stores in CreatedBy, and every read and write filters on that owner. ToPermissions
 * builds permissions only from app services whose IsAdmin matches the side. The update methods
 * take the caller from IJwtToken rather than from a parameter. Failures come back as status
 * responses instead of exceptions.
 */
using BusinessLayer.ApiResponses;
using DataLayer.Dtos.PermissionsDto;
using DataLayer.Dtos.RoleDto;
using DataLayer.Dtos.RoleDto.UpdateRoleDto;
using DataLayer.Utils;
using DataLayer.Utils.TokenClaims;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace BusinessLayer.Services.RoleServices
{
    public interface IRoleService
    {
        Task<ResponseType> CreateRole(CreateRoleDto createRoleDto, Guid userId);
        Task<ResponseType> GetRoles(int pageNo, int pageSize, Guid userId, string roleName);
        Task<ResponseType> DeleteRole(Guid roleId, string password, Guid userId);
        Task<ResponseType> UpdatePermissions(List<UpdatePermissionsDto> updatePermissionsDtos);
        Task<ResponseType> UpdateRole(UpdateRoleDto updateRoleDto);
        Task<ResponseType> GetAppServices();
        Task<ResponseType> ViewRolesForDDL(Guid userId);
    }

    public static class SideScope
    {
        // The owner of a side's roles and staff: the organization (see GetOrganizationId), or on the admin side
        // the admin that added an adminstaff member, else the caller itself.
        public static async Task<Guid> GetOwnerId(this PrmsDbContext context, Guid userId, bool admin)
        {
            if (!admin)
            {
                return await context.GetOrganizationId(userId);
            }
            var user = await context.Users.FindAsync(userId);
            return user?.CreatedBy ?? userId;
        }

        /// <summary>
        /// Builds a ResponseType carrying only a status code and a title.
        /// </summary>
        public static ResponseType Status(int statusCode, string title) => new ResponseType { StatusCode = statusCode, Title = title };
    }

    // Roles of an organization; AdminRoleService serves the admin side with the admin app services.
    public class RoleService : IRoleService
    {
        private readonly PrmsDbContext _context;
        private readonly IJwtToken _jwtToken;
        /// <summary>
        /// A single instance serves every response this service builds.
        /// </summary>
        private readonly ApiResponse _apiResponse = new ApiResponse();

        public RoleService(PrmsDbContext context, IJwtToken jwtToken)
        {
            _context = context;
            _jwtToken = jwtToken;
        }

        /// <summary>
        /// Returning false makes roles use the organization as owner and only non-admin app
        /// services. A subclass returning true switches every query in this class to the admin
        /// side.
        /// </summary>
        protected virtual bool Admin => false;

        public async Task<ResponseType> CreateRole(CreateRoleDto createRoleDto, Guid userId)
        {
            var ownerId = await _context.GetOwnerId(userId, Admin);
            // Names must be unique per owner, but two owners may each have a role with the same
            // name.
            if (await _context.Roles.AnyAsync(x => x.CreatedBy == ownerId && x.Name == createRoleDto.Name))
            {
                return _apiResponse.errorResponse("Role already exists");
            }
            // ToPermissions silently drops ids that are unknown or belong to the other side. A
            // role can therefore be created with fewer permissions than requested, or with none.
            var role = new Role { Name = createRoleDto.Name, CreatedBy = ownerId, Permissions = await ToPermissions(createRoleDto.AppServiceIds) };
            _context.Roles.Add(role);
            await _context.SaveChangesAsync();
            return _apiResponse.response("Role created", new { role.Id });
        }

        public async Task<ResponseType> GetRoles(int pageNo, int pageSize, Guid userId, string roleName)
        {
            var ownerId = await _context.GetOwnerId(userId, Admin);
            var query = _context.Roles.Where(x => x.CreatedBy == ownerId);
            if (!string.IsNullOrEmpty(roleName))
            {
                // EF.Functions.ILike is the Npgsql case-insensitive LIKE, so the name can match
                // anywhere and case is ignored. A % or _ typed into roleName acts as a wildcard.
                query = query.Where(x => EF.Functions.ILike(x.Name, $"%{roleName}%"));
            }
            // Counted before paging so that TotalCount covers every matching role.
            var totalCount = await query.CountAsync();
            var items = await query.OrderBy(x => x.Name).Skip(pageNo * pageSize).Take(pageSize)
                .Select(x => new { x.Id, x.Name, AppServices = x.Permissions.Select(p => new { p.AppService.Id, p.AppService.Name }).ToList() })
                .ToListAsync();
            return _apiResponse.response("Roles", new { TotalCount = totalCount, Items = items });
        }

        public async Task<ResponseType> DeleteRole(Guid roleId, string password, Guid userId)
        {
            // The password is checked first, so a wrong password answers 401 before the role is
            // looked up.
            if (!await _context.CheckPassword(userId, password))
            {
                return SideScope.Status(401, "Incorrect password");
            }
            var role = await FindRole(roleId, userId);
            if (role == null)
            {
                return SideScope.Status(404, "Role not found");
            }
            // Any user holding this RoleId blocks the delete, so a role still given to staff is
            // refused rather than removed.
            if (await _context.Users.AnyAsync(x => x.RoleId == roleId))
            {
                return _apiResponse.errorResponse("The role is given to staff members");
            }
            _context.Roles.Remove(role);
            await _context.SaveChangesAsync();
            return _apiResponse.response("Role deleted");
        }

        public async Task<ResponseType> UpdatePermissions(List<UpdatePermissionsDto> updatePermissionsDtos)
        {
            // All roles are changed in memory and saved once at the end. If any role is not found,
            // the method returns 404 before SaveChangesAsync runs, so this call writes none of the
            // changes.
            foreach (var updatePermissionsDto in updatePermissionsDtos)
            {
                var role = await FindRole(updatePermissionsDto.RoleId, _jwtToken.ExtractUserId());
                if (role == null)
                {
                    return SideScope.Status(404, "Role not found");
                }
                // Permissions were loaded by FindRole's Include. Clearing and then adding replaces
                // the set rather than merging it, and an empty AppServiceIds list leaves the role
                // with no permissions.
                role.Permissions.Clear();
                role.Permissions.AddRange(await ToPermissions(updatePermissionsDto.AppServiceIds));
            }
            await _context.SaveChangesAsync();
            return _apiResponse.response("Permissions updated");
        }

        public async Task<ResponseType> UpdateRole(UpdateRoleDto updateRoleDto)
        {
            var role = await FindRole(updateRoleDto.Id, _jwtToken.ExtractUserId());
            if (role == null)
            {
                return SideScope.Status(404, "Role not found");
            }
            role.Name = updateRoleDto.Name;
            await _context.SaveChangesAsync();
            return _apiResponse.response("Role updated");
        }

        public async Task<ResponseType> GetAppServices()
        {
            // Offers only the app services of this side, which are exactly the ones ToPermissions
            // will accept.
            var appServices = await _context.AppServices.Where(x => x.IsAdmin == Admin).OrderBy(x => x.Name).Select(x => new { x.Id, x.Name }).ToListAsync();
            return _apiResponse.response("App services", appServices);
        }

        public async Task<ResponseType> ViewRolesForDDL(Guid userId)
        {
            var ownerId = await _context.GetOwnerId(userId, Admin);
            var roles = await _context.Roles.Where(x => x.CreatedBy == ownerId).OrderBy(x => x.Name).Select(x => new { x.Id, x.Name }).ToListAsync();
            return _apiResponse.response("Roles", roles);
        }

        private async Task<Role> FindRole(Guid roleId, Guid userId)
        {
            var ownerId = await _context.GetOwnerId(userId, Admin);
            // Include loads Permissions so that UpdatePermissions can replace them. A role of
            // another owner comes back null, just like a missing one.
            return await _context.Roles.Include(x => x.Permissions).FirstOrDefaultAsync(x => x.Id == roleId && x.CreatedBy == ownerId);
        }

        // Only app services of this side become permissions.
        private async Task<List<Permission>> ToPermissions(List<Guid> appServiceIds)
        {
            // The query runs over app services, so a repeated id in appServiceIds still yields one
            // permission per app service.
            return await _context.AppServices.Where(x => x.IsAdmin == Admin && appServiceIds.Contains(x.Id))
                .Select(x => new Permission { AppServiceId = x.Id }).ToListAsync();
        }
    }
}
