/*
 * Exposes POST endpoints under api/downloads that let organization and staff users download police
 * reports and cover letters. Each action forwards its DTO to the download service and replies with
 * that service's status code and response, turning any thrown exception into a 500.
 */
using System.Net.Mime;
using System.Security.Claims;
using BusinessLayer.Services.DownloadServices;
using DataLayer.Dtos.DownloadDtos;
using DataLayer.Utils;
using DataLayer.Utils.TokenClaims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace EzPrms.Controllers
{
    [Authorize(Roles = "organization,staff")]
    [EzPrms.MiddleWares.ApplyAccessMiddleware]
    [ApiController]
    [Route("api/downloads")]
    public class DownloadController : ControllerBase
    {
        private readonly IDownloadService _downloadService;

        public DownloadController(IDownloadService downloadService)
        {
            _downloadService = downloadService;
        }

        [HttpPost("police-reports")]
        public async Task<object> DownloadPoliceReport(DownloadPoliceReportDto downloadPoliceReportDto)
        {
            try
            {
                // Any exception from the service becomes a 500 answer carrying only the exception
                // message.
                var res = await _downloadService.DownloadPoliceReport(downloadPoliceReportDto);
                return StatusCode(res.StatusCode, res);
            }
            catch (Exception ex)
            {
                // The body keeps the service's response shape, with StatusCode set to 500 and
                // Title set to the exception message.
                return StatusCode(500, new ResponseType
                {
                    StatusCode = 500,
                    Title = ex.Message
                });
            }
        }

        [HttpPost("cover-letters")]
        public async Task<object> DownloadCoverLetter(DownloadCoverLetterDto downloadCoverLetterDto)
        {
            try
            {
                // Follows the same forward-and-catch pattern as the police report download, with
                // its own service call and DTO.
                var res = await _downloadService.DownloadCoverLetter(downloadCoverLetterDto);
                return StatusCode(res.StatusCode, res);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new ResponseType
                {
                    StatusCode = 500,
                    Title = ex.Message
                });
            }
        }
    }
}
