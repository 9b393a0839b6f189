/*
 * Produces a filled PDF of a police report or a cover letter for a case and an optional passenger.
 * Both public methods load the template with its coordinates and placeholders, then hand its path
 * and coordinates to the shared Fill. Fill checks the case and the passenger, has TemplateFiller
 * build the PDF from the stored template, writes it under a fresh key and answers a URL for it.
 */
using BusinessLayer.ApiResponses;
using BusinessLayer.Services.TemplateServices;
using DataLayer.Dtos.DownloadDtos;
using DataLayer.Utils;
using DataLayer.Utils.ObjectStorage;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace BusinessLayer.Services.DownloadServices
{
    public interface IDownloadService
    {
        Task<ResponseType> DownloadPoliceReport(DownloadPoliceReportDto dto);
        Task<ResponseType> DownloadCoverLetter(DownloadCoverLetterDto dto);
    }

    public class DownloadService : IDownloadService
    {
        private readonly PrmsDbContext _context;
        private readonly IObjectStorageService _storage;

        public DownloadService(PrmsDbContext context, IObjectStorageService storage)
        {
            _context = context;
            _storage = storage;
        }

        public async Task<ResponseType> DownloadPoliceReport(DownloadPoliceReportDto dto)
        {
            var template = await _context.PoliceTemplates.Include(x => x.Coordinates).ThenInclude(x => x.PlaceHolder).FirstOrDefaultAsync(x => x.Id == dto.PoliceTemplateId);
            // A missing template yields a null path and null coordinates, and Fill turns that into
            // 404.
            return await Fill(template?.FilePath, template?.Coordinates, dto.CaseId, dto.PassengerId, "police-reports");
        }

        public async Task<ResponseType> DownloadCoverLetter(DownloadCoverLetterDto dto)
        {
            var template = await _context.CoverTemplates.Include(x => x.Coordinates).ThenInclude(x => x.PlaceHolder).FirstOrDefaultAsync(x => x.Id == dto.CoverTemplateId);
            // Same flow as the police report, except the file lands in the cover-letters folder.
            return await Fill(template?.FilePath, template?.Coordinates, dto.CaseId, dto.PassengerId, "cover-letters");
        }

        // Fills the template for the case (and passenger), stores the PDF and answers its URL.
        private async Task<ResponseType> Fill(string templatePath, List<TemplateCoordinate> coordinates, Guid caseId, Guid? passengerId, string folder)
        {
            var caseItem = await _context.Cases.FindAsync(caseId);
            // The passenger must belong to this case. With no PassengerId this query matches
            // nothing and passenger stays null.
            var passenger = await _context.Passengers.FirstOrDefaultAsync(x => x.Id == passengerId && x.CaseId == caseId);
            // A PassengerId that matches no passenger of this case is 404. An absent PassengerId
            // means a case-level document.
            if (templatePath == null || caseItem == null || (passengerId.HasValue && passenger == null))
            {
                return new ResponseType { StatusCode = 404, Title = "Template, case or passenger not found" };
            }
            // The N-format GUID (32 hex digits, no hyphens) makes every key unique, giving for
            // example downloads/cover-letters/{CaseNo}_{32 hex}.pdf. Repeated downloads therefore
            // never overwrite each other.
            var key = $"downloads/{folder}/{caseItem.CaseNo}_{Guid.NewGuid():N}.pdf";
            await _storage.CreateObject(key, await TemplateFiller.Fill(_storage, templatePath, coordinates, caseItem, passenger), "application/pdf");
            return new ApiResponse().response("Document ready", new { Url = await _storage.GetObject(key, 60) });
        }
    }
}
