/*
 * Holds the publishable and secret keys sent when Stripe settings are saved. Both are required.
 */
using System.ComponentModel.DataAnnotations;

namespace DataLayer.Dtos.AdminDtos.AdminStripeDto
{
    public class StripeSettingsDto
    {
        [Required]
        public string PublishableKey { get; set; }
        [Required]
        public string SecretKey { get; set; }
    }
}
