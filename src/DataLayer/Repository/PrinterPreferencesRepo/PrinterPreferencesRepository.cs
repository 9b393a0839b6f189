/*
 * Saves and reads one printer preference per user, taking the user from the request's token
 * claims. CreateOrUpdatePreference inserts a row the first time and overwrites all four settings
 * after that. GetPreference answers with status 404 when nothing has been saved.
 */
using BusinessLayer.ApiResponses;
using DataLayer.Dtos.PrinterPreferencesDtos;
using DataLayer.Utils;
using DataLayer.Utils.TokenClaims;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Repository.PrinterPreferencesRepo
{
    public interface IPrinterPreferencesRepository
    {
        Task<ResponseType> CreateOrUpdatePreference(CreatePrinterPreferencesDto dto);
        Task<ResponseType> GetPreference();
    }

    public class PrinterPreferencesRepository : IPrinterPreferencesRepository
    {
        private readonly PrmsDbContext _context;
        private readonly IJwtToken _jwtToken;

        public PrinterPreferencesRepository(PrmsDbContext context, IJwtToken jwtToken)
        {
            _context = context;
            _jwtToken = jwtToken;
        }

        public async Task<ResponseType> CreateOrUpdatePreference(CreatePrinterPreferencesDto dto)
        {
            var userId = _jwtToken.ExtractUserId();
            // The lookup expects at most one row per user; the insert below runs only when none is
            // found.
            var preference = await _context.PrinterPreferences.FirstOrDefaultAsync(x => x.UserId == userId);
            if (preference == null)
            {
                preference = new PrinterPreference { UserId = userId };
                // The new row is added to the context now and filled in below, so a single
                // SaveChangesAsync either inserts it or updates the tracked existing row.
                _context.PrinterPreferences.Add(preference);
            }
            preference.PrinterName = dto.PrinterName;
            preference.PaperSize = dto.PaperSize;
            preference.Orientation = dto.Orientation;
            preference.Copies = dto.Copies;
            await _context.SaveChangesAsync();
            // Answers with the saved entity itself, including its id.
            return new ApiResponse().response("Printer preferences saved", preference);
        }

        public async Task<ResponseType> GetPreference()
        {
            var userId = _jwtToken.ExtractUserId();
            var preference = await _context.PrinterPreferences.FirstOrDefaultAsync(x => x.UserId == userId);
            // A missing preference gives a ResponseType with status 404 and no data, rather than
            // an exception.
            return preference == null ? new ResponseType { StatusCode = 404, Title = "Printer preferences not found" } : new ApiResponse().response("Printer preferences", preference);
        }
    }
}
