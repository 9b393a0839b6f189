/*
 * Flattens each firm's chosen figures into CSV lines, encodes the text as UTF-8 and stores the
 * bytes through the shared Store method with a text/csv type.
 */
using System.Text;
using DataLayer.Enums;
using DataLayer.Utils.ObjectStorage;

namespace BusinessLayer.Services.ReportService
{
    public class CsvReportGenerator : ReportFileGenerator
    {
        public CsvReportGenerator(IObjectStorageService objectStorageService, IConfiguration configuration) : base(objectStorageService, configuration)
        {
        }

        // One line a figure of each firm; answers the stored file's URL.
        public async Task<string> GenerateAndUploadCsvReport(List<PdfReportGenerator.FirmReport> reports, string folder, List<ReportTypes> reportTypes, string fileName, bool isOrganization)
        {
            // The five header columns are the two firm fields followed by the three fields of each
            // Figures row.
            var csv = new StringBuilder("Organization,Generated At,Section,Figure,Value\n");
            foreach (var report in reports)
            {
                foreach (var row in report.Figures(reportTypes, isOrganization))
                {
                    var fields = new[] { report.FirmName, $"{report.GeneratedAt:yyyy-MM-dd HH:mm}" }.Concat(row);
                    // Every field is quoted and inner quotes are doubled, so North "A", West
                    // becomes "North ""A"", West" and its comma stays inside one field.
                    csv.Append(string.Join(",", fields.Select(x => "\"" + x.Replace("\"", "\"\"") + "\"")) + "\n");
                }
            }
            return await Store(folder, fileName, Encoding.UTF8.GetBytes(csv.ToString()), "text/csv");
        }
    }
}
