/*
 * Fills a stored template PDF for one case. Fill loads the PDF, draws at each placed coordinate
 * the text that Value resolves for that placeholder, and returns the saved document as bytes.
 * Value searches three sources in a fixed order and returns an empty string when none has the
 * name.
 */
using DataLayer.Utils.ObjectStorage;
using EzPrms.Models;
using Newtonsoft.Json.Linq;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Parsing;

namespace BusinessLayer.Services.TemplateServices
{
    public static class TemplateFiller
    {
        // A placeholder's value: the case's Details key of that name, else the case field, else the passenger
        // field named without its "Passenger" prefix.
        public static string Value(Case caseItem, Passenger passenger, string name)
        {
            // Details is parsed on every call, once per coordinate. An empty Details counts as no
            // keys, and Details that is not a JSON object makes JObject.Parse throw.
            var details = JObject.Parse(string.IsNullOrEmpty(caseItem.Details) ? "{}" : caseItem.Details);
            var detail = details.Properties().FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (detail != null)
            {
                return detail.Value.ToString();
            }
            // Case properties are found by reflection with an exact, case-sensitive name. A
            // property holding null falls through to the passenger.
            object value = typeof(Case).GetProperty(name)?.GetValue(caseItem);
            if (value == null && passenger != null && name.StartsWith("Passenger"))
            {
                // The prefix is cut off, so a placeholder named PassengerName reads
                // Passenger.Name.
                value = typeof(Passenger).GetProperty(name.Substring("Passenger".Length))?.GetValue(passenger);
            }
            // Dates are written as yyyy-MM-dd, and anything unresolved becomes an empty string.
            return value is DateTime date ? date.ToString("yyyy-MM-dd") : value?.ToString() ?? "";
        }

        // Draws each placed placeholder's value for the case (and passenger) on the stored template PDF.
        public static async Task<byte[]> Fill(IObjectStorageService storage, string templatePath, IEnumerable<TemplateCoordinate> coordinates, Case caseItem, Passenger passenger)
        {
            var document = new PdfLoadedDocument(await storage.ReadObject(templatePath));
            var font = new PdfStandardFont(PdfFontFamily.Helvetica, 10);
            // PageNo starts at 1. Coordinates on pages the document lacks are skipped without
            // error.
            foreach (var coordinate in coordinates.Where(x => x.PageNo >= 1 && x.PageNo <= document.Pages.Count))
            {
                // Text is drawn in Helvetica 10 in black at X and Y as given. PlaceHolder must be
                // loaded on each coordinate.
                document.Pages[coordinate.PageNo - 1].Graphics.DrawString(Value(caseItem, passenger, coordinate.PlaceHolder.Name), font, PdfBrushes.Black,
                    new Syncfusion.Drawing.PointF(coordinate.X, coordinate.Y));
            }
            using var stream = new MemoryStream();
            document.Save(stream);
            return stream.ToArray();
        }
    }
}
