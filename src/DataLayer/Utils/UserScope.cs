/*
 * Extension methods on the database context: mapping a user to the organisation whose data they
 * work on, and checking a password against the stored hash.
 */
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Utils
{
    public static class UserScope
    {
        // The organisation that owns a user's data: a staff member's creator, else the user itself.
        public static async Task<Guid> GetOrganizationId(this PrmsDbContext context, Guid userId)
        {
            // The role is loaded with the user because its name decides whether the user is staff.
            var user = await context.Users.Include(x => x.userRole).FirstOrDefaultAsync(x => x.Id == userId);
            // An unknown user, a user who is not staff, or a staff member with no CreatedBy all
            // map to userId itself. A staff member created by organisation O maps to O.
            return user?.userRole.Name == "staff" && user.CreatedBy.HasValue ? user.CreatedBy.Value : userId;
        }

        public static async Task<bool> CheckPassword(this PrmsDbContext context, Guid userId, string password)
        {
            var user = await context.Users.FindAsync(userId);
            // Returns false when the user is missing, has no stored hash, or no password was
            // given. Any result other than Failed counts as a match, including one that asks for a
            // rehash.
            return user?.Password != null && password != null
                && new PasswordHasher<User>().VerifyHashedPassword(user, user.Password, password) != PasswordVerificationResult.Failed;
        }
    }
}
