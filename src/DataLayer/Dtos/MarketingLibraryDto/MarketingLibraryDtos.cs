/*
 * Multipart upload body carrying a marketing library file and its display name.
 */
namespace DataLayer.Dtos.MarketingLibraryDto
{
    public class CreateMarketingLibraryDto
    {
        public IFormFile MarketingLibraryTemplate { get; set; }
        public string Name { get; set; }
    }
}
