/*
 * Wraps two Stripe calls: turning card details into a customer, and charging a customer. The
 * client is built once per instance with the key chosen in the constructor. Both methods pass the
 * caller's cancellation token through and map Stripe's result into the application's own
 * StripeCustomer or StripePayment record.
 */
using DataLayer.Models.Stripe;
using EzPrms.Models.PrmsPrmsDbContext;
using Stripe;

namespace DataLayer.Contracts
{
    public interface IStripeAppService
    {
        Task<StripeCustomer> AddStripeCustomerAsync(AddStripeCustomer customer, CancellationToken ct);
        Task<StripePayment> AddStripePaymentAsync(AddStripePayment payment, CancellationToken ct);
    }

    public class StripeAppService : IStripeAppService
    {
        private readonly StripeClient _client;

        // The secret key is the stored Stripe setting's when there is one, else the configured one.
        public StripeAppService(PrmsDbContext context, IConfiguration configuration)
        {
            // The stored setting is read once, synchronously, when the service is built. A stored
            // key changed later only reaches instances built after the change.
            var key = context.StripeSettings.Select(x => x.SecretKey).FirstOrDefault() ?? configuration["Stripe:SecretKey"];
            _client = new StripeClient(key, apiBase: configuration["Stripe:ApiBase"]);
        }

        public async Task<StripeCustomer> AddStripeCustomerAsync(AddStripeCustomer customer, CancellationToken ct)
        {
            // The card is first exchanged for a token. The customer is then created with that
            // token as its payment source, so the card fields go only to the token call.
            var token = await new TokenService(_client).CreateAsync(new TokenCreateOptions
            {
                Card = new TokenCardOptions
                {
                    Name = customer.CreditCard.Name,
                    Number = customer.CreditCard.CardNumber,
                    ExpYear = customer.CreditCard.ExpirationYear,
                    ExpMonth = customer.CreditCard.ExpirationMonth,
                    Cvc = customer.CreditCard.Cvc
                }
            }, null, ct);
            var created = await new CustomerService(_client).CreateAsync(new CustomerCreateOptions
            {
                Email = customer.Email,
                Name = customer.Name,
                Source = token.Id
            }, null, ct);
            return new StripeCustomer(created.Name, created.Email, created.Id);
        }

        public async Task<StripePayment> AddStripePaymentAsync(AddStripePayment payment, CancellationToken ct)
        {
            // Amount is passed on unchanged, and Stripe reads it in the currency's smallest unit.
            var charge = await new ChargeService(_client).CreateAsync(new ChargeCreateOptions
            {
                Customer = payment.CustomerId,
                ReceiptEmail = payment.ReceiptEmail,
                Description = payment.Description,
                Currency = payment.Currency,
                Amount = payment.Amount
            }, null, ct);
            // Paid is carried over so callers can tell whether the charge succeeded.
            return new StripePayment(charge.CustomerId, charge.ReceiptEmail, charge.Description, charge.Currency, charge.Amount, charge.Id, charge.Paid);
        }
    }
}
