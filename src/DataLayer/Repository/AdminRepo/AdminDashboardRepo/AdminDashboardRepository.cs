/*
 * Admin dashboard queries: the list of organisation accounts to choose from, and the counts of one
 * organisation or all of them over a period. Counting goes through DashboardData with admin set.
 * DashboardStats returns the same counts wrapped in the ApiResponse envelope.
 */
using BusinessLayer.ApiResponses;
using DataLayer.Dtos.AdminDtos.DashboardDto;
using DataLayer.Repository.DashboardRepo;
using DataLayer.Utils;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Repository.AdminRepo.AdminDashboardRepo
{
    public interface IAdminDashboardRepository
    {
        Task<List<OrganizationOptionDto>> GetAllOrganizations();
        Task<ResponseType> DashboardStats(string type, DateTime? from, DateTime? to, Guid? organization);
        Task<AdminDashboardStatsDto> GetDashboardStats(string type, DateTime? from, DateTime? to, Guid? organization);
    }

    public class AdminDashboardRepository : IAdminDashboardRepository
    {
        private readonly PrmsDbContext _context;

        public AdminDashboardRepository(PrmsDbContext context)
        {
            _context = context;
        }

        public async Task<List<OrganizationOptionDto>> GetAllOrganizations()
        {
            // An organisation is any user whose system role is named organization. The label joins
            // first and last name and then trims it, so a missing last name leaves no trailing
            // space.
            return await _context.Users.Where(x => x.userRole.Name == "organization")
                .Select(x => new OrganizationOptionDto { Id = x.Id, Label = (x.FirstName + " " + x.LastName).Trim() }).ToListAsync();
        }

        public async Task<ResponseType> DashboardStats(string type, DateTime? from, DateTime? to, Guid? organization)
        {
            return new ApiResponse().response("Dashboard stats", await GetDashboardStats(type, from, to, organization));
        }

        // The counts of all organisations, or of one, in the period.
        public async Task<AdminDashboardStatsDto> GetDashboardStats(string type, DateTime? from, DateTime? to, Guid? organization)
        {
            // Passing admin as true loads subscribers and payments, which makes Count build an
            // AdminDashboardStatsDto, so this cast holds. With admin false, Count returns the base
            // type and the cast would throw.
            return (AdminDashboardStatsDto)(await DashboardData.Load(_context, type, from, to, organization, true)).Count();
        }
    }
}
