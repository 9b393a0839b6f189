/*
 * Serves finalized documents under api/finalized-documents: paged listings for the caller, single
 * and bulk downloads, and a CSV export of a report's data. The listing actions read the caller's
 * id from the NameIdentifier claim, while the download and export actions take only ids and a
 * type. Every action except the export returns the service result's StatusCode and body unchanged.
 * The export turns a 200 result into a downloadable file instead.
 */
using System;
using System.IO;
using System.Net.Mime;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using BusinessLayer.Services.FinalizedDocumentsServices;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;


namespace EzPrms.Controllers;

[Authorize(Roles = "organization,staff")]
[EzPrms.MiddleWares.ApplyAccessMiddleware]
[ApiController]
[Route("api/finalized-documents")]
public class FinalizedDocumentsController : ControllerBase
{
    private readonly IFinalizedDocumentsService _finalizedDocumentsService;

    public FinalizedDocumentsController(IFinalizedDocumentsService finalizedDocumentsService)
    {
        _finalizedDocumentsService = finalizedDocumentsService;
    }


    [HttpGet]
    public async Task<object> GetAllFinalizedDocuments(int pageNo = 0, int pageSize = 5, string fileName = null, DateTime? finalizedDate = null, string templateName = null)
    {
        var identity = HttpContext.User.Identity as ClaimsIdentity;
        Guid userId = GetUserIdFromClaimsIdentity(identity);

        var result = await _finalizedDocumentsService.GetAllFinalizedDocuments(userId, pageNo, pageSize, fileName, finalizedDate, templateName);

        return StatusCode(result.StatusCode, result);
    }

    /// <summary>
    /// A missing NameIdentifier claim, or a value that does not parse as a GUID, gives Guid.Empty
    /// instead of an error.
    /// </summary>
    private Guid GetUserIdFromClaimsIdentity(ClaimsIdentity identity)
    {
        Guid Id;
        var userIdClaim = identity.FindFirst(ClaimTypes.NameIdentifier);
        if (userIdClaim != null && Guid.TryParse(userIdClaim.Value, out Id))
        {
            return Id;
        }
        else
        {
            return Guid.Empty;
        }
    }


    [HttpGet("download/{caseId}")]
    public async Task<object> DownloadSingleFile([FromRoute] Guid caseId, string type = null)
    {
        var result = await _finalizedDocumentsService.DownlaodSingleFile(caseId, type);

        return StatusCode(result.StatusCode, result);
    }

    [HttpGet("download-bulk/{reportId}")]
    public async Task<object> DownloadBulkDocuments([FromRoute] Guid reportId, string type)
    {

        var result = await _finalizedDocumentsService.DownloadBulkDocuments(reportId, type);
        return StatusCode(result.StatusCode, result);
    }

    // get the file name from a url
    private string GetFileNameFromUrl(string url)
    {
        return Path.GetFileName(url);
    }

    // get all the individual finalized documents in organization
    [HttpGet("individual-documents")]
    public async Task<object> GetAllFinalizedIndividualDocuments(int pageNo = 0, int pageSize = 5, string fileName = null)
    {
        var identity = HttpContext.User.Identity as ClaimsIdentity;
        Guid userId = GetUserIdFromClaimsIdentity(identity);

        var result = await _finalizedDocumentsService.GetAllFinalizedIndividualDocuments(userId, pageNo, pageSize, fileName);

        return StatusCode(result.StatusCode, result);
    }

    // export excell data
    [HttpGet("export-excell-data/{reportId}")]
    public async Task<IActionResult> ExportExcellData([FromRoute] Guid reportId)
    {
        // Only a 200 result becomes a file. Any other status falls through to the same JSON
        // response that the other actions return.
        var result = await _finalizedDocumentsService.ExportExcellData(reportId);

        if (result.StatusCode == 200)
        {
            string fileName = "exported_data.csv";

            // Specify response headers for file download
            var contentDisposition = new System.Net.Mime.ContentDisposition
            {
                FileName = fileName,
                Inline = false // Set to false to prompt download instead of inline display
            };

            // The CSV body is whatever result.Data.ToString() yields, encoded as UTF-8 without a
            // byte order mark. It is wrapped in a MemoryStream, which the returned file result
            // disposes after writing.
            byte[] fileBytes = Encoding.UTF8.GetBytes(result.Data.ToString());

            var stream = new MemoryStream(fileBytes);

            // This attachment header makes the response a file named exported_data.csv, matching
            // the name given to File below.
            Response.Headers.Add("Content-Disposition", contentDisposition.ToString());

            // Return CSV file as FileResult
            return File(stream, "text/csv", fileName);
        }
        return StatusCode(result.StatusCode, result);
    }


}
