/*
 * Stores and reads the Stripe publishable and secret keys in the StripeSettings table for the
 * admin side. CreateOrUpdateSettings reuses the first row it finds or adds one, and GetSettings
 * returns that same first row.
 */
using BusinessLayer.ApiResponses;
using DataLayer.Dtos.AdminDtos.AdminStripeDto;
using DataLayer.Utils;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace BusinessLayer.Services.AdminServices.AdminStripeServices
{
    public interface IAdminStripeService
    {
        Task<ResponseType> CreateOrUpdateSettings(StripeSettingsDto stripeSettingsDto);
        Task<ResponseType> GetSettings();
    }

    // One settings row at most.
    public class AdminStripeService : IAdminStripeService
    {
        private readonly PrmsDbContext _context;

        public AdminStripeService(PrmsDbContext context)
        {
            _context = context;
        }

        public async Task<ResponseType> CreateOrUpdateSettings(StripeSettingsDto stripeSettingsDto)
        {
            // With no row yet, a new entity is added here and filled in before the single save.
            var setting = await _context.StripeSettings.FirstOrDefaultAsync();
            if (setting == null)
            {
                setting = new StripeSetting();
                _context.StripeSettings.Add(setting);
            }
            setting.PublishableKey = stripeSettingsDto.PublishableKey;
            setting.SecretKey = stripeSettingsDto.SecretKey;
            await _context.SaveChangesAsync();
            // The saved entity, both keys included, is the response data.
            return new ApiResponse().response("Stripe settings saved", setting);
        }

        public async Task<ResponseType> GetSettings()
        {
            // Data is null until settings have been saved.
            return new ApiResponse().response("Stripe settings", await _context.StripeSettings.FirstOrDefaultAsync());
        }
    }
}
