/*
 * Dashboard counts for the organisation side. The caller's user id is first mapped to its owning
 * organisation, so staff members see their organisation's figures.
 */
using DataLayer.Dtos.AdminDtos.DashboardDto;
using DataLayer.Utils;
using EzPrms.Models.PrmsPrmsDbContext;

namespace DataLayer.Repository.DashboardRepo
{
    public interface IDashboardRepository
    {
        Task<DashboardStatsDto> GetDashboardStats(string type, DateTime? from, DateTime? to, Guid userId);
    }

    public class DashboardRepository : IDashboardRepository
    {
        private readonly PrmsDbContext _context;

        public DashboardRepository(PrmsDbContext context)
        {
            _context = context;
        }

        // The counts of the caller's organisation in the period.
        public async Task<DashboardStatsDto> GetDashboardStats(string type, DateTime? from, DateTime? to, Guid userId)
        {
            // GetOrganizationId always returns an id, so the organisation filter always applies.
            // Passing admin as false leaves payments unloaded, and Count then returns a plain
            // DashboardStatsDto.
            return (await DashboardData.Load(_context, type, from, to, await _context.GetOrganizationId(userId), false)).Count();
        }
    }
}
