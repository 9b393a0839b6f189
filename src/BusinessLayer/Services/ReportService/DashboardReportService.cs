/*
 * Records generated dashboard reports per user and emails the user the links.
 * AddDashboardReportRecord saves a record and keeps it in _added, and SendReportGenerationEmail
 * reads it from there. The two calls must therefore run in that order on the same service
 * instance. Listing, renaming and deleting filter on UserId equal to the caller itself rather than
 * an organization. They answer through ApiResponse on success and a bare 404 ResponseType when no
 * row of the caller matches.
 */
using BusinessLayer.ApiResponses;
using DataLayer.Dtos.AdminDtos.DashboardDto;
using DataLayer.EmailConfigurations;
using DataLayer.EmailTemplatesHTML.UserEmailNotification;
using DataLayer.Enums;
using DataLayer.Utils;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace BusinessLayer.Services.ReportService
{
    public interface IDashboardReportService
    {
        Task AddDashboardReportRecord(string links, List<ReportTypes> reportTypes, List<Guid> organizations, DateTime generatedAt, string name, Guid userId);
        Task<bool> SendReportGenerationEmail(Guid userId, string name, List<string> organizations, List<string> reportTypes, string generatedAt);
        Task<ResponseType> GetAllReports(Guid userId, int pageNo, int pageSize, int filterBy, string searchTerm);
        Task<ResponseType> UpdateReportName(UpdateReportDto updateReportDto, Guid userId);
        Task<ResponseType> DeleteReport(Guid id, Guid userId);
    }

    // The generated dashboard reports of each caller: links, sections and organisations as comma-joined text.
    public class DashboardReportService : IDashboardReportService
    {
        private readonly PrmsDbContext _context;
        private readonly IEmailServices _emailServices;
        /// <summary>
        /// Holds the last record added by this instance. It is null until AddDashboardReportRecord
        /// runs and is overwritten by each later add.
        /// </summary>
        private DashboardReport _added;

        public DashboardReportService(PrmsDbContext context, IEmailServices emailServices)
        {
            _context = context;
            _emailServices = emailServices;
        }

        public async Task AddDashboardReportRecord(string links, List<ReportTypes> reportTypes, List<Guid> organizations, DateTime generatedAt, string name, Guid userId)
        {
            // Both lists are stored as comma-joined text, report types by enum name and
            // organizations by Guid text. Two organizations give "guid1,guid2".
            _added = new DashboardReport
            {
                UserId = userId, Name = name, Links = links, ReportTypes = string.Join(",", reportTypes),
                Organizations = string.Join(",", organizations), GeneratedAt = generatedAt
            };
            _context.DashboardReports.Add(_added);
            await _context.SaveChangesAsync();
        }

        // Mails the caller the links of the record this request added.
        public async Task<bool> SendReportGenerationEmail(Guid userId, string name, List<string> organizations, List<string> reportTypes, string generatedAt)
        {
            var user = await _context.Users.FindAsync(userId);
            // Links is split back on commas and empty pieces are dropped, so a trailing comma adds
            // no blank anchor. Each remaining URL becomes an anchor whose text is the URL itself.
            var links = _added.Links.Split(',').Where(x => x != "").Select(x => $"<a href=\"{x}\">{x}</a>");
            // The organizations line is left out when that list is empty. The sections and
            // organizations shown come from the arguments, not from the stored _added record.
            var body = $"Report {name}, generated {generatedAt}<br/>Sections: {string.Join(", ", reportTypes)}<br/>"
                + (organizations.Count > 0 ? $"Organizations: {string.Join(", ", organizations)}<br/>" : "") + string.Join("<br/>", links);
            await _emailServices.SendEmailAsync(user.Email, "Your report is ready", UserEmailTemplates.ReportReady(body));
            // true is the only value this method returns.
            return true;
        }

        public async Task<ResponseType> GetAllReports(Guid userId, int pageNo, int pageSize, int filterBy, string searchTerm)
        {
            var query = _context.DashboardReports.Where(x => x.UserId == userId);
            if (!string.IsNullOrEmpty(searchTerm))
            {
                query = query.Where(x => x.Name.ToLower().Contains(searchTerm.ToLower()));
            }
            // filterBy 1 sorts oldest first, 2 sorts names A to Z and 3 sorts names Z to A. Any
            // other value, including 0, sorts newest first.
            query = filterBy switch
            {
                1 => query.OrderBy(x => x.GeneratedAt),
                2 => query.OrderBy(x => x.Name),
                3 => query.OrderByDescending(x => x.Name),
                _ => query.OrderByDescending(x => x.GeneratedAt)
            };
            // pageNo is zero-based, so pageNo 1 with pageSize 20 returns rows 21 to 40. The count
            // runs on the ordered but unpaged query, so TotalCount covers every match.
            var items = await query.Skip(pageNo * pageSize).Take(pageSize).ToListAsync();
            return new ApiResponse().response("Reports", new { TotalCount = await query.CountAsync(), Items = items });
        }

        public async Task<ResponseType> UpdateReportName(UpdateReportDto updateReportDto, Guid userId)
        {
            // Matching on both Id and UserId means another user's report answers 404, just as a
            // missing one does.
            var report = await _context.DashboardReports.FirstOrDefaultAsync(x => x.Id == updateReportDto.Id && x.UserId == userId);
            if (report == null)
            {
                return new ResponseType { StatusCode = 404, Title = "Report not found" };
            }
            report.Name = updateReportDto.Name;
            await _context.SaveChangesAsync();
            return new ApiResponse().response("Report name updated", report);
        }

        public async Task<ResponseType> DeleteReport(Guid id, Guid userId)
        {
            var report = await _context.DashboardReports.FirstOrDefaultAsync(x => x.Id == id && x.UserId == userId);
            if (report == null)
            {
                return new ResponseType { StatusCode = 404, Title = "Report not found" };
            }
            _context.DashboardReports.Remove(report);
            await _context.SaveChangesAsync();
            return new ApiResponse().response("Report deleted");
        }
    }
}
