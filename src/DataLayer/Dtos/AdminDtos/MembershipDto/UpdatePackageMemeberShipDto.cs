/*
 * Carries a package's id together with its new price, length in days, description and active flag.
 */
namespace DataLayer.Dtos.AdminDtos.MembershipDto
{
    public class UpdatePackageMemeberShipDto
    {
        public Guid Id { get; set; }
        public decimal Price { get; set; }
        public int Days { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
    }
}
