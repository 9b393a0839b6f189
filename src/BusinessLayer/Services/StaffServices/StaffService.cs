/*
 * Manages the staff accounts that belong to an owner. Adding one saves a pending user and emails
 * an invitation link. Listing filters and pages those accounts, while deleting and updating only
 * reach accounts found through StaffOf. The owner comes from GetOwnerId with the Admin flag, and
 * the same flag picks which user role the accounts carry. A subclass that overrides Admin
 * therefore reuses all of this for the other kind of account.
 */
using BusinessLayer.ApiResponses;
using BusinessLayer.Services.RoleServices;
using DataLayer.Dtos.StaffDto;
using DataLayer.EmailConfigurations;
using DataLayer.EmailTemplatesHTML.UserEmailNotification;
using DataLayer.Repository.StaffRepo;
using DataLayer.Utils;
using DataLayer.Utils.TokenClaims;
using EzPrms.Configurations;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace BusinessLayer.Services.StaffServices
{
    public interface IStaffService
    {
        Task<ResponseType> AddStaff(AddStaffDto addStaffDto, Guid userId);
        Task<ResponseType> ViewStaff(int pageNo, int pageSize, Guid userId, string name, string email, string phone, string role, int? status);
        Task<ResponseType> DeleteStaff(Guid staffId, string password, Guid userId);
        Task<ResponseType> UpdateStaff(UpdateStaffDto updateStaffDto);
    }

    // Staff accounts of an organization; AdminStaffService serves the admin side with adminstaff accounts.
    public class StaffService : IStaffService, IStaffRepository
    {
        private readonly PrmsDbContext _context;
        private readonly IJwtToken _jwtToken;
        private readonly IEmailServices _emailServices;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// One ApiResponse instance builds the plain success and error results for every call.
        /// </summary>
        private readonly ApiResponse _apiResponse = new ApiResponse();

        public StaffService(PrmsDbContext context, IJwtToken jwtToken, IEmailServices emailServices, IConfiguration configuration)
        {
            _context = context;
            _jwtToken = jwtToken;
            _emailServices = emailServices;
            _configuration = configuration;
        }

        /// <summary>
        /// This is the single switch between the two account kinds. StaffRole and every GetOwnerId
        /// call follow it.
        /// </summary>
        protected virtual bool Admin => false;

        private string StaffRole => Admin ? "adminstaff" : "staff";

        public async Task<ResponseType> AddStaff(AddStaffDto addStaffDto, Guid userId)
        {
            var ownerId = await _context.GetOwnerId(userId, Admin);
            // An email must be unique across all users, not only among this owner's staff.
            if (await _context.Users.AnyAsync(x => x.Email == addStaffDto.Email))
            {
                return _apiResponse.errorResponse("Email already exists");
            }
            // The role must be one the owner created. An existing role id of another owner still
            // gives 404.
            if (!await _context.Roles.AnyAsync(x => x.Id == addStaffDto.RoleId && x.CreatedBy == ownerId))
            {
                return SideScope.Status(404, "Role not found");
            }
            // New accounts start Pending with IsNewProfile set, which ResendEmail requires.
            // SingleAsync throws unless exactly one user role has the StaffRole name.
            var user = new User
            {
                FirstName = addStaffDto.FirstName, LastName = addStaffDto.LastName, Email = addStaffDto.Email, Phone = addStaffDto.Phone,
                Status = UserStatuses.Pending, IsNewProfile = true, CreatedBy = ownerId, RoleId = addStaffDto.RoleId,
                userRole = await _context.UserRoles.SingleAsync(x => x.Name == StaffRole)
            };
            _context.Users.Add(user);
            // The user is saved before the mail is sent, so it has its Id for the token. It stays
            // saved even if sending then throws.
            await _context.SaveChangesAsync();
            await SendInvitation(user);
            return _apiResponse.response("Staff added", new { user.Id });
        }

        public async Task<ResponseType> ResendEmail(Guid userId)
        {
            // Only users whose IsNewProfile is still true qualify. Any other id gives 404.
            var user = await _context.Users.Include(x => x.userRole).FirstOrDefaultAsync(x => x.Id == userId && x.IsNewProfile);
            if (user == null)
            {
                return SideScope.Status(404, "Invited staff member not found");
            }
            await SendInvitation(user);
            return _apiResponse.response("Invitation sent");
        }

        public async Task<ResponseType> ViewStaff(int pageNo, int pageSize, Guid userId, string name, string email, string phone, string role, int? status)
        {
            var query = await StaffOf(userId);
            if (!string.IsNullOrEmpty(name))
            {
                // Name is matched against first and last name joined by one space, so "ann sm"
                // finds Ann Smith. Name, email and role use ILike, which ignores case, while phone
                // uses a plain Contains.
                query = query.Where(x => EF.Functions.ILike(x.FirstName + " " + x.LastName, $"%{name}%"));
            }
            if (!string.IsNullOrEmpty(email))
            {
                query = query.Where(x => EF.Functions.ILike(x.Email, $"%{email}%"));
            }
            if (!string.IsNullOrEmpty(phone))
            {
                query = query.Where(x => x.Phone.Contains(phone));
            }
            if (!string.IsNullOrEmpty(role))
            {
                query = query.Where(x => EF.Functions.ILike(x.Role.Name, $"%{role}%"));
            }
            if (status.HasValue)
            {
                // status is cast straight to UserStatuses, so only rows stored with that number
                // match.
                query = query.Where(x => x.Status == (UserStatuses)status.Value);
            }
            // The count is taken before paging so TotalCount covers every match.
            var totalCount = await query.CountAsync();
            var items = await query.OrderByDescending(x => x.CreatedAt).Skip(pageNo * pageSize).Take(pageSize)
                .Select(x => new { x.Id, x.FirstName, x.LastName, x.Email, x.Phone, x.Status, x.RoleId, RoleName = x.Role.Name, x.CreatedAt })
                .ToListAsync();
            return _apiResponse.response("Staff", new { TotalCount = totalCount, Items = items });
        }

        public async Task<ResponseType> DeleteStaff(Guid staffId, string password, Guid userId)
        {
            // The password is checked first, so a wrong password gives 401 even when staffId is
            // unknown.
            if (!await _context.CheckPassword(userId, password))
            {
                return SideScope.Status(401, "Incorrect password");
            }
            // The lookup goes through StaffOf, so an id outside the caller's owner's staff gives
            // 404 and nothing is removed.
            var staff = await (await StaffOf(userId)).FirstOrDefaultAsync(x => x.Id == staffId);
            if (staff == null)
            {
                return SideScope.Status(404, "Staff member not found");
            }
            _context.Users.Remove(staff);
            await _context.SaveChangesAsync();
            return _apiResponse.response("Staff deleted");
        }

        public async Task<ResponseType> UpdateStaff(UpdateStaffDto updateStaffDto)
        {
            // The caller comes from the current token rather than a parameter.
            var staff = await (await StaffOf(_jwtToken.ExtractUserId())).FirstOrDefaultAsync(x => x.Id == updateStaffDto.Id);
            // The new role must have been created by the same owner that created the staff record.
            if (staff == null || !await _context.Roles.AnyAsync(x => x.Id == updateStaffDto.RoleId && x.CreatedBy == staff.CreatedBy))
            {
                return SideScope.Status(404, staff == null ? "Staff member not found" : "Role not found");
            }
            staff.FirstName = updateStaffDto.FirstName;
            staff.LastName = updateStaffDto.LastName;
            staff.Phone = updateStaffDto.Phone;
            staff.RoleId = updateStaffDto.RoleId;
            // A null Status keeps the current one. Names, phone and role are always overwritten
            // with whatever the dto holds.
            staff.Status = updateStaffDto.Status ?? staff.Status;
            await _context.SaveChangesAsync();
            return _apiResponse.response("Staff updated");
        }

        // The staff (or adminstaff) accounts of the caller's owner.
        private async Task<IQueryable<User>> StaffOf(Guid userId)
        {
            var ownerId = await _context.GetOwnerId(userId, Admin);
            var staffRole = StaffRole;
            // Staff are the users the owner created that carry the staff role name. The owner and
            // users with any other role are left out.
            return _context.Users.Where(x => x.CreatedBy == ownerId && x.userRole.Name == staffRole);
        }

        // The link's token identifies the member to the set-new-profile endpoints.
        private async Task SendInvitation(User user)
        {
            // Each send generates a fresh token for the user, so every resent invitation carries a
            // new link to the client's set-new-profile page.
            var link = $"{_configuration["ClientUrl"]}/set-new-profile?token={_jwtToken.GenerateToken(user)}";
            await _emailServices.SendEmailAsync(user.Email, "Invitation", UserEmailTemplates.Invitation(link));
        }
    }
}
