/*
 * Staff management for the admin side. StaffService supplies AddStaff, DeleteStaff, UpdateStaff
 * and ViewStaff; this class only sets the Admin switch to true and exposes ViewAllStaff.
 */
using BusinessLayer.Services.StaffServices;
using DataLayer.Dtos.StaffDto;
using DataLayer.EmailConfigurations;
using DataLayer.Utils;
using DataLayer.Utils.TokenClaims;
using EzPrms.Models.PrmsPrmsDbContext;

namespace BusinessLayer.Services.AdminServices.AdminStaffServices
{
    public interface IAdminStaffService
    {
        Task<ResponseType> AddStaff(AddStaffDto addStaffDto, Guid userId);
        Task<ResponseType> DeleteStaff(Guid staffId, string password, Guid userId);
        Task<ResponseType> UpdateStaff(UpdateStaffDto updateStaffDto);
        Task<ResponseType> ViewAllStaff(int pageNo, int pageSize, Guid userId, string name, string email, string phone);
    }

    public class AdminStaffService : StaffService, IAdminStaffService
    {
        public AdminStaffService(PrmsDbContext context, IJwtToken jwtToken, IEmailServices emailServices, IConfiguration configuration)
            : base(context, jwtToken, emailServices, configuration)
        {
        }

        protected override bool Admin => true;

        public Task<ResponseType> ViewAllStaff(int pageNo, int pageSize, Guid userId, string name, string email, string phone)
        {
            // The two trailing ViewStaff arguments are always null from here, and the other
            // filters are forwarded unchanged.
            return ViewStaff(pageNo, pageSize, userId, name, email, phone, null, null);
        }
    }
}
