/*
 * Role management for the admin side. It reuses RoleService unchanged, except that its Admin
 * switch returns true.
 */
using BusinessLayer.Services.RoleServices;
using DataLayer.Utils.TokenClaims;
using EzPrms.Models.PrmsPrmsDbContext;

namespace BusinessLayer.Services.AdminServices.AdminRoleServices
{
    public interface IAdminRoleService : IRoleService
    {
    }

    public class AdminRoleService : RoleService, IAdminRoleService
    {
        public AdminRoleService(PrmsDbContext context, IJwtToken jwtToken) : base(context, jwtToken)
        {
        }

        protected override bool Admin => true;
    }
}
