/*
 * Request to subscribe to a package, paying with the card details given. Both fields are required.
 */
using System.ComponentModel.DataAnnotations;
using DataLayer.Models.Stripe;

namespace DataLayer.Dtos.BillingDtos
{
    public class SubscribePlanDto
    {
        [Required]
        public Guid PackageId { get; set; }
        [Required]
        public AddStripeCard CreditCard { get; set; }
    }
}
