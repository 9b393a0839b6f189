/*
 * Body for saving a user's printer settings; PrinterPreferencesRepository copies every field onto
 * that user's stored preference.
 */
namespace DataLayer.Dtos.PrinterPreferencesDtos
{
    public class CreatePrinterPreferencesDto
    {
        public string PrinterName { get; set; }
        public string PaperSize { get; set; }
        public string Orientation { get; set; }
        public int Copies { get; set; }
    }
}
