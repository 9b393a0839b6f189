/*
 * Exposes api/report endpoints that let organization and staff users upload a PDF report, avoid a
 * report or cancel that, and download a report's PDF. Each handler reads the caller's user id from
 * the name-identifier claim and passes it to the report service, replying with the status code and
 * body that the service result carries. To download, the code loads the report row and checks it
 * against the caller's organization. It then gets a URL from object storage, fetches the bytes
 * over HTTP, and streams back a re-saved copy of the PDF.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using DataLayer.Dtos.ReportDto;
using DataLayer.Utils;
using DataLayer.Utils.ObjectStorage;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using Syncfusion.Pdf.Parsing;

[Authorize(Roles = "organization,staff")]
[EzPrms.MiddleWares.ApplyAccessMiddleware]
[ApiController]
[Route("api/report")]
public class ReportController : ControllerBase
{
    private readonly IReportService _reporService;
    private readonly IConfiguration _configuration;
    private readonly PrmsDbContext _context;
    private readonly IObjectStorageService _objectStorageService;

    public ReportController(
        IReportService reporService,
        IConfiguration configuration,
        IObjectStorageService objectStorageService,
        PrmsDbContext context
    )
    {
        _reporService = reporService;
        _configuration = configuration;
        _objectStorageService = objectStorageService;
        _context = context;
    }

    /**
    *  --- UPLOAD REPORT ---
    *  this function uploads a police reort and can only receive a pdf file
    */
    [RequestSizeLimit(500 * 1024 * 1024)] // در بایت
    [HttpPost]
    public async Task<object> UploadReport([FromForm] UploadReportDto uploadReportDto)
    {
        // Storage location passed through to the service; the indexer yields null when the key is
        // absent.
        var path = _configuration["FilePaths:PoliceReports"];
        var identity = HttpContext.User.Identity as ClaimsIdentity;
        // Guid.Empty reaches the service when the claim is missing or not a GUID.
        var userId = GetUserIdFromClaimsIdentity(identity);

        //  Check if file is pdf or not
        if (_reporService.IsPdfFile(uploadReportDto.Report) == false)
        {
            // A non-PDF is turned away with 409 before any upload is attempted.
            return StatusCode(
                409,
                new ResponseType { StatusCode = 409, Title = "Please upload a PDF file." }
            );
        }
        var result = await _reporService.UploadReport(uploadReportDto, path, userId);

        return StatusCode(result.StatusCode, result);
    }

    /**
    *  --- AVOID REPORT ---
    *  This function gives organization the ability to avoid a report
    *  considering role.
    */
    [HttpPut("avoid")]
    public async Task<object> Avoid(AvoidReportDto dto)
    {
        var identity = HttpContext.User.Identity as ClaimsIdentity;

        var userId = GetUserIdFromClaimsIdentity(identity);
        var result = await _reporService.Avoid(dto, userId);
        return StatusCode(result.StatusCode, result);
    }

    /*  --- CANCEL AVOIDED REPORT --- 
        this function cancels report avoid process.
        returns status code 200 in case of success.
    */
    [HttpPut("Cancel")]
    public async Task<object> Cancel(Guid ReportId)
    {
        // ReportId has no route segment, so it binds from the query string.
        var result = await _reporService.Cancel(ReportId);
        return StatusCode(result.StatusCode, result);
    }

    /**
        * This method is private and only usable in this controller and gets the UserId
        * from the name identifier claim of the given identity.
    */
    private Guid GetUserIdFromClaimsIdentity(ClaimsIdentity identity)
    {
        // FindFirst gives the first matching claim, or null when there is none.
        var claim = identity.FindFirst(ClaimTypes.NameIdentifier);
        if (claim != null && Guid.TryParse(claim.Value, out Guid userId))
        {
            return userId;
        }

        // Guid.Empty stands for "no usable identifier", so callers get a value and not an
        // exception.
        return Guid.Empty;
    }


    [HttpGet("GetPdf/{reportId}")]
    public async Task<IActionResult> GetPDF(Guid reportId)
    {
        try
        {
            // An empty string means the report is missing or outside the caller's organization,
            // which becomes 404.
            var filePath = await GetFilePath(reportId);
            if (!string.IsNullOrEmpty(filePath))
            {
                using var httpClient = new HttpClient();
                // GetByteArrayAsync throws on a non-success status, and the catch below turns that
                // into 500.
                var pdfBytes = await httpClient.GetByteArrayAsync(filePath);
                PdfLoadedDocument loadedDocument = new PdfLoadedDocument(pdfBytes);
                var modifiedPdfStream = new MemoryStream();
                loadedDocument.Save(modifiedPdfStream);
                // Close(true) releases the loaded document once its bytes are copied into the
                // stream.
                loadedDocument.Close(true);
                // Without rewinding, the response would start reading at the end and send an empty
                // body.
                modifiedPdfStream.Position = 0;
                return File(modifiedPdfStream, "application/pdf", "ModifiedDocument.pdf");
            }
            else
            {
                return NotFound();
            }
        }
        catch (Exception ex)
        {
            // Every failure here, including one rethrown from GetFilePath, gives the same
            // plain-text 500.
            return StatusCode(500, "Internal Server Error");
        }
    }

    private async Task<string> GetFilePath(Guid reportId)
    {
        try
        {
            // FindAsync looks the report up by primary key and returns null when no row exists.
            var target = await _context.Reports.FindAsync(reportId);
            // Only a report of the caller's own organization is served.
            if (target is not null && target.UserId == await _context.GetOrganizationId(GetUserIdFromClaimsIdentity(HttpContext.User.Identity as ClaimsIdentity)))
            {
                // The returned string is used by GetPDF directly as the download URL.
                var url = await _objectStorageService.GetObject(target.FilePath, 30);
                return url;
            }
            return "";
        }
        catch (Exception ex)
        {
            // A bare throw keeps the original stack trace, and GetPDF's handler deals with it.
            throw;
        }
    }
}
