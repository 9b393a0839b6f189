/*
 * Exposes marketing library files through the IMarketingLbraryService contract. Upload, delete,
 * paged listing and single lookup pass their arguments unchanged to the inherited
 * StoredFileService<MarketingLibrary> operations. The only query written here is the drop-down
 * list. It resolves the caller's organization and then reads matching rows directly from the
 * context. Rows carry the organization id in UserId, so that list must resolve the organization
 * before it can filter.
 */
using BusinessLayer.Services.TemplateServices;
using DataLayer.Dtos.MarketingLibraryDto;
using DataLayer.Utils;
using DataLayer.Utils.ObjectStorage;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace BusinessLayer.Services.MarketingLibraryServices
{
    public interface IMarketingLbraryService
    {
        /// <summary>
        /// This class declares no body for this member, so the inherited member satisfies it.
        /// </summary>
        bool IsPdfFile(IFormFile file);
        Task<ResponseType> UploadMarketingLibraryTemplate(CreateMarketingLibraryDto createMarketingLibraryDto, string filePath, Guid userId);
        Task<ResponseType> DeleteMarketingLibraryById(Guid marketingLibraryId, string password, Guid userId);
        Task<ResponseType> GetAllMarketingLibrary(Guid userId, int currentPage, int pageSize, string query, int filterBy, string fromCreate, string toCreate);
        Task<ResponseType> GetAllMarketingLibrary(Guid userId);
        Task<ResponseType> GetMarketingLibraryById(Guid marketingLibraryId);
    }

    public class MarketingLibraryService : StoredFileService<MarketingLibrary>, IMarketingLbraryService
    {
        public MarketingLibraryService(PrmsDbContext context, IObjectStorageService storage) : base(context, storage)
        {
        }

        public Task<ResponseType> UploadMarketingLibraryTemplate(CreateMarketingLibraryDto createMarketingLibraryDto, string filePath, Guid userId)
        {
            // Only the file and its display name are taken from the DTO, while filePath and userId
            // pass through unchanged.
            return Upload(createMarketingLibraryDto.MarketingLibraryTemplate, createMarketingLibraryDto.Name, filePath, userId);
        }

        public Task<ResponseType> DeleteMarketingLibraryById(Guid marketingLibraryId, string password, Guid userId)
        {
            return Delete(marketingLibraryId, password, userId);
        }

        public Task<ResponseType> GetAllMarketingLibrary(Guid userId, int currentPage, int pageSize, string query, int filterBy, string fromCreate, string toCreate)
        {
            return List(userId, currentPage, pageSize, query, filterBy, fromCreate, toCreate);
        }

        // The drop-down list: every file of the organisation by name.
        public async Task<ResponseType> GetAllMarketingLibrary(Guid userId)
        {
            var organizationId = await _context.GetOrganizationId(userId);
            // The projection keeps only Id and Name. An organization with no files still gets
            // status 200 with an empty list, because Answer is called whatever the query returns.
            return Answer(200, "Files found.", await _context.MarketingLibraries.Where(x => x.UserId == organizationId).OrderBy(x => x.Name).Select(x => new { x.Id, x.Name }).ToListAsync());
        }

        public Task<ResponseType> GetMarketingLibraryById(Guid marketingLibraryId)
        {
            // Get receives null where PoliceTemplateService passes the caller's id, because this
            // method takes no caller to pass.
            return Get(marketingLibraryId, null);
        }
    }
}
