/*
 * Admin login input: email and password are required, while Otp may be left out.
 */
using System.ComponentModel.DataAnnotations;

namespace DataLayer.Dtos.AdminDtos.AuthDto
{
    public class AdminLoginDto
    {
        [Required]
        public string Email { get; set; }
        [Required]
        public string Password { get; set; }
        public string Otp { get; set; }
    }
}
