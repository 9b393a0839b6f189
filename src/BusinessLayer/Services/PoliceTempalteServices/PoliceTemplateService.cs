/*
 * Exposes police templates through IPoliceTemplateService by forwarding each call to the inherited
 * TemplateService<PoliceTemplate> operations. It differs from the marketing library in three ways.
 * Lookups pass the caller's id, listing also takes bounds on the update date, and updates go
 * through the base Update method.
 */
using BusinessLayer.Services.TemplateServices;
using DataLayer.Dtos.PoliceTemplateDto;
using DataLayer.Utils;
using DataLayer.Utils.ObjectStorage;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;

namespace BusinessLayer.Services.PoliceTempalteServices
{
    public interface IPoliceTemplateService
    {
        /// <summary>
        /// This class declares no body for this member, so the inherited member supplies it.
        /// </summary>
        bool IsPdfFile(IFormFile file);
        Task<ResponseType> UploadPoliceTemplate(CreatePoliceTemplateDto createPoliceTemplateDto, string webRootPath, string domain, Guid userId);
        Task<ResponseType> GetTemplateById(Guid templateId, Guid userId);
        Task<ResponseType> GetAllTemplates(Guid userId, int currentPage, int pageSize, string query, int filterBy, string fromCreate, string toCreate, string fromUpdate, string toUpdate);
        /// <summary>
        /// The base class also supplies this member, since the class body declares none.
        /// </summary>
        Task<ResponseType> DeleteCoordinatesForPlaceHolder(Guid coordinateId);
        Task<ResponseType> DeleteTemplateById(Guid templateId, string password, Guid userId);
        Task<ResponseType> UpdatePoliceTemplate(UpdatePoliceTemplateDto.UpdatePoliceTemplateDto updatePoliceTemplateDto, Guid userId);
    }

    public class PoliceTemplateService : TemplateService<PoliceTemplate>, IPoliceTemplateService
    {
        public PoliceTemplateService(PrmsDbContext context, IObjectStorageService storage) : base(context, storage)
        {
        }

        // domain is the storage prefix of police templates; webRootPath is unused since files go to object storage.
        public Task<ResponseType> UploadPoliceTemplate(CreatePoliceTemplateDto createPoliceTemplateDto, string webRootPath, string domain, Guid userId)
        {
            // The file and its name come from the DTO. domain fills the same storage-location
            // argument that MarketingLibraryService fills with filePath.
            return Upload(createPoliceTemplateDto.PoliceTemplate, createPoliceTemplateDto.Name, domain, userId);
        }

        public Task<ResponseType> GetTemplateById(Guid templateId, Guid userId)
        {
            // The caller's id is passed on to Get, where MarketingLibraryService passes null.
            return Get(templateId, userId);
        }

        public Task<ResponseType> GetAllTemplates(Guid userId, int currentPage, int pageSize, string query, int filterBy, string fromCreate, string toCreate, string fromUpdate, string toUpdate)
        {
            // The date bounds are passed on as unparsed strings, with the created pair before the
            // updated pair.
            return List(userId, currentPage, pageSize, query, filterBy, fromCreate, toCreate, fromUpdate, toUpdate);
        }

        public Task<ResponseType> DeleteTemplateById(Guid templateId, string password, Guid userId)
        {
            return Delete(templateId, password, userId);
        }

        public Task<ResponseType> UpdatePoliceTemplate(UpdatePoliceTemplateDto.UpdatePoliceTemplateDto updatePoliceTemplateDto, Guid userId)
        {
            // The nested DTO type is passed whole, together with the caller's id.
            return Update(updatePoliceTemplateDto, userId);
        }
    }
}
