/*
 * Body for completing a new profile; model validation requires only the password.
 */
using System.ComponentModel.DataAnnotations;

namespace DataLayer.Dtos.ProfileDto
{
    public class SetNewProfileDto
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Phone { get; set; }
        [Required]
        public string Password { get; set; }
    }
}
