/*
 * Manages organization accounts for the admin side: a paged, filtered list, deletion guarded by
 * the acting admin's password, invitation-based creation, and status, package and profile edits.
 * Every method narrows Users to the organization role before looking up or listing. Each edit
 * loads the subscriber, changes tracked fields and saves once. Creation stores the account, then
 * mails a tokenized link built from the ClientUrl setting so the subscriber can complete the
 * profile. Misses return 404 and a duplicate email returns 409.
 */
using BusinessLayer.ApiResponses;
using DataLayer.Dtos.AdminDtos.SubscriberDto;
using DataLayer.EmailConfigurations;
using DataLayer.EmailTemplatesHTML.UserEmailNotification;
using DataLayer.Utils;
using DataLayer.Utils.TokenClaims;
using EzPrms.Configurations;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace BusinessLayer.Services.AdminServices.AdminSubscriberServices
{
    public interface IAdminSubscriberService
    {
        Task<ResponseType> GetAllSubscribers(Guid userId, int pageNo, int pageSize, string firstName, string lastName, string phone, string email, UserStatuses? status);
        Task<ResponseType> DeleteSubscriber(Guid subscriberId, string password, Guid userId);
        Task<ResponseType> AddSubscriber(AddSubscriberDto addSubscriberDto);
        Task<ResponseType> UpdateSubscriberStatus(UserStatuses userStatus, Guid userId);
        Task<ResponseType> UpdateSubscriberPackage(string type, int days, Guid userId);
        Task<ResponseType> UpdateSubscriberProfile(UpdateSubscriberDto updateSubscriberDto, Guid userId);
    }

    // Subscribers are the organization accounts.
    public class AdminSubscriberService : IAdminSubscriberService
    {
        private readonly PrmsDbContext _context;
        private readonly IEmailServices _emailServices;
        private readonly IJwtToken _jwtToken;
        private readonly IConfiguration _configuration;
        private readonly ApiResponse _apiResponse = new();
        /// <summary>
        /// One shared instance is returned for every miss in this class.
        /// </summary>
        private static readonly ResponseType NotFound = new() { StatusCode = 404, Title = "Subscriber not found" };

        public AdminSubscriberService(PrmsDbContext context, IEmailServices emailServices, IJwtToken jwtToken, IConfiguration configuration)
        {
            _context = context;
            _emailServices = emailServices;
            _jwtToken = jwtToken;
            _configuration = configuration;
        }

        /// <summary>
        /// Every lookup here goes through this filter, so an id that belongs to an admin or staff
        /// account behaves as not found.
        /// </summary>
        private IQueryable<User> Subscribers => _context.Users.Where(x => x.userRole.Name == "organization");

        private Task<User> Subscriber(Guid id) => Subscribers.FirstOrDefaultAsync(x => x.Id == id);

        public async Task<ResponseType> GetAllSubscribers(Guid userId, int pageNo, int pageSize, string firstName, string lastName, string phone, string email, UserStatuses? status)
        {
            var users = Subscribers;
            if (!string.IsNullOrEmpty(firstName))
            {
                users = users.Where(x => EF.Functions.ILike(x.FirstName, $"%{firstName}%"));
            }
            if (!string.IsNullOrEmpty(lastName))
            {
                users = users.Where(x => EF.Functions.ILike(x.LastName, $"%{lastName}%"));
            }
            if (!string.IsNullOrEmpty(phone))
            {
                // Phone is a plain substring match rather than ILike.
                users = users.Where(x => x.Phone.Contains(phone));
            }
            if (!string.IsNullOrEmpty(email))
            {
                users = users.Where(x => EF.Functions.ILike(x.Email, $"%{email}%"));
            }
            if (status.HasValue)
            {
                users = users.Where(x => x.Status == status);
            }
            // pageNo is zero-based: pageNo 1 with pageSize 25 skips 25 subscribers and returns the
            // next 25, newest first.
            var items = await users.OrderByDescending(x => x.CreatedAt).Skip(pageNo * pageSize).Take(pageSize)
                .Select(x => new
                {
                    x.Id, x.FirstName, x.LastName, x.Email, x.Phone, x.Status, x.IsVerified, x.IsNewProfile,
                    Package = x.Package.Name, x.PackageExpiry, x.CreatedAt
                })
                .ToListAsync();
            // TotalCount comes from a second query over the filtered set before Skip and Take, so
            // it counts every match, not just the page.
            return _apiResponse.response("Subscribers", new { TotalCount = await users.CountAsync(), Items = items });
        }

        public async Task<ResponseType> DeleteSubscriber(Guid subscriberId, string password, Guid userId)
        {
            // userId is the acting admin, not the subscriber. The password is checked first, so a
            // wrong password gives 401 even when the subscriber does not exist.
            if (!await _context.CheckPassword(userId, password))
            {
                return new ResponseType { StatusCode = 401, Title = "Wrong password" };
            }
            var user = await Subscriber(subscriberId);
            if (user == null)
            {
                return NotFound;
            }
            _context.Users.Remove(user);
            await _context.SaveChangesAsync();
            return _apiResponse.response("Subscriber deleted");
        }

        // The new account sets its own password through the invitation link.
        public async Task<ResponseType> AddSubscriber(AddSubscriberDto addSubscriberDto)
        {
            // The email must be unused by every account of any role, not only by subscribers.
            if (await _context.Users.AnyAsync(x => x.Email == addSubscriberDto.Email))
            {
                return new ResponseType { StatusCode = 409, Title = "Email already exists" };
            }
            // No password is set, and the account is active and verified at once. IsNewProfile
            // lets AccountService.SetNewProfile accept the invitation token once. SingleAsync
            // throws unless exactly one organization role row exists.
            var user = new User
            {
                FirstName = addSubscriberDto.FirstName, LastName = addSubscriberDto.LastName, Email = addSubscriberDto.Email,
                Phone = addSubscriberDto.Phone, Status = UserStatuses.Active, IsVerified = true, IsNewProfile = true,
                userRole = await _context.UserRoles.SingleAsync(x => x.Name == "organization")
            };
            _context.Users.Add(user);
            // The account is saved before the mail goes out, so if sending fails the account still
            // exists.
            await _context.SaveChangesAsync();
            // The link carries a token for the new user and leads to the client's set-new-profile
            // page, which pairs with SetNewProfile.
            var link = $"{_configuration["ClientUrl"]}/set-new-profile?token={_jwtToken.GenerateToken(user)}";
            await _emailServices.SendEmailAsync(user.Email, "Invitation", UserEmailTemplates.Invitation(link));
            return _apiResponse.response("Subscriber added", new { user.Id });
        }

        public async Task<ResponseType> UpdateSubscriberStatus(UserStatuses userStatus, Guid userId)
        {
            var user = await Subscriber(userId);
            if (user == null)
            {
                return NotFound;
            }
            user.Status = userStatus;
            await _context.SaveChangesAsync();
            return _apiResponse.response("Subscriber status updated");
        }

        public async Task<ResponseType> UpdateSubscriberPackage(string type, int days, Guid userId)
        {
            var user = await Subscriber(userId);
            // Both lookups run before the check. The package name matches case-insensitively as a
            // whole, with no added wildcards. A missing subscriber is reported ahead of a missing
            // package.
            var package = await _context.Packages.FirstOrDefaultAsync(x => EF.Functions.ILike(x.Name, type));
            if (user == null || package == null)
            {
                return user == null ? NotFound : new ResponseType { StatusCode = 404, Title = "Package not found" };
            }
            user.PackageId = package.Id;
            // Expiry counts from now, not from the old expiry. With days 30 and 10 days left, the
            // new expiry is 30 days after the call; zero or negative days give an expiry at or
            // before now.
            user.PackageExpiry = DateTime.UtcNow.AddDays(days);
            await _context.SaveChangesAsync();
            return _apiResponse.response("Subscriber package updated", new { Package = package.Name, user.PackageExpiry });
        }

        public async Task<ResponseType> UpdateSubscriberProfile(UpdateSubscriberDto updateSubscriberDto, Guid userId)
        {
            var user = await Subscriber(userId);
            if (user == null)
            {
                return NotFound;
            }
            // Only names and phone are copied, as given and nulls included; email, status and
            // package stay unchanged.
            user.FirstName = updateSubscriberDto.FirstName;
            user.LastName = updateSubscriberDto.LastName;
            user.Phone = updateSubscriberDto.Phone;
            await _context.SaveChangesAsync();
            return _apiResponse.response("Subscriber profile updated");
        }
    }
}
