/*
 * Exposes cover-letter templates through the shared TemplateService base. Upload, delete, list,
 * get and update each pass their arguments straight to the matching base method, with
 * CoverTemplate as the template type. The one method of its own combines a template with a case
 * and an optional passenger. It pairs each placed placeholder with the value TemplateFiller.Value
 * gives it for that case, and adds a storage URL for the template file.
 */
using BusinessLayer.Services.TemplateServices;
using DataLayer.Dtos.CoverTemplateDto;
using DataLayer.Dtos.CoverTemplateDto.UpdateCoverTemplateDtos;
using DataLayer.Utils;
using DataLayer.Utils.ObjectStorage;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;

namespace BusinessLayer.Services.CoverTemplateService
{
    public interface ICoverTemplateService
    {
        bool IsPdfFile(IFormFile file);
        Task<ResponseType> UploadCoverTemplate(CreateCoverTemplateDto createCoverTemplateDto, string filePath, Guid userId);
        Task<ResponseType> DeleteCoverTemplateById(Guid coverTemplateId, string password, Guid userId);
        Task<ResponseType> DeleteCoordinatesForPlaceHolder(Guid coordinateId);
        Task<ResponseType> GetAllCoverTemplates(Guid userId, int currentPage, int pageSize, string query, int filterBy, string fromCreate, string toCreate, string fromUpdate, string toUpdate);
        Task<ResponseType> GetCoverTemplateById(Guid coverTemplateId, Guid userId);
        Task<ResponseType> UpdateCoverTemplate(UpdateCoverTemplateDto updateCoverTemplateDto, Guid userId);
        Task<ResponseType> GetCoverTemplateByIdWithCaseDetails(CoverLetterViewDto coverLetterViewDto);
    }

    /// <summary>
    /// Upload, Delete, List, Get, Update, Find, Answer, _context and _storage used below all come
    /// from TemplateService&lt;CoverTemplate&gt;.
    /// </summary>
    public class CoverTemplateService : TemplateService<CoverTemplate>, ICoverTemplateService
    {
        public CoverTemplateService(PrmsDbContext context, IObjectStorageService storage) : base(context, storage)
        {
        }

        /// <summary>
        /// The DTO is split into its CoverTemplate and Name, which go to the base Upload together
        /// with the given file path and caller id.
        /// </summary>
        public Task<ResponseType> UploadCoverTemplate(CreateCoverTemplateDto createCoverTemplateDto, string filePath, Guid userId)
        {
            return Upload(createCoverTemplateDto.CoverTemplate, createCoverTemplateDto.Name, filePath, userId);
        }

        /// <summary>
        /// The password goes to the base Delete unchanged; no check happens here.
        /// </summary>
        public Task<ResponseType> DeleteCoverTemplateById(Guid coverTemplateId, string password, Guid userId)
        {
            return Delete(coverTemplateId, password, userId);
        }

        /// <summary>
        /// All paging, search and date strings are passed on as received; this method neither
        /// parses nor validates them.
        /// </summary>
        public Task<ResponseType> GetAllCoverTemplates(Guid userId, int currentPage, int pageSize, string query, int filterBy, string fromCreate, string toCreate, string fromUpdate, string toUpdate)
        {
            return List(userId, currentPage, pageSize, query, filterBy, fromCreate, toCreate, fromUpdate, toUpdate);
        }

        public Task<ResponseType> GetCoverTemplateById(Guid coverTemplateId, Guid userId)
        {
            return Get(coverTemplateId, userId);
        }

        public Task<ResponseType> UpdateCoverTemplate(UpdateCoverTemplateDto updateCoverTemplateDto, Guid userId)
        {
            return Update(updateCoverTemplateDto, userId);
        }

        // Each placed placeholder of the template with its position and its value for the case (and passenger).
        public async Task<ResponseType> GetCoverTemplateByIdWithCaseDetails(CoverLetterViewDto coverLetterViewDto)
        {
            // Find gets null as its second argument, where the other lookups pass the caller's id.
            var template = await Find(coverLetterViewDto.CoverTemplateId, null);
            var caseItem = await _context.Cases.FindAsync(coverLetterViewDto.CaseId);
            // A missing template or a missing case gives 404 before any passenger lookup.
            if (template == null || caseItem == null)
            {
                return Answer(404, "Cover template or case not found.");
            }
            // No PassengerId means a case-level view. An id that matches no passenger also leaves
            // passenger null, and TemplateFiller.Value receives that null.
            var passenger = coverLetterViewDto.PassengerId == null ? null : await _context.Passengers.FindAsync(coverLetterViewDto.PassengerId);
            return Answer(200, "Cover template found.", new
            {
                template.Id, template.Name, Url = await _storage.GetObject(template.FilePath, 60),
                Coordinates = template.Coordinates.Select(x => new
                {
                    x.Id, x.PlaceHolderId, PlaceHolderName = x.PlaceHolder.Name, x.PageNo, x.X, x.Y,
                    Value = TemplateFiller.Value(caseItem, passenger, x.PlaceHolder.Name)
                })
            });
        }
    }
}
