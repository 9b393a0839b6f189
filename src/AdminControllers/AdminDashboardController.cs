/*
 * Serves the admin dashboard API for the admin and adminstaff roles: live statistics, a CSV
 * download of file counts, multi-organization report generation, and listing, renaming and
 * deleting the saved reports. Most actions pass their arguments to an injected repository or
 * service and return that result's StatusCode as the HTTP status, with the whole result as the
 * body. GenerateReport is the exception: it collects one stats entry per requested organization,
 * stamps titles and an Eastern-time timestamp, hands the list to the CSV and/or PDF generator to
 * get download URLs, then saves a report record and sends an email. Saved-report actions are
 * scoped by the user id taken from the caller's JWT.
 */
using BusinessLayer.Services.AdminServices.AdminDashboardServices;
using BusinessLayer.Services.ReportService;
using DataLayer.Dtos.AdminDtos.DashboardDto;
using DataLayer.Repository.AdminRepo.AdminDashboardRepo;
using DataLayer.Utils;
using DataLayer.Utils.TokenClaims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Net.Mime;
using System.Runtime.InteropServices;
using System.Text;

namespace EzPrms.Controllers.AdminControllers
{
    [Authorize(Roles = "admin,adminstaff")]
    [EzPrms.MiddleWares.ApplyAccessMiddleware]
    [ApiController]
    [Route("api/admin/dashboard")]
    public class AdminDashboardController : ControllerBase
    {
        private readonly IAdminDashboardRepository _adminDashboardRepository;
        private readonly IAdminDashboardService _adminDashboardService;
        private readonly IConfiguration _configuration;
        private readonly PdfReportGenerator _pdfReportGenerator;
        private readonly CsvReportGenerator _csvReportGenerator;
        private readonly IJwtToken _jwtToken;
        private readonly IDashboardReportService _dashboardReportService;


        public AdminDashboardController(IAdminDashboardRepository adminDashboardRepository, IAdminDashboardService adminDashboardService, IConfiguration configuration, PdfReportGenerator pdfReportGenerator, CsvReportGenerator csvReportGenerator, IJwtToken jwtToken, IDashboardReportService dashboardReportService)
        {
            _adminDashboardRepository = adminDashboardRepository;
            _adminDashboardService = adminDashboardService;
            _configuration = configuration;
            _pdfReportGenerator = pdfReportGenerator;
            _csvReportGenerator = csvReportGenerator;
            _jwtToken = jwtToken;
            _dashboardReportService = dashboardReportService;
        }


        [HttpGet]
        public async Task<object> DashboardStats(string? type = null, DateTime? from = null, DateTime? to = null, Guid? organization = null)
        {
            // Filters go through untouched, so an unknown type or a missing from/to is left for
            // the repository to handle.
            var result = await _adminDashboardRepository.DashboardStats(type, from, to, organization);
            return StatusCode(result.StatusCode, result);
        }

        [HttpGet("download-file-counts-csv")]
        public async Task<IActionResult> DownloadFileCountsCsv(string? type = null, DateTime? from = null, DateTime? to = null, Guid? organizationId = null)
        {
            // Only a 200 result is turned into a file; any other result is returned as a JSON body
            // with its own status code.
            var result = await _adminDashboardService.DownloadFileCountsCsv(type, from, to, organizationId);
            if (result.StatusCode == StatusCodes.Status200OK)
            {
                var fileName = GenerateFileName(type, from, to);

                // Inline = false gives an "attachment" disposition, so browsers save the file
                // instead of showing it.
                var contentDisposition = new ContentDisposition
                {
                    FileName = fileName,
                    Inline = false  // Forces download
                };
                // On success, Data's string form is the CSV text; it is UTF-8 encoded and served
                // from memory.
                var csvString = result.Data.ToString();
                var bytes = Encoding.UTF8.GetBytes(csvString);
                var stream = new MemoryStream(bytes);
                Response.Headers.Add("Content-Disposition", contentDisposition.ToString());
                return File(stream, "text/csv", fileName);
            }
            return StatusCode(result.StatusCode, result);
        }

        /// <summary>
        /// Builds the download name from the same period keywords the stats query accepts, with all
        /// dates taken from the current UTC time.
        /// </summary>
        private string GenerateFileName(string? type, DateTime? from, DateTime? to)
        {
            var fileName = "Analytics.csv";
            var now = DateTime.UtcNow;

            // ToLower makes the keyword case-insensitive; a null type falls to the default branch.
            switch (type?.ToLower())
            {
                case "daily":
                    fileName = $"{now:yyyy-MM-dd}-Analytics.csv";
                    break;

                case "yesterday":
                    var yesterday = now.AddDays(-1);
                    fileName = $"{yesterday:yyyy-MM-dd}-Analytics.csv";
                    break;

                case "weekly":
                    // DayOfWeek counts from Sunday = 0, so on a Wednesday (3) this steps back 3
                    // days to that week's Sunday, and weekEnd is 6 days later, the Saturday.
                    var weekStart = now.AddDays(-(int)now.DayOfWeek); // Sunday
                    var weekEnd = weekStart.AddDays(6);               // Saturday
                    fileName = $"{weekStart:yyyy-MM-dd}_{weekEnd:yyyy-MM-dd}-Analytics.csv";
                    break;

                case "lastweek":
                    // Adding 7 to the offset lands on the Sunday before the current week's Sunday;
                    // on a Wednesday it steps back 10 days.
                    var lastWeekStart = now.AddDays(-(int)now.DayOfWeek - 7);
                    var lastWeekEnd = lastWeekStart.AddDays(6);
                    fileName = $"{lastWeekStart:yyyy-MM-dd}_{lastWeekEnd:yyyy-MM-dd}-Analytics.csv";
                    break;

                case "monthly":
                    var monthStart = new DateTime(now.Year, now.Month, 1);
                    // One month after the 1st, minus a day, is this month's last day, e.g. the
                    // 30th in a 30-day month.
                    var monthEnd = monthStart.AddMonths(1).AddDays(-1);
                    fileName = $"{monthStart:yyyy-MM-dd}_{monthEnd:yyyy-MM-dd}-Analytics.csv";
                    break;

                case "lastmonth":
                    // The 1st of the current month minus one month; its end is then the day before
                    // the current month's 1st.
                    var lastMonthStart = new DateTime(now.Year, now.Month, 1).AddMonths(-1);
                    var lastMonthEnd = lastMonthStart.AddMonths(1).AddDays(-1);
                    fileName = $"{lastMonthStart:yyyy-MM-dd}_{lastMonthEnd:yyyy-MM-dd}-Analytics.csv";
                    break;

                default:
                    // A custom range is named only when both ends are given; otherwise the plain
                    // "Analytics.csv" name is kept.
                    if (from.HasValue && to.HasValue)
                    {
                        fileName = $"{from.Value:yyyy-MM-dd}_{to.Value:yyyy-MM-dd}-Analytics.csv";
                    }
                    break;
            }

            return fileName;
        }



        [HttpPost("GenerateReport")]
        public async Task<IActionResult> GenerateReport(GenerateReportDto req)
        {
            try
            {
                // This base name is reused for both file titles, the saved record and the email.
                var baseFileName = $"PRMS_Report_{req.from:MM/dd/yyyy}_{req.to:MM/dd/yyyy}";
                var firmReports = new List<PdfReportGenerator.FirmReport>();

                // Organizations are loaded once so each firm's label can be looked up; an id with
                // no match gets an empty firm name.
                var allFirms = await _adminDashboardRepository.GetAllOrganizations();
                foreach (var item in req.organizations)
                {
                    // Stats are fetched with type "custom" over the requested range, one
                    // FirmReport per requested id, in request order, so a repeated id gives a
                    // repeated entry.
                    var viewDashboardStats = await _adminDashboardRepository.GetDashboardStats("custom", req.from, req.to, item);
                    firmReports.Add(new PdfReportGenerator.FirmReport
                    {
                        ViewDashboardStats = viewDashboardStats,
                        FirmName = allFirms.Where(o => o.Id == item).Select(o => o.Label).FirstOrDefault() ?? ""
                    });
                }

                // Makes sure the configured reports folder exists before any generator runs.
                if (!Directory.Exists(_configuration["DashboardReportsPath"]))
                {
                    Directory.CreateDirectory(_configuration["DashboardReportsPath"] ?? "");
                }

                // Both URLs start empty, so when only one format is made the saved record's joined
                // value has an empty side, e.g. "csvUrl,".
                string csvSignedUrl = "", pdfSignedUrl = "";
                var filesList = new List<object>();
                int generatedCount = 0;

                // Matching is a case-insensitive substring test, so a format such as "csv,pdf"
                // produces both files.
                if (req.format.ToLower().Contains("csv"))
                {
                    firmReports.ForEach(r =>
                    {
                        r.Title = baseFileName + ".csv";

                        try
                        {
                            // Windows and other platforms name the same zone differently. If
                            // neither name is found, GeneratedAt stays in UTC.
                            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(
                                RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Eastern Standard Time" : "America/New_York");
                            r.GeneratedAt = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone);
                        }
                        catch (TimeZoneNotFoundException)
                        {
                            r.GeneratedAt = DateTime.UtcNow; // fallback
                        }
                    });


                    // A generator failure throws, so no file is listed without its URL.
                    csvSignedUrl = await _csvReportGenerator.GenerateAndUploadCsvReport(
                        firmReports, "", req.reportTypes, baseFileName + ".csv", false);

                    // Each produced file adds one response entry, and generatedCount counts the
                    // formats actually produced.
                    filesList.Add(new
                    {
                        baseFileName = baseFileName,
                        downloadUrl = csvSignedUrl,
                        type = "csv"
                    });
                    generatedCount++;
                }

                // PDF
                if (req.format.ToLower().Contains("pdf"))
                {

                    // This pass overwrites Title and GeneratedAt on the same FirmReport objects
                    // used for CSV. When both formats are made, the record and email below
                    // therefore see the PDF title and the later timestamp.
                    firmReports.ForEach(r =>
                    {
                        r.Title = baseFileName + ".pdf";

                        try
                        {
                            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(
                                RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Eastern Standard Time" : "America/New_York");
                            r.GeneratedAt = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone);
                        }
                        catch (TimeZoneNotFoundException)
                        {
                            r.GeneratedAt = DateTime.UtcNow; // fallback
                        }
                    });


                    pdfSignedUrl = await _pdfReportGenerator.GenerateAndUploadPdfReport(
                        firmReports, "", req.reportTypes, baseFileName + ".pdf", false);

                    filesList.Add(new
                    {
                        baseFileName = baseFileName,
                        downloadUrl = pdfSignedUrl,
                        type = "pdf"
                    });

                    generatedCount++;

                }


                //Save Report data in DataBase
                bool isEmailSent = false;
                // Failures while saving the record or sending the email are caught and ignored:
                // isEmailSent stays false and the files already generated are still returned.
                try
                {
                    var userId = _jwtToken.ExtractUserId();
                    // With no organizations requested, the first firm is missing and the server's
                    // local time is used instead.
                    await _dashboardReportService.AddDashboardReportRecord(csvSignedUrl + "," + pdfSignedUrl, req.reportTypes,req.organizations,
                        firmReports.FirstOrDefault()?.GeneratedAt ?? DateTime.Now, baseFileName, userId);
                   
                    
                    var organizationNames = allFirms.Where(o => req.organizations.Contains(o.Id)).Select(o => o.Label).ToList();
                    // Gives a 12-hour time with AM/PM, e.g. "hh:mm tt" renders 2:05 in the
                    // afternoon as "02:05 PM".
                    var generatedDateTime = firmReports.FirstOrDefault()?.GeneratedAt.ToString("MM/dd/yyyy, hh:mm tt") ?? DateTime.Now.ToString(); // Use appropriate generated time
                    var reportTypes = req.reportTypes.Select(r => r.ToString()).ToList();

                    isEmailSent = await _dashboardReportService.SendReportGenerationEmail(
                        userId,
                        baseFileName,
                        organizationNames,
                        reportTypes,
                        generatedDateTime
                    );
                }
                catch(Exception ex) { }

                // This check runs after the record save and email have been attempted. When no
                // format matched, the caller still gets a 400.
                if (generatedCount > 0)
                {
                   
                    return Ok(new
                    {
                        status = 200,
                        message = "Reports generated successfully!",
                        baseFileName = baseFileName,
                        files = filesList,
                        isEmailSent = isEmailSent,
                    });
                }
                else
                {
                    return BadRequest("Invalid format specified");
                }
            }
            catch (Exception ex)
            {
                // A bare throw rethrows with the original stack trace for the pipeline to handle.
                throw;
            }

        }

        [HttpGet("GetReports")]
        public async Task<object> GetAllReports(int pageNo = 0,int pageSize = 10,int filterBy = 0,string searchTerm = "")
        {
            // Listing is limited to reports of the user in the token. Paging starts at page 0 with
            // 10 items by default.
            var userId = _jwtToken.ExtractUserId();
            var result = await _dashboardReportService.GetAllReports(userId,pageNo,pageSize,filterBy,searchTerm);
            return StatusCode(result.StatusCode, result);
        }
        [HttpPut("UpdateReportName")]
        public async Task<IActionResult> UpdateReportName(UpdateReportDto updateReportDto)
        {
            var userId = _jwtToken.ExtractUserId();
            // The user id is passed along so the service can restrict renaming to that user's
            // reports.
            var result = await _dashboardReportService.UpdateReportName(updateReportDto,userId);
            return StatusCode(result.StatusCode, result);
        }
        [HttpDelete("DeleteReport")]
        public async Task<IActionResult> DeleteReport([FromQuery] Guid id)
        {
            // The report id comes from the query string, and the caller's user id goes with it to
            // the service.
            var userId = _jwtToken.ExtractUserId();
            var result = await _dashboardReportService.DeleteReport(id,userId);
            return StatusCode(result.StatusCode, result);
        }


    }
}
