/*
 * Builds the admin dashboard's file-count export. DashboardData.Load reads the data for the given
 * type, the optional date range and the optional organization. CountsCsv turns that data into
 * text, which is returned in a 200 response.
 */
using BusinessLayer.ApiResponses;
using DataLayer.Repository.DashboardRepo;
using DataLayer.Utils;
using EzPrms.Models.PrmsPrmsDbContext;

namespace BusinessLayer.Services.AdminServices.AdminDashboardServices
{
    public interface IAdminDashboardService
    {
        Task<ResponseType> DownloadFileCountsCsv(string type, DateTime? from, DateTime? to, Guid? organizationId);
    }

    public class AdminDashboardService : IAdminDashboardService
    {
        private readonly PrmsDbContext _context;

        public AdminDashboardService(PrmsDbContext context)
        {
            _context = context;
        }

        // Data holds the CSV text of the counts per day, of all organisations or of one.
        public async Task<ResponseType> DownloadFileCountsCsv(string type, DateTime? from, DateTime? to, Guid? organizationId)
        {
            // Every filter is passed through unchanged, nulls included.
            var data = await DashboardData.Load(_context, type, from, to, organizationId, true);
            return new ApiResponse().response("File counts", data.CountsCsv());
        }
    }
}
