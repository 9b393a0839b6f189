/*
 * Lists and edits the membership packages for the admin side. ViewAllPackages returns every
 * package entity, shortest Days first. Updatepackage copies price, days, description and active
 * flag from each DTO onto the tracked package found by Id, then saves them together.
 */
using BusinessLayer.ApiResponses;
using DataLayer.Dtos.AdminDtos.MembershipDto;
using DataLayer.Utils;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace BusinessLayer.Services.AdminServices.AdminMembershipServices
{
    public interface IAdminMembeshipService
    {
        Task<ResponseType> ViewAllPackages();
        Task<ResponseType> Updatepackage(List<UpdatePackageMemeberShipDto> updatePackageMemeberShipDto);
    }

    public class AdminMembeshipService : IAdminMembeshipService
    {
        private readonly PrmsDbContext _context;

        public AdminMembeshipService(PrmsDbContext context)
        {
            _context = context;
        }

        public async Task<ResponseType> ViewAllPackages()
        {
            return new ApiResponse().response("Packages", await _context.Packages.OrderBy(x => x.Days).ToListAsync());
        }

        // Saves nothing unless every package of the list exists.
        public async Task<ResponseType> Updatepackage(List<UpdatePackageMemeberShipDto> updatePackageMemeberShipDto)
        {
            foreach (var dto in updatePackageMemeberShipDto)
            {
                // Duplicate Ids in the list load the same tracked entity, so the later DTO's
                // values win.
                var package = await _context.Packages.FindAsync(dto.Id);
                if (package == null)
                {
                    return new ResponseType { StatusCode = 404, Title = "Package not found", Data = dto.Id };
                }
                package.Price = dto.Price;
                package.Days = dto.Days;
                package.Description = dto.Description;
                package.IsActive = dto.IsActive;
            }
            // All packages are saved at once. An empty list saves nothing and still returns 200.
            await _context.SaveChangesAsync();
            return new ApiResponse().response("Packages updated");
        }
    }
}
