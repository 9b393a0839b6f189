/*
 * Renders the chosen dashboard figures of each firm into a PDF with Syncfusion, stores it through
 * Store, and returns the stored URL. FirmReport holds both the organization stats and the admin
 * stats of one firm. Its Figures method turns the chosen one into section, figure and value rows,
 * and CsvReportGenerator reuses the same rows. The generator draws one page per firm, at fixed
 * positions.
 */
using DataLayer.Dtos.AdminDtos.DashboardDto;
using DataLayer.Enums;
using DataLayer.Utils.ObjectStorage;
using Syncfusion.Drawing;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;

namespace BusinessLayer.Services.ReportService
{
    public class PdfReportGenerator : ReportFileGenerator
    {
        public PdfReportGenerator(IObjectStorageService objectStorageService, IConfiguration configuration) : base(objectStorageService, configuration)
        {
        }

        public class FirmReport
        {
            /// <summary>
            /// Read by Figures when isOrganization is true.
            /// </summary>
            public DashboardStatsDto GlobalDashboardDto { get; set; }
            /// <summary>
            /// Read by Figures when isOrganization is false. Being an AdminDashboardStatsDto, it
            /// also yields the subscriber and payment rows.
            /// </summary>
            public AdminDashboardStatsDto ViewDashboardStats { get; set; }
            public string FirmName { get; set; }
            public string Title { get; set; }
            public DateTime GeneratedAt { get; set; }

            // Rows of section, figure and value for the chosen sections: the organisation's stats, or the admin's.
            public List<string[]> Figures(List<ReportTypes> reportTypes, bool isOrganization)
            {
                // AdminDashboardStatsDto is assignable to DashboardStatsDto, so either source fits
                // one variable. The chosen property must be set, because stats is read below
                // without a check.
                DashboardStatsDto stats = isOrganization ? GlobalDashboardDto : ViewDashboardStats;
                var rows = new List<string[]>();
                void Add(ReportTypes type, string name, object value)
                {
                    // A row is kept only if its section is in reportTypes, so an empty list yields
                    // no rows. Rows follow the order of the calls below, not the order of
                    // reportTypes.
                    if (reportTypes.Contains(type))
                    {
                        rows.Add(new[] { type.ToString(), name, value.ToString() });
                    }
                }
                Add(ReportTypes.Reports, "Reports", stats.Reports);
                Add(ReportTypes.Reports, "Avoided reports", stats.AvoidedReports);
                Add(ReportTypes.Cases, "Cases", stats.Cases);
                Add(ReportTypes.Cases, "Qualified cases", stats.QualifiedCases);
                Add(ReportTypes.Cases, "Verified cases", stats.VerifiedCases);
                Add(ReportTypes.Cases, "Converted cases", stats.ConvertedCases);
                Add(ReportTypes.Cases, "Finalized cases", stats.FinalizedCases);
                // Tests the runtime type of stats, so the subscriber and payment rows are added
                // whenever the chosen object is an AdminDashboardStatsDto.
                if (stats is AdminDashboardStatsDto admin)
                {
                    Add(ReportTypes.Subscribers, "Subscribers", admin.Subscribers);
                    Add(ReportTypes.Payments, "Payments", admin.Payments);
                    Add(ReportTypes.Payments, "Payments amount", admin.PaymentsAmount);
                }
                return rows;
            }
        }

        // One page a firm with its figures as a table; answers the stored file's URL.
        public async Task<string> GenerateAndUploadPdfReport(List<FirmReport> reports, string folder, List<ReportTypes> reportTypes, string fileName, bool isOrganization)
        {
            var document = new PdfDocument();
            var font = new PdfStandardFont(PdfFontFamily.Helvetica, 11);
            var bold = new PdfStandardFont(PdfFontFamily.Helvetica, 11, PdfFontStyle.Bold);
            foreach (var report in reports)
            {
                var graphics = document.Pages.Add().Graphics;
                graphics.DrawString(report.Title, new PdfStandardFont(PdfFontFamily.Helvetica, 16, PdfFontStyle.Bold), PdfBrushes.Black, new PointF(40, 40));
                // Prints GeneratedAt as month, day and year with a 12-hour clock and AM/PM. The
                // CSV writes year-month-day with a 24-hour clock instead.
                graphics.DrawString($"{report.FirmName}   Generated {report.GeneratedAt:MM/dd/yyyy, hh:mm tt}", font, PdfBrushes.Black, new PointF(40, 66));
                // The header row is put first, so i == 0 below selects the bold font.
                var rows = report.Figures(reportTypes, isOrganization).Prepend(new[] { "Section", "Figure", "Value" }).ToList();
                for (var i = 0; i < rows.Count; i++)
                {
                    for (var column = 0; column < 3; column++)
                    {
                        // Columns sit 170 points apart starting at x = 40, and rows sit 18 points
                        // apart starting at y = 100. Row 3, column 2 therefore lands at (380,
                        // 154). Nothing here adds a page when a firm's rows outrun one page.
                        graphics.DrawString(rows[i][column], i == 0 ? bold : font, PdfBrushes.Black, new PointF(40 + column * 170, 100 + i * 18));
                    }
                }
            }
            // Ensures an empty reports list still stores a one-page blank PDF.
            if (document.Pages.Count == 0)
            {
                document.Pages.Add();
            }
            using var stream = new MemoryStream();
            // The document is saved into memory before Close(true) releases it, because the bytes
            // are read from the stream afterwards.
            document.Save(stream);
            document.Close(true);
            return await Store(folder, fileName, stream.ToArray(), "application/pdf");
        }
    }
}
