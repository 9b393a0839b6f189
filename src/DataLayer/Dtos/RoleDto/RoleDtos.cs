/*
 * Body for creating a role by name; the app services it may use start as an empty list when none
 * are sent.
 */
using System.ComponentModel.DataAnnotations;

namespace DataLayer.Dtos.RoleDto
{
    public class CreateRoleDto
    {
        [Required]
        public string Name { get; set; }
        public List<Guid> AppServiceIds { get; set; } = new();
    }
}
