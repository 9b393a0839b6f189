/*
 * Lists payments for the admin side with optional filters on payer name, payer email, package name
 * and a creation-date range. Results are newest first, one page at a time. Each filter is added to
 * one IQueryable only when given, so the database runs one filtered query for the page and another
 * for the total.
 */
using BusinessLayer.ApiResponses;
using DataLayer.Utils;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace BusinessLayer.Services.AdminServices.AdminPaymentsServices
{
    public interface IAdminPaymentsService
    {
        Task<ResponseType> ViewAllPayments(int pageNo, int pageSize, string name, string email, string package, DateTime? startDate, DateTime? endDate);
    }

    public class AdminPaymentsService : IAdminPaymentsService
    {
        private readonly PrmsDbContext _context;

        public AdminPaymentsService(PrmsDbContext context)
        {
            _context = context;
        }

        public async Task<ResponseType> ViewAllPayments(int pageNo, int pageSize, string name, string email, string package, DateTime? startDate, DateTime? endDate)
        {
            var payments = _context.Payments.AsQueryable();
            if (!string.IsNullOrEmpty(name))
            {
                // The name is matched case-insensitively anywhere in "first last", so a search
                // spanning the space between the two names can match.
                payments = payments.Where(x => EF.Functions.ILike(x.User.FirstName + " " + x.User.LastName, $"%{name}%"));
            }
            if (!string.IsNullOrEmpty(email))
            {
                payments = payments.Where(x => EF.Functions.ILike(x.User.Email, $"%{email}%"));
            }
            if (!string.IsNullOrEmpty(package))
            {
                // No % wildcards are added, so the value must equal the whole package name,
                // ignoring case.
                payments = payments.Where(x => EF.Functions.ILike(x.Package.Name, package));
            }
            if (startDate.HasValue)
            {
                payments = payments.Where(x => x.CreatedAt >= startDate.Value.Date);
            }
            if (endDate.HasValue)
            {
                // startDate counts from midnight of its day, and endDate becomes exclusive at the
                // next midnight. So an end date carrying a time of 15:30 still includes that whole
                // day.
                payments = payments.Where(x => x.CreatedAt < endDate.Value.Date.AddDays(1));
            }
            // pageNo is zero-based: pageNo 2 with pageSize 10 skips 20 rows and returns rows 21 to
            // 30.
            var items = await payments.OrderByDescending(x => x.CreatedAt).Skip(pageNo * pageSize).Take(pageSize)
                .Select(x => new
                {
                    x.Id, x.UserId, Name = x.User.FirstName + " " + x.User.LastName, x.User.Email, Package = x.Package.Name,
                    x.Amount, x.IsPaid, x.StripePaymentId, x.StartDate, x.EndDate, x.CreatedAt
                })
                .ToListAsync();
            // TotalCount counts the filtered query without paging, in a second round trip.
            return new ApiResponse().response("Payments", new { TotalCount = await payments.CountAsync(), Items = items });
        }
    }
}
