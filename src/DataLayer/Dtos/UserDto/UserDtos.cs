/*
 * Request bodies for the account flows: registering, logging in, resending a verification email,
 * requesting a reset, resetting the password with a one-time code, and editing one's own names and
 * phone. Validation attributes mark what each flow must carry, and UpdateUserDto has none.
 */
using System.ComponentModel.DataAnnotations;

namespace DataLayer.Dtos.UserDto
{
    public class RegisterUserDto
    {
        [Required]
        public string FirstName { get; set; }
        [Required]
        public string LastName { get; set; }
        [Required, EmailAddress]
        public string Email { get; set; }
        public string Phone { get; set; }
        [Required]
        public string Password { get; set; }
    }

    public class LoginUserDto
    {
        [Required]
        public string Email { get; set; }
        [Required]
        public string Password { get; set; }
        /// <summary>
        /// Has no Required attribute, so a login request without a one-time code still passes model
        /// validation.
        /// </summary>
        public string Otp { get; set; }
    }

    public class ResendEmailDto
    {
        [Required]
        public string Email { get; set; }
    }

    public class ResetEmailDto
    {
        [Required]
        public string Email { get; set; }
    }

    public class ResetPasswordDto
    {
        [Required]
        public string Email { get; set; }
        [Required]
        public string Otp { get; set; }
        [Required]
        public string NewPassword { get; set; }
    }

    public class UpdateUserDto
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Phone { get; set; }
    }
}
