namespace DataLayer.Dtos.PermissionsDto
{
    // The role's permissions become exactly these app services.
    public class UpdatePermissionsDto
    {
        public Guid RoleId { get; set; }
        public List<Guid> AppServiceIds { get; set; } = new();
    }
}
