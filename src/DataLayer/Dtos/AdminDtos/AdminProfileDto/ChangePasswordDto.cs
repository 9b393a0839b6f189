/*
 * Holds the old and new passwords for a password change, both required by validation.
 */
using System.ComponentModel.DataAnnotations;

namespace DataLayer.Dtos.AdminDtos.AdminProfileDto
{
    public class ChangePasswordDto
    {
        [Required]
        public string OldPassword { get; set; }
        [Required]
        public string NewPassword { get; set; }
    }
}
