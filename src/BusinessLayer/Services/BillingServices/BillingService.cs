/*
 * Lists subscription packages, charges a chosen package through the Stripe app service, and
 * reports the organisation's billing history and active package. Every method works on the
 * organisation id from GetOrganizationId rather than on the calling user. The private Organization
 * lookup loads that organisation with its Package, so callers can read both the id and the entity.
 * ChoosePlan is the only method that writes: it charges first, and only a confirmed payment
 * changes the organisation's package, its expiry and its payment history.
 */
using BusinessLayer.ApiResponses;
using DataLayer.Contracts;
using DataLayer.Dtos.BillingDtos;
using DataLayer.EmailConfigurations;
using DataLayer.EmailTemplatesHTML;
using DataLayer.Models.Stripe;
using DataLayer.Utils;
using DataLayer.Utils.TokenClaims;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using Stripe;

namespace BusinessLayer.Services.BillingServices
{
    public interface IBillingService
    {
        Task<ResponseType> ViewAllPackages(Guid userId);
        Task<ResponseType> ChoosePlan(SubscribePlanDto subscribePlanDto, Guid userId, CancellationToken token);
        Task<ResponseType> BillingHistory(int pageNo, int pageSize);
        Task<ResponseType> ActiveBilling();
    }

    // The package belongs to the caller's organisation (the caller itself for an organization account).
    public class BillingService : IBillingService
    {
        private readonly PrmsDbContext _context;
        private readonly IStripeAppService _stripeAppService;
        private readonly IEmailServices _emailServices;
        private readonly IJwtToken _jwtToken;
        /// <summary>
        /// One response builder, shared by every call on this service instance.
        /// </summary>
        private readonly ApiResponse _apiResponse = new();

        public BillingService(PrmsDbContext context, IStripeAppService stripeAppService, IEmailServices emailServices, IJwtToken jwtToken)
        {
            _context = context;
            _stripeAppService = stripeAppService;
            _emailServices = emailServices;
            _jwtToken = jwtToken;
        }

        /// <summary>
        /// Includes Package so callers can read the current plan. FirstAsync throws when no user
        /// has the id, so this never returns null.
        /// </summary>
        private async Task<User> Organization(Guid userId)
        {
            return await _context.Users.Include(x => x.Package).FirstAsync(x => x.Id == userId);
        }

        public async Task<ResponseType> ViewAllPackages(Guid userId)
        {
            // IsCurrent is true for at most one package, the one whose id equals the
            // organisation's PackageId; with no package linked, every entry is false.
            var organization = await Organization(await _context.GetOrganizationId(userId));
            // Only active packages are offered, ordered by Days with the shortest first.
            var packages = await _context.Packages.Where(x => x.IsActive).OrderBy(x => x.Days)
                .Select(x => new { x.Id, x.Name, x.Price, x.Days, x.Description, IsCurrent = x.Id == organization.PackageId })
                .ToListAsync();
            return _apiResponse.response("Packages", packages);
        }

        public async Task<ResponseType> ChoosePlan(SubscribePlanDto subscribePlanDto, Guid userId, CancellationToken token)
        {
            // An inactive package is treated as missing, so a retired plan can't be bought and
            // answers 404.
            var package = await _context.Packages.FirstOrDefaultAsync(x => x.Id == subscribePlanDto.PackageId && x.IsActive, token);
            if (package == null)
            {
                return new ResponseType { StatusCode = 404, Title = "Package not found" };
            }
            var caller = await _context.Users.FindAsync(new object[] { userId }, token);
            StripePayment payment;
            try
            {
                // Customer creation and the charge share one try block. A StripeException from
                // either becomes an error response with its message, and nothing is stored.
                var customer = await _stripeAppService.AddStripeCustomerAsync(
                    new AddStripeCustomer(caller.Email, $"{caller.FirstName} {caller.LastName}", subscribePlanDto.CreditCard), token);
                // Price is in whole currency units and the charge is in cents. A price of 19.99 is
                // charged as 1999, and the cast drops any fraction of a cent.
                payment = await _stripeAppService.AddStripePaymentAsync(
                    new AddStripePayment(customer.CustomerId, caller.Email, package.Name, "usd", (long)(package.Price * 100)), token);
            }
            catch (StripeException e)
            {
                return _apiResponse.errorResponse(e.Message);
            }
            // A charge that returns without being paid also stops here, before the organisation is
            // changed.
            if (!payment.IsPaid)
            {
                return _apiResponse.errorResponse("Payment was not completed");
            }
            // The plan goes to the organisation. The card holder, the customer details and the
            // receipt email come from the calling user.
            var organization = await Organization(await _context.GetOrganizationId(userId));
            var now = DateTime.UtcNow;
            organization.PackageId = package.Id;
            // The expiry counts from now, not from any earlier expiry: a 30-day package ends 30
            // days after this moment, and the Payment's EndDate repeats that value.
            organization.PackageExpiry = now.AddDays(package.Days);
            _context.Payments.Add(new Payment
            {
                UserId = organization.Id, PackageId = package.Id, Amount = package.Price, StripePaymentId = payment.PaymentId,
                IsPaid = true, StartDate = now, EndDate = organization.PackageExpiry.Value
            });
            await _context.SaveChangesAsync(token);
            // The email goes out only after the save has succeeded.
            await _emailServices.SendEmailAsync(caller.Email, "Payment successful", PaymentSuccessTemplate.GetTemplate());
            return _apiResponse.response("Plan subscribed", new { Package = package.Name, organization.PackageExpiry });
        }

        public async Task<ResponseType> BillingHistory(int pageNo, int pageSize)
        {
            var organizationId = await _context.GetOrganizationId(_jwtToken.ExtractUserId());
            var payments = _context.Payments.Where(x => x.UserId == organizationId);
            // Pages are zero-based, newest first: page 2 with size 10 skips 20 payments.
            var items = await payments.OrderByDescending(x => x.CreatedAt).Skip(pageNo * pageSize).Take(pageSize)
                .Select(x => new { x.Id, Package = x.Package.Name, x.Amount, x.IsPaid, x.StripePaymentId, x.StartDate, x.EndDate, x.CreatedAt })
                .ToListAsync();
            // TotalCount counts every payment of the organisation, not just this page.
            return _apiResponse.response("Billing history", new { TotalCount = await payments.CountAsync(), Items = items });
        }

        public async Task<ResponseType> ActiveBilling()
        {
            var organization = await Organization(await _context.GetOrganizationId(_jwtToken.ExtractUserId()));
            // Package is whatever the Include loaded, so it is null when no package is linked.
            return _apiResponse.response("Active package", new { organization.Package, organization.PackageExpiry });
        }
    }
}
