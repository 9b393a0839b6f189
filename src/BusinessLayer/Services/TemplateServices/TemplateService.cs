/*
 * Extends the stored-file base for templates that carry placed placeholder coordinates. Query
 * loads each template with its coordinates and their placeholders, which Shape, Update and the
 * base Delete rely on. Listing adds an updated-date range on top of the created-date range. Update
 * renames a template and inserts or edits its coordinates.
 */
using System.Linq.Expressions;
using DataLayer.Dtos.TemplateDto;
using DataLayer.Utils;
using DataLayer.Utils.ObjectStorage;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace BusinessLayer.Services.TemplateServices
{
    // The shared part of police and cover templates: a stored PDF with placed placeholders.
    public class TemplateService<T> : StoredFileService<T> where T : class, ITemplate, new()
    {
        public TemplateService(PrmsDbContext context, IObjectStorageService storage) : base(context, storage)
        {
        }

        /// <summary>
        /// The include path is given as a string because T is known only through ITemplate.
        /// </summary>
        protected override IQueryable<T> Query => _context.Set<T>().Include("Coordinates.PlaceHolder");

        protected override Expression<Func<T, object>> Row => x => new { x.Id, x.Name, x.CreatedAt, x.UpdatedAt };

        protected override object Shape(T item, string url) => new
        {
            item.Id, item.Name, item.CreatedAt, item.UpdatedAt, Url = url,
            Coordinates = item.Coordinates.Select(x => new { x.Id, x.PlaceHolderId, PlaceHolderName = x.PlaceHolder.Name, x.PageNo, x.X, x.Y })
        };

        protected Task<ResponseType> List(Guid userId, int currentPage, int pageSize, string query, int filterBy, string fromCreate, string toCreate, string fromUpdate, string toUpdate)
        {
            // Passes the UpdatedAt range as the base List's extra filter, with the same whole-day,
            // both-ends-included rule.
            return List(userId, currentPage, pageSize, query, filterBy, fromCreate, toCreate, items => InRange(items, x => x.UpdatedAt, fromUpdate, toUpdate));
        }

        protected async Task<ResponseType> Update(UpdateTemplateDto updateTemplateDto, Guid userId)
        {
            var item = await Find(updateTemplateDto.Id, userId);
            if (item == null)
            {
                return Answer(404, "Template not found.");
            }
            // A null name keeps the current one.
            item.Name = updateTemplateDto.Name ?? item.Name;
            // Sent coordinates are matched by Id, and an Id the template does not hold adds a new
            // coordinate. Coordinates left out of the dto stay as they are and are not removed.
            foreach (var placed in updateTemplateDto.Coordinates)
            {
                var coordinate = item.Coordinates.FirstOrDefault(x => x.Id == placed.Id);
                if (coordinate == null)
                {
                    item.Coordinates.Add(coordinate = new TemplateCoordinate());
                }
                coordinate.PlaceHolderId = placed.PlaceHolderId;
                coordinate.PageNo = placed.PageNo;
                coordinate.X = placed.X;
                coordinate.Y = placed.Y;
            }
            // UpdatedAt is stamped in UTC on every successful update, even if nothing changed.
            item.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();
            return Answer(200, "Template updated successfully.", new { item.Id, item.Name });
        }

        public async Task<ResponseType> DeleteCoordinatesForPlaceHolder(Guid coordinateId)
        {
            // The coordinate is looked up by its key alone. An unknown id gives 404.
            var coordinate = await _context.TemplateCoordinates.FindAsync(coordinateId);
            if (coordinate == null)
            {
                return Answer(404, "Coordinate not found.");
            }
            _context.TemplateCoordinates.Remove(coordinate);
            await _context.SaveChangesAsync();
            return Answer(200, "Coordinate removed successfully.");
        }
    }
}
