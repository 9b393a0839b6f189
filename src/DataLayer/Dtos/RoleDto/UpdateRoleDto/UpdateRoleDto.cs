/*
 * Body for renaming a role given by its id; model validation requires the name.
 */
using System.ComponentModel.DataAnnotations;

namespace DataLayer.Dtos.RoleDto.UpdateRoleDto
{
    public class UpdateRoleDto
    {
        public Guid Id { get; set; }
        [Required]
        public string Name { get; set; }
    }
}
