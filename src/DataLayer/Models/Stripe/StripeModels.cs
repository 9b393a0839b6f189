/*
 * Immutable records that carry card, customer and payment data to and from the Stripe calls.
 * Because they are records, two instances with the same values compare as equal.
 */
namespace DataLayer.Models.Stripe
{
    public record AddStripeCard(string Name, string CardNumber, string ExpirationYear, string ExpirationMonth, string Cvc);

    public record AddStripeCustomer(string Email, string Name, AddStripeCard CreditCard);

    public record StripeCustomer(string Name, string Email, string CustomerId);

    public record AddStripePayment(string CustomerId, string ReceiptEmail, string Description, string Currency, long Amount);

    public record StripePayment(string CustomerId, string ReceiptEmail, string Description, string Currency, long Amount, string PaymentId, bool IsPaid);
}
