/*
 * Runs two-factor setup for the signed-in user on top of AccountService. Every send goes through
 * SendCode, where the boolean picks phone (true) or email (false). Every confirmation goes through
 * ConfirmCode with the same boolean, a setter applied to the user, and a success message. The
 * other IProfileService members come from the base class.
 */
using BusinessLayer.Services.AuthServices;
using DataLayer.Dtos.AdminDtos.AdminProfileDto;
using DataLayer.Dtos.ProfileDto;
using DataLayer.Dtos.UserDto;
using DataLayer.EmailConfigurations;
using DataLayer.Utils;
using DataLayer.Utils.TokenClaims;
using EzPrms.Models.PrmsPrmsDbContext;

namespace BusinessLayer.Services.ProfileServices
{
    public interface IProfileService
    {
        Task<ResponseType> UpdateProfile(UpdateUserDto updateUserDto, Guid userId);
        Task<ResponseType> GetUser(Guid userId);
        Task<ResponseType> GenerateTwoFactorEmailOtp(Guid userId);
        Task<ResponseType> DisableTwoFactorEmailOtp(Guid userId);
        Task<ResponseType> ConfirmDisableTwoFactorEmailOtp(Guid userId, int otp);
        Task<ResponseType> GenerateTwoFactorPhoneOtp(Guid userId);
        Task<ResponseType> VerifyTwoFactorEmailOtp(Guid userId, int otp);
        Task<ResponseType> VerifyTwoFactorPhoneOtp(Guid userId, int otp);
        Task<ResponseType> SetNewProfile(Guid userId);
        Task<ResponseType> SetNewProfile(SetNewProfileDto setNewProfileDto, Guid userId);
        Task<ResponseType> ChangePassword(ChangePasswordDto changePasswordDto, Guid userId);
    }

    public class ProfileService : AccountService, IProfileService
    {
        public ProfileService(PrmsDbContext context, IEmailServices emailServices, IJwtToken jwtToken, IConfiguration configuration)
            : base(context, emailServices, jwtToken, configuration)
        {
        }

        public Task<ResponseType> GenerateTwoFactorEmailOtp(Guid userId) => SendCode(userId, false);

        /// <summary>
        /// Sends exactly the same email code as enabling does. Whether two-factor is switched on or
        /// off is decided only at confirmation, by the setter passed to ConfirmCode.
        /// </summary>
        public Task<ResponseType> DisableTwoFactorEmailOtp(Guid userId) => SendCode(userId, false);

        public Task<ResponseType> GenerateTwoFactorPhoneOtp(Guid userId) => SendCode(userId, true);

        public Task<ResponseType> VerifyTwoFactorEmailOtp(Guid userId, int otp) => ConfirmCode(userId, otp, false, x => x.TwoFactorEmail = true, "Two-factor by email enabled");

        /// <summary>
        /// The setter writes false, which is the only difference from VerifyTwoFactorEmailOtp.
        /// </summary>
        public Task<ResponseType> ConfirmDisableTwoFactorEmailOtp(Guid userId, int otp) => ConfirmCode(userId, otp, false, x => x.TwoFactorEmail = false, "Two-factor by email disabled");

        /// <summary>
        /// Uses the channel flag true, matching GenerateTwoFactorPhoneOtp.
        /// </summary>
        public Task<ResponseType> VerifyTwoFactorPhoneOtp(Guid userId, int otp) => ConfirmCode(userId, otp, true, x => x.TwoFactorPhone = true, "Two-factor by phone enabled");
    }
}
