/*
 * Admin-side login and account service. AccountService does the work; this class maps
 * AdminLoginDto onto its Login and GetUser onto Me. The interface's ResetPassword and
 * VerifyResetPasswordOtp are met by AccountService's public methods.
 */
using BusinessLayer.Services.AuthServices;
using DataLayer.Dtos.AdminDtos.AuthDto;
using DataLayer.Dtos.UserDto;
using DataLayer.EmailConfigurations;
using DataLayer.Utils;
using DataLayer.Utils.TokenClaims;
using EzPrms.Models.PrmsPrmsDbContext;

namespace BusinessLayer.Services.AdminServices.AdminAuthServices
{
    public interface IAdminAuthService
    {
        Task<ResponseType> Login(AdminLoginDto adminLoginDto);
        Task<ResponseType> Me(Guid userId);
        Task<ResponseType> ResetPassword(string email);
        Task<ResponseType> VerifyResetPasswordOtp(ResetPasswordDto resetPasswordDto);
    }

    public class AdminAuthService : AccountService, IAdminAuthService
    {
        /// <summary>
        /// Only admin and adminstaff accounts are found by email, so organization and staff
        /// accounts cannot log in or reset here.
        /// </summary>
        public AdminAuthService(PrmsDbContext context, IEmailServices emailServices, IJwtToken jwtToken, IConfiguration configuration)
            : base(context, emailServices, jwtToken, configuration, "admin", "adminstaff")
        {
        }

        /// <summary>
        /// When two-factor is on and Otp is empty, this returns 200 with a code sent instead of a
        /// token, and the client repeats the call with the code.
        /// </summary>
        public Task<ResponseType> Login(AdminLoginDto adminLoginDto) => Login(adminLoginDto.Email, adminLoginDto.Password, adminLoginDto.Otp);

        public Task<ResponseType> Me(Guid userId) => GetUser(userId);
    }
}
