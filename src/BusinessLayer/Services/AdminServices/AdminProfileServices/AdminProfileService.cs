/*
 * Admin profile and two-factor service built on AccountService, which supplies GetUser,
 * UpdateProfile, ChangePassword and both SetNewProfile overloads. The constructor passes no roles.
 * That matters only for the email lookup, and every method reached here loads the user by id
 * instead. The two methods below take both the channel and the code purpose from type, so a code
 * sent by email can only enable email two-factor and a phone code only phone.
 */
using BusinessLayer.Services.AuthServices;
using DataLayer.Dtos.AdminDtos.AdminProfileDto;
using DataLayer.Dtos.ProfileDto;
using DataLayer.Dtos.UserDto;
using DataLayer.EmailConfigurations;
using DataLayer.Utils;
using DataLayer.Utils.TokenClaims;
using EzPrms.Models.PrmsPrmsDbContext;

namespace BusinessLayer.Services.AdminServices.AdminProfileServices
{
    public interface IAdminProfileService
    {
        Task<ResponseType> GetUser(Guid userId);
        Task<ResponseType> UpdateProfile(UpdateUserDto updateUserDto, Guid userId);
        Task<ResponseType> GenerateTwoFactorOtp(Guid userId, string type);
        Task<ResponseType> VerifyTwoFactorOtp(Guid userId, int otpCode, string type);
        Task<ResponseType> ChangePassword(ChangePasswordDto changePasswordDto, Guid userId);
        Task<ResponseType> SetNewProfile(Guid userId);
        Task<ResponseType> SetNewProfile(SetNewProfileDto setNewProfileDto, Guid userId);
    }

    public class AdminProfileService : AccountService, IAdminProfileService
    {
        public AdminProfileService(PrmsDbContext context, IEmailServices emailServices, IJwtToken jwtToken, IConfiguration configuration)
            : base(context, emailServices, jwtToken, configuration)
        {
        }

        // type is "email" or "phone".
        public async Task<ResponseType> GenerateTwoFactorOtp(Guid userId, string type)
        {
            // Only "phone" sends an SMS and only "email" sends a mail; any other type returns 400
            // without touching the user.
            return type is "email" or "phone" ? await SendCode(userId, type == "phone") : _apiResponse.errorResponse("Type must be email or phone");
        }

        public async Task<ResponseType> VerifyTwoFactorOtp(Guid userId, int otpCode, string type)
        {
            // Enrollment only sets a flag to true; nothing here turns two-factor off.
            return type switch
            {
                "email" => await ConfirmCode(userId, otpCode, false, x => x.TwoFactorEmail = true, "Two-factor by email enabled"),
                "phone" => await ConfirmCode(userId, otpCode, true, x => x.TwoFactorPhone = true, "Two-factor by phone enabled"),
                _ => _apiResponse.errorResponse("Type must be email or phone")
            };
        }
    }
}
