/*
 * A generic base for entities whose file lives in object storage while the row keeps only its
 * path. Derived services call the protected Upload, Get, List and Delete, and override Query, Row
 * and Shape to change what is loaded and returned. Every lookup is limited to the organisation id
 * derived from the caller, either through Find or through the List filter. Results are built with
 * Answer and carry an explicit status code.
 */
using System.Linq.Expressions;
using DataLayer.Utils;
using DataLayer.Utils.ObjectStorage;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace BusinessLayer.Services.TemplateServices
{
    // What police templates, cover templates and marketing library files have in common: an uploaded PDF of an
    // organisation, listed, shown with a pre-signed URL and deleted with the caller's password.
    public class StoredFileService<T> where T : class, IStoredFile, new()
    {
        protected readonly PrmsDbContext _context;
        protected readonly IObjectStorageService _storage;

        public StoredFileService(PrmsDbContext context, IObjectStorageService storage)
        {
            _context = context;
            _storage = storage;
        }

        /// <summary>
        /// Only Find reads through Query. List reads the plain set, so includes added in an
        /// override do not reach the listing.
        /// </summary>
        protected virtual IQueryable<T> Query => _context.Set<T>();

        /// <summary>
        /// Row is an expression so EF can turn the listing's projection into SQL. Shape, by
        /// contrast, runs in memory on an already loaded entity.
        /// </summary>
        protected virtual Expression<Func<T, object>> Row => x => new { x.Id, x.Name, x.CreatedAt };

        protected virtual object Shape(T item, string url) => new { item.Id, item.Name, item.CreatedAt, Url = url };

        protected static ResponseType Answer(int statusCode, string title, object data = null) => new ResponseType { StatusCode = statusCode, Title = title, Data = data };

        public bool IsPdfFile(IFormFile file)
        {
            // Only the name's extension is compared, ignoring case. "Report.PDF" passes,
            // "report.pdf.txt" fails, and a null file fails.
            return file != null && Path.GetExtension(file.FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
        }

        protected async Task<ResponseType> Upload(IFormFile file, string name, string prefix, Guid userId)
        {
            // The object is stored first, under prefix with a unique name, and the result's Data
            // is taken as its path. If saving the row fails afterwards, the stored object remains.
            var stored = await _storage.CreateObject(file.FileName, file, prefix, uniqueName: true);
            var item = new T
            {
                UserId = await _context.GetOrganizationId(userId),
                Name = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(file.FileName) : name,
                FilePath = (string)stored.Data
            };
            _context.Add(item);
            await _context.SaveChangesAsync();
            return Answer(200, "File uploaded successfully.", new { item.Id, item.Name });
        }

        // The file of the caller's organisation; any organisation's when no caller is given.
        protected async Task<T> Find(Guid id, Guid? userId)
        {
            // A null userId skips the organisation check entirely. A given userId restricts the
            // match to that user's organisation.
            var organizationId = userId == null ? (Guid?)null : await _context.GetOrganizationId(userId.Value);
            return await Query.FirstOrDefaultAsync(x => x.Id == id && (organizationId == null || x.UserId == organizationId));
        }

        protected async Task<ResponseType> Get(Guid id, Guid? userId)
        {
            var item = await Find(id, userId);
            // A new URL is requested from storage on every call and passed to Shape together with
            // the row.
            return item == null ? Answer(404, "File not found.") : Answer(200, "File found.", Shape(item, await _storage.GetObject(item.FilePath, 60)));
        }

        protected async Task<ResponseType> List(Guid userId, int currentPage, int pageSize, string query, int filterBy, string fromCreate, string toCreate, Func<IQueryable<T>, IQueryable<T>> filter = null)
        {
            var organizationId = await _context.GetOrganizationId(userId);
            // query is matched inside Name ignoring case. A null query applies no name filter, and
            // an empty one matches every name.
            var items = InRange(_context.Set<T>().Where(x => x.UserId == organizationId && (query == null || x.Name.ToLower().Contains(query.ToLower()))),
                x => x.CreatedAt, fromCreate, toCreate);
            // The extra filter runs before sorting and counting, so it narrows both TotalCount and
            // the page.
            items = filter == null ? items : filter(items);
            // filterBy 1 sorts oldest first, 2 sorts by name A to Z, and 3 by name Z to A. Any
            // other value sorts newest first.
            items = filterBy switch
            {
                1 => items.OrderBy(x => x.CreatedAt),
                2 => items.OrderBy(x => x.Name),
                3 => items.OrderByDescending(x => x.Name),
                _ => items.OrderByDescending(x => x.CreatedAt)
            };
            // The count and the page come from the same filtered query. currentPage starts at
            // zero.
            return Answer(200, "Files found.", new { TotalCount = await items.CountAsync(), Items = await items.Skip(currentPage * pageSize).Take(pageSize).Select(Row).ToListAsync() });
        }

        // Keeps the rows whose date lies between the two yyyy-MM-dd days, both included; an empty end is open.
        protected static IQueryable<T> InRange(IQueryable<T> items, Expression<Func<T, DateTime>> date, string from, string to)
        {
            // The comparisons are built from the selector's body and parameters so EF can
            // translate them for any date property. With from and to both set to day D, every row
            // on D is kept, because end is moved one day later and compared with less-than.
            if (DateTime.TryParse(from, out var start))
            {
                items = items.Where(Expression.Lambda<Func<T, bool>>(Expression.GreaterThanOrEqual(date.Body, Expression.Constant(start)), date.Parameters));
            }
            if (DateTime.TryParse(to, out var end))
            {
                items = items.Where(Expression.Lambda<Func<T, bool>>(Expression.LessThan(date.Body, Expression.Constant(end.AddDays(1))), date.Parameters));
            }
            return items;
        }

        protected async Task<ResponseType> Delete(Guid id, string password, Guid userId)
        {
            // The password is checked before the lookup, so a wrong password gives 401 whether or
            // not the file exists.
            if (!await _context.CheckPassword(userId, password))
            {
                return Answer(401, "Incorrect password.");
            }
            var item = await Find(id, userId);
            if (item == null)
            {
                return Answer(404, "File not found.");
            }
            // A template's coordinates are removed together with it. This only clears the
            // coordinates already loaded, which TemplateService's Query include provides.
            if (item is ITemplate template)
            {
                _context.RemoveRange(template.Coordinates);
            }
            _context.Remove(item);
            await _context.SaveChangesAsync();
            return Answer(200, "File deleted successfully.");
        }
    }
}
