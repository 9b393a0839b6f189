/*
 * Account service for the organization and staff side: registration, login, resending the
 * verification link, current user, password reset and account verification. It passes the roles
 * organization and staff to AccountService, so email lookups here never find admin accounts. It
 * adds the register-then-verify flow. RegisterUser stores a Pending, unverified organization
 * account and mails a tokenized link. ResendEmail repeats the link while the account is
 * unverified, and VerifyAccount marks it verified and Active.
 */
using DataLayer.Dtos.UserDto;
using DataLayer.EmailConfigurations;
using DataLayer.Utils;
using DataLayer.Utils.TokenClaims;
using EzPrms.Configurations;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace BusinessLayer.Services.AuthServices
{
    public interface IAuthservice
    {
        Task<ResponseType> RegisterUser(User user);
        Task<ResponseType> Login(LoginUserDto loginUserDto);
        Task<ResponseType> ResendEmail(ResendEmailDto resendEmailDto);
        Task<ResponseType> Me(Guid userId);
        Task<ResponseType> ResetPassword(string email);
        Task<ResponseType> VerifyResetPasswordOtp(ResetPasswordDto resetPasswordDto);
        Task<ResponseType> VerifyAccount(Guid userId);
    }

    public class AuthService : AccountService, IAuthservice
    {
        public AuthService(PrmsDbContext context, IEmailServices emailServices, IJwtToken jwtToken, IConfiguration configuration)
            : base(context, emailServices, jwtToken, configuration, "organization", "staff")
        {
        }

        public async Task<ResponseType> RegisterUser(User user)
        {
            // Any account with this email blocks registration, whatever its role.
            if (await _context.Users.AnyAsync(x => x.Email == user.Email))
            {
                return Result(409, "Email already registered");
            }
            // Role and status are forced here, whatever the caller set. SingleAsync throws unless
            // exactly one organization role row exists.
            user.userRole = await _context.UserRoles.SingleAsync(x => x.Name == "organization");
            user.Status = UserStatuses.Pending;
            // The plain password the caller put on the entity is replaced by its hash before the
            // first save.
            SetPassword(user, user.Password);
            _context.Users.Add(user);
            await _context.SaveChangesAsync();
            // The account is saved before the mail, so a failed send leaves a registered account
            // that ResendEmail can still reach.
            await SendVerificationLink(user);
            return _apiResponse.response("Registered, a verification link was sent to the email", new { user.Id });
        }

        public Task<ResponseType> Login(LoginUserDto loginUserDto) => Login(loginUserDto.Email, loginUserDto.Password, loginUserDto.Otp);

        public async Task<ResponseType> ResendEmail(ResendEmailDto resendEmailDto)
        {
            var user = await FindByEmail(resendEmailDto.Email);
            if (user == null)
            {
                return Result(404, "User not found");
            }
            // Verified accounts get 400, so the link is never resent to them.
            if (user.IsVerified)
            {
                return _apiResponse.errorResponse("Account already verified");
            }
            await SendVerificationLink(user);
            return _apiResponse.response("Verification link sent");
        }

        public Task<ResponseType> Me(Guid userId) => GetUser(userId);

        // Only an unverified account is activated, so a verified but Inactive account stays Inactive.
        public async Task<ResponseType> VerifyAccount(Guid userId)
        {
            var user = await Load(userId);
            if (!user.IsVerified)
            {
                user.IsVerified = true;
                user.Status = UserStatuses.Active;
                await _context.SaveChangesAsync();
            }
            return _apiResponse.response("Account verified");
        }
    }
}
