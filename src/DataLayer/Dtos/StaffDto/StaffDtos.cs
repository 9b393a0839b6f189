/*
 * Bodies for adding a staff member and for editing one. Adding requires both names and a
 * well-formed email. The edit body carries no validation attributes, and its Status is nullable,
 * so an edit may leave the status out.
 */
using System.ComponentModel.DataAnnotations;
using EzPrms.Configurations;

namespace DataLayer.Dtos.StaffDto
{
    public class AddStaffDto
    {
        [Required]
        public string FirstName { get; set; }
        [Required]
        public string LastName { get; set; }
        [Required, EmailAddress]
        public string Email { get; set; }
        public string Phone { get; set; }
        public Guid RoleId { get; set; }
    }
}

// The controllers reach it from the global namespace.
public class UpdateStaffDto
{
    public Guid Id { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Phone { get; set; }
    public Guid RoleId { get; set; }
    public UserStatuses? Status { get; set; }
}
