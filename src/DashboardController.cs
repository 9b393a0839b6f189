/*
 * Serves the dashboard API for organization and staff users: statistics, a CSV download of file
 * counts, CSV and PDF report generation, and listing, renaming and deleting saved reports. Most
 * actions resolve the caller's id, pass it to a dashboard or report service, and answer with that
 * service's own status code and response object. Report generation builds one report entry from
 * the caller's stats, hands it to the CSV and/or PDF generator, then stores a record and sends an
 * email. The caller id comes from the NameIdentifier claim through a private helper, or from the
 * token helper, depending on the action.
 */
using DataLayer.Utils;
using Microsoft.AspNetCore.Mvc;
using BusinessLayer.Services.DashboardServices;
using DataLayer.Repository.DashboardRepo;
using Microsoft.Extensions.Configuration;
using BusinessLayer.Services.ReportService;
using DataLayer.Utils.TokenClaims;
using System.Security.Claims;
using DataLayer.Repository.AdminRepo.AdminDashboardRepo;
using DataLayer.Dtos.AdminDtos.DashboardDto;
using Microsoft.AspNetCore.Authorization;
using DataLayer.Enums;

namespace EzPrms.Controllers
{
    [Authorize(Roles ="organization,staff")]
    [EzPrms.MiddleWares.ApplyAccessMiddleware]
    [ApiController]
    [Route("api/dashboard")]
    public class DashboardController : ControllerBase
    {
        /// <summary>
        /// Stats and downloads take the caller id from the NameIdentifier claim, while saved-report
        /// actions and the report record take it from _jwtToken; both sources are used side by side
        /// in GenerateReport.
        /// </summary>
        private readonly IDashboardService _dashboardService;
        private readonly IDashboardRepository _dashboardRepository;
        private readonly IConfiguration _configuration;
        private readonly PdfReportGenerator _pdfReportGenerator;
        private readonly CsvReportGenerator _csvReportGenerator;
        private readonly IDashboardReportService _dashboardReportService;
        private readonly IJwtToken _jwtToken;
        private readonly IAdminDashboardRepository _adminDashboardRepository;

        public DashboardController(
            IDashboardService dashboardService,
            IDashboardRepository dashboardRepository,
            IConfiguration configuration,
            PdfReportGenerator pdfReportGenerator,
            CsvReportGenerator csvReportGenerator,
            IDashboardReportService dashboardReportService,
            IJwtToken jwtToken,
            IAdminDashboardRepository adminDashboardRepository)
        {
            _dashboardService = dashboardService;
            _dashboardRepository = dashboardRepository;
            _configuration = configuration;
            _pdfReportGenerator = pdfReportGenerator;
            _csvReportGenerator = csvReportGenerator;
            _dashboardReportService = dashboardReportService;
            _jwtToken = jwtToken;
            _adminDashboardRepository = adminDashboardRepository;
        }

        [HttpGet]
        public async Task<object> DashboardStats(string? type = null, DateTime? from = null, DateTime? to = null)
        {

            var identity = HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(identity);

            // A caller whose claim is missing or not a Guid reaches the service as Guid.Empty
            // rather than being rejected here.
            var response = await _dashboardService.DashboardStats(type, from, to, userId);
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet("download-file-counts-csv")]
        public async Task<IActionResult> DownloadFileCountsCsv(string? type = null, DateTime? from = null, DateTime? to = null)
        {
            var identity = HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(identity);
            var response = await _dashboardService.DownloadFileCountsCsv(type, from, to, userId);
            // Only a 200 turns into a file; any other status returns the service response as JSON
            // with that status.
            if (response.StatusCode == 200)
            {
                // The file name is derived from the period type, not from the CSV content, and its
                // dates come from the server's UTC clock.
                var fileName = GenerateFileName(type, from, to);

                var contentDisposition = new System.Net.Mime.ContentDisposition
                {
                    FileName = fileName,
                    Inline = false
                };

                // Convert CSV to byte array
                var csvBytes = System.Text.Encoding.UTF8.GetBytes(response.Data.ToString());
                var stream = new MemoryStream(csvBytes);

                Response.Headers.Add("Content-Disposition", contentDisposition.ToString());
                return File(stream, "text/csv", fileName);
            }
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("GenerateReport")]
        public async Task<IActionResult> GenerateReport(GenerateReportDto req)
        {
            // The list always holds exactly one entry, added below, so FirstOrDefault later never
            // falls back to DateTime.Now.
            var reports = new List<PdfReportGenerator.FirmReport>();
            var firms = await _adminDashboardRepository.GetAllOrganizations();

            var identity = HttpContext.User.Identity as ClaimsIdentity;
            var userId = GetUserIdFromClaimsIdentity(identity);

            var localFirms = new List<object>();
            var baseFileName = $"PRMS_Report_{req.from:MM/dd/yyyy}_{req.to:MM/dd/yyyy}";
            int counter = 0;
            var csvLink = "";
            var pdfLink = "";
            var dashboardDataSaved = false;

            // Stats are fetched for the caller over the exact from-to range by passing the
            // "custom" period type.
            var globalStats = await _dashboardRepository.GetDashboardStats("custom", req.from, req.to, userId);
            reports.Add(new PdfReportGenerator.FirmReport
            {
                GlobalDashboardDto = globalStats,
                FirmName = firms.Where(o => o.Id == userId).Select(o => o.Label).FirstOrDefault() ?? ""
            });

            // The configured reports folder is created if it is missing, before either generator
            // runs.
            if (!Directory.Exists(_configuration["DashboardReportsPath"]))
            {
                Directory.CreateDirectory(_configuration["DashboardReportsPath"] ?? "");
            }

            // PDF or CSV Generator Logic
            if (req.format.ToLower().Contains("csv"))
            {
                reports.ForEach(r => {
                    r.Title = baseFileName + ".csv";
                    try
                    {
                        // Windows and other platforms name the Eastern zone with different ids, so
                        // the id is picked per OS; when the zone is not found the time stays in
                        // UTC.
                        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(
                            System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                                System.Runtime.InteropServices.OSPlatform.Windows)
                            ? "Eastern Standard Time"
                            : "America/New_York"
                        );
                        r.GeneratedAt = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone);
                    }
                    catch (TimeZoneNotFoundException)
                    {
                        r.GeneratedAt = DateTime.UtcNow;
                    }
                });

                // A failed generation or upload throws, so no entry is listed without its link.
                csvLink = await _csvReportGenerator.GenerateAndUploadCsvReport(reports, "", req.reportTypes, baseFileName + ".csv", true);

                localFirms.Add(new { name = baseFileName, link = csvLink, format = "csv" });

                counter++;
            }
            if (req.format.ToLower().Contains("pdf"))
            {
                // Title and time are set again for the PDF pass, overwriting the CSV values, so
                // with both formats the stored generation time is the PDF one.
                reports.ForEach(r => {
                    r.Title = baseFileName + ".pdf";
                    try
                    {
                        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(
                            System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                                System.Runtime.InteropServices.OSPlatform.Windows)
                            ? "Eastern Standard Time"
                            : "America/New_York"
                        );
                        r.GeneratedAt = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone);
                    }
                    catch (TimeZoneNotFoundException)
                    {
                        r.GeneratedAt = DateTime.UtcNow;
                    }
                });

                pdfLink = await _pdfReportGenerator.GenerateAndUploadPdfReport(reports, "", req.reportTypes, baseFileName + ".pdf", true);

                localFirms.Add(new { name = baseFileName, link = pdfLink, format = "pdf" });

                counter++;
            }
            try
            {
                var userIdAdmin = _jwtToken.ExtractUserId();
                // The stored link text joins both links with a comma, leaving an empty side for a
                // format that was not produced, such as "link," for CSV only.
                await _dashboardReportService.AddDashboardReportRecord(
                    $"{csvLink},{pdfLink}",
                    req.reportTypes,
                    req.organizations,
                    reports.FirstOrDefault()?.GeneratedAt ?? DateTime.Now,
                    baseFileName,
                    userIdAdmin);

                // Only organizations whose Id appears in req.organizations are named in the email,
                // by their labels.
                var orgs = firms.Where(o => req.organizations.Contains(o.Id))
                                .Select(o => o.Label)
                                .ToList();

                var firstReport = reports.FirstOrDefault();
                var generatedAtStr =
                    firstReport?.GeneratedAt.ToString("MM/dd/yyyy, hh:mm tt")
                    ?? DateTime.Now.ToString();

                var reportTypesStr = req.reportTypes
                    .Select(r => r.ToString())
                    .ToList();

                // The email result becomes dashboardDataSaved; an exception anywhere in this block
                // is swallowed and leaves it false without changing the 200 answer.
                dashboardDataSaved = await _dashboardReportService
                    .SendReportGenerationEmail(
                        userIdAdmin,
                        baseFileName,
                        orgs,
                        reportTypesStr,
                        generatedAtStr
                    );
            }
            catch (Exception)
            {
            }                
            // counter counts matched formats; a failed upload has already thrown above.
            if (counter > 0)
            {
                // Data lists one entry per produced format, each with the base name, its link and
                // its format.
                return Ok(new
                {
                    statusCode = 200,
                    title = "Reports generated successfully!",
                    baseFileName = baseFileName,
                    Data = localFirms,
                    dashboardDataSaved = dashboardDataSaved
                });
            }
            else
            {
                return BadRequest("Invalid format specified");
            }
        }

        [HttpGet("GetReports")]
        public async Task<object> GetAllReports(int pageNo = 0, int pageSize = 10,int filterBy = 0, string searchTerm = "")
        {
            // Listing is scoped to the id from the token; pageNo starts at 0 and pageSize defaults
            // to 10, and both are passed on unchanged.
            var userId = _jwtToken.ExtractUserId();
            var res = await _dashboardReportService.GetAllReports(userId, pageNo, pageSize, filterBy, searchTerm);
            return StatusCode(res.StatusCode, res);
        }

        [HttpPut("UpdateReportName")]
        public async Task<IActionResult> UpdateReportName(UpdateReportDto updateReportDto)
        {
            var userId = _jwtToken.ExtractUserId();
            // The caller id goes along with the DTO so the service can scope the rename to that
            // caller.
            var res = await _dashboardReportService.UpdateReportName(updateReportDto,userId);
            return StatusCode(res.StatusCode, res);
        }

        [HttpDelete("DeleteReport/{id}")]
        public async Task<IActionResult> DeleteReport([FromRoute] Guid id)
        {
            var userId = _jwtToken.ExtractUserId();
            var res = await _dashboardReportService.DeleteReport(id, userId);
            return StatusCode(res.StatusCode, res);
        }

        /// <summary>
        /// Builds the CSV download name from the period type using UTC dates; an unknown or null
        /// type falls to the default case, which uses from and to only when both are set, else
        /// "Analytics.csv".
        /// </summary>
        private string GenerateFileName(string? type, DateTime? from, DateTime? to)
        {
            // Default filename
            var fileName = "Analytics.csv";
            var now = DateTime.UtcNow;

            // Check type and generate appropriate filename
            switch (type?.ToLower())
            {
                case "daily":
                    // Today's date
                    fileName = $"{now:yyyy-MM-dd}-Analytics.csv";
                    break;

                case "yesterday":
                    // Yesterday's date
                    fileName = $"{now.AddDays(-1):yyyy-MM-dd}-Analytics.csv";
                    break;

                case "weekly":
                    // Current week (Sunday to Saturday)
                    var startOfWeek = now.AddDays(-(int)now.DayOfWeek);
                    var endOfWeek = startOfWeek.AddDays(6);
                    fileName = $"{startOfWeek:yyyy-MM-dd}_{endOfWeek:yyyy-MM-dd}-Analytics.csv";
                    break;

                case "lastweek":
                    // Previous week (Sunday to Saturday)
                    var prevWeekStart = now.AddDays(-(int)now.DayOfWeek - 7);
                    var prevWeekEnd = prevWeekStart.AddDays(6);
                    fileName = $"{prevWeekStart:yyyy-MM-dd}_{prevWeekEnd:yyyy-MM-dd}-Analytics.csv";
                    break;

                case "monthly":
                    // Current month (first day to last day)
                    var startOfMonth = new DateTime(now.Year, now.Month, 1);
                    // Adding one month to the first day and stepping back a day gives the last
                    // day, e.g. day 30 for a 30-day month.
                    var endOfMonth = startOfMonth.AddMonths(1).AddDays(-1);
                    fileName = $"{startOfMonth:yyyy-MM-dd}_{endOfMonth:yyyy-MM-dd}-Analytics.csv";
                    break;

                case "lastmonth":
                    // Previous month (first day to last day)
                    var prevMonthStart = new DateTime(now.Year, now.Month, 1).AddMonths(-1);
                    var prevMonthEnd = prevMonthStart.AddMonths(1).AddDays(-1);
                    fileName = $"{prevMonthStart:yyyy-MM-dd}_{prevMonthEnd:yyyy-MM-dd}-Analytics.csv";
                    break;

                default:
                    // For custom date range, use the provided from and to dates
                    if (from.HasValue && to.HasValue)
                    {
                        fileName = $"{from.Value:yyyy-MM-dd}_{to.Value:yyyy-MM-dd}-Analytics.csv";
                    }
                    break;
            }

            return fileName;
        }
        private Guid GetUserIdFromClaimsIdentity(ClaimsIdentity identity)
        {
            // Expects a non-null identity; returns Guid.Empty when the claim is absent or its
            // value does not parse as a Guid.
            var userIdClaim = identity.FindFirst(ClaimTypes.NameIdentifier);
            if (userIdClaim != null && Guid.TryParse(userIdClaim.Value, out Guid userId))
            {
                return userId;
            }

            return Guid.Empty;
        }
    }
}
