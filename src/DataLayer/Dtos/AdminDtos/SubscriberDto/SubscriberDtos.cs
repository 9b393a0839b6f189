/*
 * Input for adding and updating a subscriber. Both names are required in each case. Email is asked
 * for only when adding, and there it must also look like an address. Phone is optional.
 */
using System.ComponentModel.DataAnnotations;

namespace DataLayer.Dtos.AdminDtos.SubscriberDto
{
    public class AddSubscriberDto
    {
        [Required]
        public string FirstName { get; set; }
        [Required]
        public string LastName { get; set; }
        [Required, EmailAddress]
        public string Email { get; set; }
        public string Phone { get; set; }
    }

    public class UpdateSubscriberDto
    {
        [Required]
        public string FirstName { get; set; }
        [Required]
        public string LastName { get; set; }
        public string Phone { get; set; }
    }
}
