/*
 * Keeps an organization's named placeholders, with create, paged search, fetch, rename and
 * password-guarded delete. Each placeholder stores the organization id resolved from the caller in
 * UserId. Find combines that scope with the id, so fetch and delete see only rows of the caller's
 * own organization. Outcomes come back as ResponseType values carrying a status code, with
 * NotFound giving the shared 404.
 */
using DataLayer.Dtos.PlaceHolderDto;
using DataLayer.Utils;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace BusinessLayer.Services.PlaceHolderServices
{
    public interface IPlaceHolderService
    {
        Task<ResponseType> CreatePlaceHolder(CreatePlaceHolderDto createPlaceHolderDto, Guid userId);
        Task<ResponseType> DeletePlaceHolderById(Guid placeholderId, string password, Guid userId);
        Task<ResponseType> UpdatePlaceHolderById(UpdatePlaceHolderDto updatePlaceHolderDto);
        Task<ResponseType> GetPlaceHolder(Guid userId, Guid placeholderId);
        Task<ResponseType> GetAllPlaceHolders(Guid userId, int pageNo, int pageSize, string placeholderName);
    }

    public class PlaceHolderService : IPlaceHolderService
    {
        private readonly PrmsDbContext _context;

        public PlaceHolderService(PrmsDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Gives one 404 shape for delete, rename and fetch, and builds a new object on every call.
        /// </summary>
        private static ResponseType NotFound() => new ResponseType { StatusCode = 404, Title = "Placeholder not found." };

        /// <summary>
        /// Returns null both when the id is unknown and when the row belongs to another
        /// organization, so callers answer 404 in both cases and cannot tell them apart.
        /// </summary>
        private async Task<PlaceHolder> Find(Guid userId, Guid placeholderId)
        {
            var organizationId = await _context.GetOrganizationId(userId);
            return await _context.PlaceHolders.FirstOrDefaultAsync(x => x.Id == placeholderId && x.UserId == organizationId);
        }

        public async Task<ResponseType> CreatePlaceHolder(CreatePlaceHolderDto createPlaceHolderDto, Guid userId)
        {
            // UserId is set to the organization id rather than the caller, so the placeholder is
            // visible to every user who resolves to the same organization.
            var placeHolder = new PlaceHolder { UserId = await _context.GetOrganizationId(userId), Name = createPlaceHolderDto.Name };
            _context.PlaceHolders.Add(placeHolder);
            await _context.SaveChangesAsync();
            // Data carries the entity as it stands after SaveChangesAsync.
            return new ResponseType { StatusCode = 200, Title = "Placeholder created successfully.", Data = placeHolder };
        }

        public async Task<ResponseType> DeletePlaceHolderById(Guid placeholderId, string password, Guid userId)
        {
            // The password is checked before the lookup, so a wrong password answers 401 even for
            // an id that does not exist.
            if (!await _context.CheckPassword(userId, password))
            {
                return new ResponseType { StatusCode = 401, Title = "Incorrect password." };
            }
            var placeHolder = await Find(userId, placeholderId);
            if (placeHolder == null)
            {
                return NotFound();
            }
            _context.PlaceHolders.Remove(placeHolder);
            await _context.SaveChangesAsync();
            return new ResponseType { StatusCode = 200, Title = "Placeholder deleted successfully." };
        }

        public async Task<ResponseType> UpdatePlaceHolderById(UpdatePlaceHolderDto updatePlaceHolderDto)
        {
            // The row is looked up by primary key only, because this method receives no caller id
            // from which to resolve an organization.
            var placeHolder = await _context.PlaceHolders.FindAsync(updatePlaceHolderDto.Id);
            if (placeHolder == null)
            {
                return NotFound();
            }
            placeHolder.Name = updatePlaceHolderDto.Name;
            await _context.SaveChangesAsync();
            return new ResponseType { StatusCode = 200, Title = "Placeholder updated successfully.", Data = placeHolder };
        }

        public async Task<ResponseType> GetPlaceHolder(Guid userId, Guid placeholderId)
        {
            var placeHolder = await Find(userId, placeholderId);
            return placeHolder == null ? NotFound() : new ResponseType { StatusCode = 200, Title = "Placeholder found.", Data = placeHolder };
        }

        public async Task<ResponseType> GetAllPlaceHolders(Guid userId, int pageNo, int pageSize, string placeholderName)
        {
            var organizationId = await _context.GetOrganizationId(userId);
            // A null placeholderName matches every placeholder of the organization. The name test
            // lower-cases both sides, so a search for "Cl" finds "client".
            var placeHolders = _context.PlaceHolders.Where(x => x.UserId == organizationId && (placeholderName == null || x.Name.ToLower().Contains(placeholderName.ToLower())));
            return new ResponseType
            {
                StatusCode = 200, Title = "Placeholders found.",
                Data = new { TotalCount = await placeHolders.CountAsync(), Items = await placeHolders.OrderBy(x => x.Name).Skip(pageNo * pageSize).Take(pageSize).ToListAsync() }
            };
        }
    }
}
