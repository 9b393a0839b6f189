/*
 * Implements the account flows shared by the user and admin services: email and password login
 * with an optional one-time-code step, password reset and change, profile reads and edits,
 * invited-profile completion and two-factor enrollment. Subclasses pass their roles to the
 * constructor and expose these methods through their own interfaces. One-time codes live on the
 * User row in Otp and OtpExpiry, so each user has at most one pending code, and a new code of any
 * purpose replaces the last. Passwords are hashed with ASP.NET Core Identity's PasswordHasher and
 * checked through the context's CheckPassword.
 */
using BusinessLayer.ApiResponses;
using DataLayer.ApiDataResponseModels;
using DataLayer.Dtos.AdminDtos.AdminProfileDto;
using DataLayer.Dtos.ProfileDto;
using DataLayer.Dtos.UserDto;
using DataLayer.EmailConfigurations;
using DataLayer.EmailTemplatesHTML.UserEmailNotification;
using DataLayer.Utils;
using DataLayer.Utils.TokenClaims;
using EzPrms.Configurations;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace BusinessLayer.Services.AuthServices
{
    // The account steps the user and admin sides share; _roles are the system roles a side logs in and resets.
    public abstract class AccountService
    {
        /// <summary>
        /// One HttpClient is shared by all instances for the SMS gateway posts.
        /// </summary>
        private static readonly HttpClient _http = new();
        protected readonly PrmsDbContext _context;
        protected readonly IEmailServices _emailServices;
        protected readonly IJwtToken _jwtToken;
        protected readonly IConfiguration _configuration;
        protected readonly ApiResponse _apiResponse = new();
        /// <summary>
        /// Only FindByEmail reads this, so login, reset and resend see only accounts of these
        /// roles; an empty array finds nobody.
        /// </summary>
        private readonly string[] _roles;

        protected AccountService(PrmsDbContext context, IEmailServices emailServices, IJwtToken jwtToken, IConfiguration configuration, params string[] roles)
        {
            _context = context;
            _emailServices = emailServices;
            _jwtToken = jwtToken;
            _configuration = configuration;
            _roles = roles;
        }

        /// <summary>
        /// Both roles are included because Profile reads userRole.Name and Role?.Name.
        /// </summary>
        private IQueryable<User> Users => _context.Users.Include(x => x.userRole).Include(x => x.Role);

        protected Task<User> Load(Guid userId) => Users.FirstOrDefaultAsync(x => x.Id == userId);

        protected Task<User> FindByEmail(string email) => Users.FirstOrDefaultAsync(x => x.Email == email && _roles.Contains(x.userRole.Name));

        protected static ResponseType Result(int statusCode, string title, object data = null) => new() { StatusCode = statusCode, Title = title, Data = data };

        /// <summary>
        /// A new hasher is made per call. The hash is stored on the entity and written by the
        /// caller's SaveChangesAsync.
        /// </summary>
        protected static void SetPassword(User user, string password) => user.Password = new PasswordHasher<User>().HashPassword(user, password);

        protected static object Profile(User user) => new
        {
            user.Id, user.FirstName, user.LastName, user.Email, user.Phone, Status = user.Status.ToString(), user.IsVerified,
            UserRole = user.userRole.Name, user.RoleId, Role = user.Role?.Name, user.CreatedBy, user.IsNewProfile,
            user.TwoFactorEmail, user.TwoFactorPhone, user.PackageId, user.PackageExpiry, user.CreatedAt
        };

        // The stored code is the purpose it was sent for ("login", "reset", "email", "phone") followed by the 6 digits.
        private static bool ValidCode(User user, string otp, string purpose) => user.Otp == purpose + otp && user.OtpExpiry?.ToUniversalTime() > DateTime.UtcNow;

        // Stores a new 6-digit code for one purpose, valid for 10 minutes, and sends it by mail and/or SMS.
        private async Task SendCode(User user, bool mail, bool phone, string purpose)
        {
            // GetInt32's upper bound is exclusive, giving 100000 to 999999. So the code never
            // starts with zero, and ConfirmCode can take it as an int.
            var code = System.Security.Cryptography.RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
            user.Otp = purpose + code;
            user.OtpExpiry = DateTime.UtcNow.AddMinutes(10);
            // The code is saved before sending, so a failed mail or SMS still leaves it stored and
            // valid until expiry.
            await _context.SaveChangesAsync();
            if (mail)
            {
                await _emailServices.SendEmailAsync(user.Email, "Your one-time code", UserEmailTemplates.Code(code));
            }
            if (phone)
            {
                // The gateway URL comes from SmsGateway:Url. A non-success status makes
                // EnsureSuccessStatusCode throw, after any mail has already been sent.
                var sent = await _http.PostAsJsonAsync(_configuration["SmsGateway:Url"], new { to = user.Phone, message = $"Your one-time code is {code}. It expires in 10 minutes." });
                sent.EnsureSuccessStatusCode();
            }
        }

        protected Task SendVerificationLink(User user)
        {
            // The token goes into the query string exactly as GenerateToken returns it.
            var link = $"{_configuration["ClientUrl"]}/verify-account?token={_jwtToken.GenerateToken(user)}";
            return _emailServices.SendEmailAsync(user.Email, "Verify your account", UserEmailTemplates.VerificationLink(link));
        }

        protected async Task<ResponseType> Login(string email, string password, string otp)
        {
            var user = await FindByEmail(email);
            // An unknown email and a wrong password give the same 401. The password is checked
            // before the account state is revealed.
            if (user == null || !await _context.CheckPassword(user.Id, password))
            {
                return Result(401, "Invalid email or password");
            }
            // Pending status alone does not block. An unverified account is refused, and so is a
            // verified Inactive one.
            if (!user.IsVerified || user.Status == UserStatuses.Inactive)
            {
                return Result(403, user.IsVerified ? "Account is inactive" : "Account is not verified");
            }
            if (user.TwoFactorEmail || user.TwoFactorPhone)
            {
                // Two-step login: without a code, the first call sends one by each enabled channel
                // and returns 200 with no token. The client then repeats the call with the code.
                if (string.IsNullOrEmpty(otp))
                {
                    await SendCode(user, user.TwoFactorEmail, user.TwoFactorPhone, "login");
                    return _apiResponse.response("Verification code sent", new { user.TwoFactorEmail, user.TwoFactorPhone });
                }
                // Example: a login code 482913 is stored as "login482913", so otp "482913" passes
                // here until expiry. A reset code with the same digits is stored as "reset482913"
                // and does not pass.
                if (!ValidCode(user, otp, "login"))
                {
                    return Result(401, "Invalid or expired code");
                }
                // Clearing the code after use means the same code cannot log in twice.
                user.Otp = null;
                await _context.SaveChangesAsync();
            }
            return _apiResponse.response("Login successful", new LoginResponse { Token = _jwtToken.GenerateToken(user), User = Profile(user) });
        }

        public async Task<ResponseType> GetUser(Guid userId)
        {
            var user = await Load(userId);
            return user == null ? Result(404, "User not found") : _apiResponse.response("User details", Profile(user));
        }

        public async Task<ResponseType> ResetPassword(string email)
        {
            var user = await FindByEmail(email);
            if (user == null)
            {
                return Result(404, "User not found");
            }
            // Reset codes go by mail only, even when the account has a phone.
            await SendCode(user, true, false, "reset");
            return _apiResponse.response("Code sent to email");
        }

        public async Task<ResponseType> VerifyResetPasswordOtp(ResetPasswordDto resetPasswordDto)
        {
            var user = await FindByEmail(resetPasswordDto.Email);
            // An unknown email and a wrong or expired code return the same 400.
            if (user == null || !ValidCode(user, resetPasswordDto.Otp, "reset"))
            {
                return _apiResponse.errorResponse("Invalid or expired code");
            }
            SetPassword(user, resetPasswordDto.NewPassword);
            // The code is cleared in the same save as the new password, so it works once.
            user.Otp = null;
            await _context.SaveChangesAsync();
            return _apiResponse.response("Password reset successfully");
        }

        public async Task<ResponseType> UpdateProfile(UpdateUserDto updateUserDto, Guid userId)
        {
            var user = await Load(userId);
            user.FirstName = updateUserDto.FirstName;
            user.LastName = updateUserDto.LastName;
            user.Phone = updateUserDto.Phone;
            await _context.SaveChangesAsync();
            return _apiResponse.response("Profile updated", Profile(user));
        }

        public async Task<ResponseType> ChangePassword(ChangePasswordDto changePasswordDto, Guid userId)
        {
            // The old password is checked against the caller's own id before the user is loaded.
            if (!await _context.CheckPassword(userId, changePasswordDto.OldPassword))
            {
                return Result(401, "Old password is incorrect");
            }
            var user = await Load(userId);
            SetPassword(user, changePasswordDto.NewPassword);
            await _context.SaveChangesAsync();
            return _apiResponse.response("Password changed");
        }

        // An invited account (IsNewProfile) reaches these with the token of its invitation link.
        public async Task<ResponseType> SetNewProfile(Guid userId)
        {
            var user = await Load(userId);
            // Once the profile has been set, IsNewProfile is false and the invitation token only
            // gets 400.
            return user.IsNewProfile ? _apiResponse.response("Profile details", Profile(user)) : _apiResponse.errorResponse("Profile already set");
        }

        public async Task<ResponseType> SetNewProfile(SetNewProfileDto setNewProfileDto, Guid userId)
        {
            var user = await Load(userId);
            if (!user.IsNewProfile)
            {
                return _apiResponse.errorResponse("Profile already set");
            }
            user.FirstName = setNewProfileDto.FirstName;
            user.LastName = setNewProfileDto.LastName;
            user.Phone = setNewProfileDto.Phone;
            SetPassword(user, setNewProfileDto.Password);
            // Clearing IsNewProfile stops the same link from being used again; the account is also
            // marked verified and Active.
            user.IsNewProfile = false;
            user.IsVerified = true;
            user.Status = UserStatuses.Active;
            await _context.SaveChangesAsync();
            return _apiResponse.response("Profile set", Profile(user));
        }

        protected async Task<ResponseType> SendCode(Guid userId, bool phone)
        {
            var user = await Load(userId);
            // A phone code needs a stored number. An email code is sent to the account email with
            // no such check.
            if (phone && string.IsNullOrEmpty(user.Phone))
            {
                return _apiResponse.errorResponse("No phone number on the profile");
            }
            // With phone, the code goes by SMS only with purpose "phone"; otherwise it goes by
            // mail only with purpose "email". This matches what ConfirmCode checks.
            await SendCode(user, !phone, phone, phone ? "phone" : "email");
            return _apiResponse.response(phone ? "Code sent by SMS" : "Code sent to email");
        }

        // Applies the change only when the code sent by mail (or by SMS, with phone) is right and not expired.
        protected async Task<ResponseType> ConfirmCode(Guid userId, int otp, bool phone, Action<User> change, string title)
        {
            var user = await Load(userId);
            // The int is turned back into text: 482913 becomes "482913" and is compared with
            // "email482913" or "phone482913". Codes never start with zero, so nothing is lost.
            if (!ValidCode(user, otp.ToString(), phone ? "phone" : "email"))
            {
                return _apiResponse.errorResponse("Invalid or expired code");
            }
            change(user);
            // The code is cleared in the same save as the change, so it cannot be confirmed twice.
            user.Otp = null;
            await _context.SaveChangesAsync();
            return _apiResponse.response(title);
        }
    }
}
