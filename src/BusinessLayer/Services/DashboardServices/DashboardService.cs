/*
 * Serves dashboard figures for a user. The stats come straight from the dashboard repository,
 * keyed by the raw user id. The CSV export first resolves the user's organisation and then builds
 * the counts through DashboardData.Load.
 */
using BusinessLayer.ApiResponses;
using DataLayer.Repository.DashboardRepo;
using DataLayer.Utils;
using EzPrms.Models.PrmsPrmsDbContext;

namespace BusinessLayer.Services.DashboardServices
{
    public interface IDashboardService
    {
        Task<ResponseType> DashboardStats(string type, DateTime? from, DateTime? to, Guid userId);
        Task<ResponseType> DownloadFileCountsCsv(string type, DateTime? from, DateTime? to, Guid userId);
    }

    public class DashboardService : IDashboardService
    {
        private readonly PrmsDbContext _context;
        private readonly IDashboardRepository _dashboardRepository;

        public DashboardService(PrmsDbContext context, IDashboardRepository dashboardRepository)
        {
            _context = context;
            _dashboardRepository = dashboardRepository;
        }

        public async Task<ResponseType> DashboardStats(string type, DateTime? from, DateTime? to, Guid userId)
        {
            // Whatever the repository returns is wrapped unchanged as the response data.
            return new ApiResponse().response("Dashboard stats", await _dashboardRepository.GetDashboardStats(type, from, to, userId));
        }

        // Data holds the CSV text of the counts per day.
        public async Task<ResponseType> DownloadFileCountsCsv(string type, DateTime? from, DateTime? to, Guid userId)
        {
            // DashboardData.Load gets the organisation id, not the user id, with false as its last
            // argument. CountsCsv then renders the loaded counts as text.
            var data = await DashboardData.Load(_context, type, from, to, await _context.GetOrganizationId(userId), false);
            return new ApiResponse().response("File counts", data.CountsCsv());
        }
    }
}
