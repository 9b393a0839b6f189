/*
 * Lists every case type sorted by name, wrapped in the standard ApiResponse envelope. Nothing is
 * filtered by user or organisation.
 */
using BusinessLayer.ApiResponses;
using DataLayer.Utils;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Repository.CaseTypes
{
    public interface ICaseTypeRepo
    {
        Task<ResponseType> GetAllCaseTypes();
    }

    public class CaseTypeRepo : ICaseTypeRepo
    {
        private readonly PrmsDbContext _context;

        public CaseTypeRepo(PrmsDbContext context)
        {
            _context = context;
        }

        public async Task<ResponseType> GetAllCaseTypes()
        {
            // The sorting runs in the database query before the rows are loaded.
            return new ApiResponse().response("Case types", await _context.CaseTypes.OrderBy(x => x.Name).ToListAsync());
        }
    }
}
